/*
 * Starts a pyftpdlib FTP server as a child python3 process on loopback, serving a fresh temporary
 * directory with fixed credentials. The constructor binds a listener to port 0 to get a free port
 * and then polls with TCP connects until the server answers. Dispose stops the process and deletes
 * the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FensaZo.Tests
{
    /// <summary>
    /// Servidor FTP local (pyftpdlib, dos pacotes do Debian) em 127.0.0.1, numa porta livre, para os testes de envio.
    /// </summary>
    public sealed class ServidorFtp : IDisposable
    {
        public const string Usuario = "frota";
        public const string Senha = "senha123";

        private readonly Process processo;

        public int Porta { get; }
        public string Diretorio { get; }

        public ServidorFtp()
        {
            Diretorio = Path.Combine(Path.GetTempPath(), "fensazo-ftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Diretorio);

            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            Porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            // The listener is stopped so that pyftpdlib can bind the same port.
            livre.Stop();

            processo = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m pyftpdlib -i 127.0.0.1 -p {Porta} -w -d \"{Diretorio}\" -u {Usuario} -P {Senha}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            });
            processo.ErrorDataReceived += (s, e) => { };
            // Both redirected streams are read asynchronously so that their pipes are drained and
            // the server does not block on full output.
            processo.BeginErrorReadLine();
            processo.BeginOutputReadLine();

            // Tries up to 100 times at 100 ms intervals, about ten seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, Porta); return; }
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("O servidor FTP não subiu (python3-pyftpdlib instalado?)");
        }

        public void Dispose()
        {
            // Waits up to 5000 ms for the process to exit before the directory is deleted.
            if (!processo.HasExited) processo.Kill();
            processo.WaitForExit(5000);
            Directory.Delete(Diretorio, true);
        }
    }
}
