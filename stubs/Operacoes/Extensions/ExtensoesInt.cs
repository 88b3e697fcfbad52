// Stand-in das extensões de int da biblioteca auxiliar Operacoes (fora do projeto, não disponível).
using System;

namespace Operacoes.Extensions
{
    public static class ExtensoesInt
    {
        /// <summary>
        /// Soma dos algarismos do número (1234 dá 10).
        /// </summary>
        public static int Sum(this int numero)
        {
            int soma = 0;
            for (int resto = Math.Abs(numero); resto > 0; resto /= 10)
                soma += resto % 10;
            return soma;
        }
    }
}
