/*
 * Tests the card-file and attendant-registry routines of Principal, which are static and work only
 * on paths. Each test class instance creates its own temporary folder in the constructor and
 * deletes it in Dispose. xUnit makes a new instance for every test, so each test writes into a
 * fresh folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FensaZo.Classes;
using Hiro.Classes;
using Hiro.Enumeracoes;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>Arquivos de cartões (XML e TXT) e cadastro local de frentistas de Principal.</summary>
    public class CartoesTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps concurrent runs from sharing or deleting each other's folder.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "fensazo-cartoes-" + Guid.NewGuid().ToString("N"));

        public CartoesTests() { Directory.CreateDirectory(pasta); }

        /// <summary>
        /// Delete errors are swallowed so that a file still held open cannot turn a passing test
        /// into a failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(pasta, true); } catch { } }

        /// <summary>
        /// The first card has a short code and an '&amp;' in its name to exercise padding and
        /// escaping. The second has a null name to exercise the empty-value path.
        /// </summary>
        private static List<Cartao> Cartoes()
        {
            return new List<Cartao>
            {
                new Cartao { Codigo = "1A2B", Tipo = ETipoCartao.SmartCard, Nome = "A&B", Nivel = 2 },
                new Cartao { Codigo = "00000003", Tipo = ETipoCartao.SmartCard, Nome = null, Nivel = 0 }
            };
        }

        [Theory]
        [InlineData("cartoes.xml", false)]
        [InlineData("cartoes.txt", true)]
        public void ArquivoSalvoVoltaComOsCartoesNoTipoEscolhido(string nome, bool txt)
        {
            string arquivo = Path.Combine(pasta, nome);
            Principal.EscreverArquivoDeCartoes(arquivo, Cartoes(), txt);

            // The cards are written as SmartCard but read with Frentista, so the reader must stamp
            // the given type on every card. Codes come back zero-padded to eight characters
            // ("1A2B" becomes "00001A2B"), and a null name comes back as "".
            List<Cartao> lidos = Principal.LerArquivoDeCartoes(arquivo, ETipoCartao.Frentista);

            Assert.Equal(new[] { "00001A2B", "00000003" }, lidos.Select(c => c.Codigo));
            Assert.Equal(new[] { "A&B", "" }, lidos.Select(c => c.Nome));
            Assert.Equal(new short[] { 2, 0 }, lidos.Select(c => c.Nivel));
            Assert.All(lidos, c => Assert.Equal(ETipoCartao.Frentista, c.Tipo));
        }

        [Fact]
        public void TxtAceitaLinhaSoComOCodigoEIgnoraLinhasVazias()
        {
            string arquivo = Path.Combine(pasta, "cartoes.txt");
            // The first line holds only a code and the second is empty. The third uses the
            // "code;name" form.
            File.WriteAllLines(arquivo, new[] { "abc", "", "12;JOAO" });

            List<Cartao> lidos = Principal.LerArquivoDeCartoes(arquivo, ETipoCartao.AbastecimentoInterno);

            // "abc" must be upper-cased and padded to "00000ABC", the empty line skipped, and the
            // level left at 0 when absent.
            Assert.Equal(new[] { "00000ABC", "00000012" }, lidos.Select(c => c.Codigo));
            Assert.Equal(new[] { "", "JOAO" }, lidos.Select(c => c.Nome));
            Assert.All(lidos, c => Assert.Equal(0, c.Nivel));
        }

        [Fact]
        public void CadastroDeFrentistasGuardaMatriculaECartaoCom8CaracteresESemArquivoFicaVazio()
        {
            string arquivo = Path.Combine(pasta, "Frentistas.xml");
            // A registry file that does not exist gives an empty list, not an exception.
            Assert.Empty(Principal.LerCadastroDeFrentistas(arquivo));

            Principal.GravarCadastroDeFrentistas(arquivo, new List<Frentista>
            {
                new Frentista { Matricula = 123, Cartao = new Cartao { Codigo = "0000ABCD", Nome = "ANA" } },
                new Frentista { Matricula = 7, Cartao = new Cartao { Codigo = "1" } }
            });

            List<Frentista> lidos = Principal.LerCadastroDeFrentistas(arquivo);
            // Card code "1" is stored padded to "00000001", and every card read back is typed
            // Frentista.
            Assert.Equal(new[] { (123, "0000ABCD"), (7, "00000001") }, lidos.Select(f => (f.Matricula, f.Cartao.Codigo)));
            Assert.All(lidos, f => Assert.Equal(ETipoCartao.Frentista, f.Cartao.Tipo));
        }
    }
}
