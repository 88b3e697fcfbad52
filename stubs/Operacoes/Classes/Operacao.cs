// Stand-in da classe Operacao da biblioteca auxiliar Operacoes (fora do projeto, não disponível):
// monta a mensagem de erro que o programa mostra ao usuário ou repassa numa nova exceção.
using System;

namespace Operacoes.Classes
{
    public class Operacao
    {
        /// <summary>
        /// Mensagem de erro com o texto do chamador, o erro ocorrido e onde ele ocorreu. Começa por
        /// "Erro:", que os chamadores procuram para não formatar de novo uma mensagem já formatada.
        /// </summary>
        public string GetMensagemDeErro(Exception ex, string mensagem, string nameSpace, string tipo, string metodo)
        {
            return string.Format("Erro: {0}\nDetalhe: {1}\nNamespace: {2}\nClasse: {3}\nMétodo: {4}",
                                 mensagem, ex.Message, nameSpace, tipo, metodo);
        }
    }
}
