/*
 * Tests ftpTransfers against the local FTP server provided by the ServidorFtp fixture. Through
 * IClassFixture, xUnit creates that server once and shares its port, credentials and directory
 * with every test in the class. The tests cover a successful upload, a wrong password and a
 * missing local file.
 */
using System.IO;
using FensaZo.Classes;
using Xunit;

namespace FensaZo.Tests
{
    /// <summary>
    /// Envio do cadastro da frota por FTP (WinCadFrota1 -> ftpTransfers).
    /// </summary>
    public class FtpTransfersTests : IClassFixture<ServidorFtp>
    {
        private readonly ServidorFtp servidor;

        public FtpTransfersTests(ServidorFtp servidor)
        {
            this.servidor = servidor;
        }

        [Fact]
        public void ConectaEEnviaOArquivoQueChegaAoServidor()
        {
            string local = Path.GetTempFileName();
            File.WriteAllText(local, "conteudo do cadastro");
            var ftp = new ftpTransfers("127.0.0.1", servidor.Porta, ServidorFtp.Usuario, ServidorFtp.Senha);
            try
            {
                Assert.True(ftp.Connect());
                Assert.True(ftp.SendFile("CAD_FROTA.hir", local));
                // The file is read straight from the server's directory under the remote name,
                // which proves the upload arrived and not merely that SendFile returned true.
                Assert.Equal("conteudo do cadastro", File.ReadAllText(Path.Combine(servidor.Diretorio, "CAD_FROTA.hir")));
            }
            finally
            {
                // Disconnecting and deleting the temp file sit in finally so they happen even when
                // an assertion fails.
                ftp.Disconnect();
                File.Delete(local);
            }
        }

        [Fact]
        public void SenhaErradaNaoConecta()
        {
            var ftp = new ftpTransfers("127.0.0.1", servidor.Porta, ServidorFtp.Usuario, "errada");
            // A failed login must come back as false, not as an exception.
            Assert.False(ftp.Connect());
        }

        [Fact]
        public void ArquivoLocalInexistenteNaoEnvia()
        {
            var ftp = new ftpTransfers("127.0.0.1", servidor.Porta, ServidorFtp.Usuario, ServidorFtp.Senha);
            Assert.True(ftp.Connect());
            // A missing local file makes SendFile return false, and the connection is still closed
            // normally afterwards.
            Assert.False(ftp.SendFile("nada.hir", Path.Combine(Path.GetTempPath(), "nao-existe-fensazo.hir")));
            ftp.Disconnect();
        }
    }
}
