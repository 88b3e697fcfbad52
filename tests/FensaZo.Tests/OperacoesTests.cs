/*
 * Checks the error message that reaches the user when Impressora.ToXML fails: it must start with
 * the "Erro:" prefix and the XML context, carry the inner exception's text, and name the class and
 * method where the failure happened.
 */
using System;
using System.Collections.Generic;
using FensaZo.Classes;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// A mensagem de erro que sobe até o usuário, montada pela biblioteca Operacoes (stubs/Operacoes).
    /// </summary>
    public class OperacoesTests
    {
        [Fact]
        public void ErroAoGerarXmlSobeUmaVezFormatadoComOndeOcorreu()
        {
            // A 2-byte MAC is expected to make ToXML hit an IndexOutOfRangeException, whose
            // message must then appear inside the wrapped error.
            var impressora = new Impressora { MAC = new byte[2] };

            Exception erro = Assert.ThrowsAny<Exception>(() => impressora.ToXML(new List<int>()));

            Assert.StartsWith("Erro: Erro ao gerar a representação XML", erro.Message);
            // Splitting on "Erro:" yields exactly two parts, which means the prefix appears once:
            // the error is formatted a single time, not again at each level it passes through.
            Assert.Equal(2, erro.Message.Split("Erro:").Length);
            Assert.Contains(new IndexOutOfRangeException().Message, erro.Message);
            Assert.Contains("FensaZo.Classes.Impressora", erro.Message);
            Assert.Contains("ToXML", erro.Message);
        }
    }
}
