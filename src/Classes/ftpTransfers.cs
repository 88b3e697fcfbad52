/*
 * Wraps a FluentFTP client that uploads local files to the root folder of an FTP server, using the
 * server, port and credentials given at construction. Connect creates and opens the client and
 * must succeed before SendFile, which uses it. Disconnect closes it only when it exists and is
 * connected.
 */
using System.Linq;
using FluentFTP;
using System.IO;
using System.Net;
using System.Threading;

namespace FensaZo.Classes
{
    class ftpTransfers
    {
        public FtpClient client { get; set; }

        public string server { get; set; }
        public int port { get; set; }
        public string user { get; set; }
        public string password { get; set; }

        public ftpTransfers(string server, int port, string user, string password)
        {
            this.server = server;
            this.port = port;
            this.user = user;
            this.password = password;
        }


        public void Disconnect()
        {
            if ((client != null) && (client.IsConnected))
            {
                client.Disconnect();
            }
        }


        /// <summary>
        /// Builds a new client on each call, replacing any earlier one, and returns true when
        /// client.Connect does not throw.
        /// </summary>
        public bool Connect()
        {
            bool success;

            if (!NetTools.PingTest(this.server))
                success = false;

            this.client = new FtpClient(this.server);
            this.client.Port = this.port;
            this.client.Credentials = new NetworkCredential(this.user, this.password);
            client.RetryAttempts = 9;

            try
            {
                client.Connect();

                success = true;
                this.client = client;
            }
            catch
            {
                success = false;
            }

            // Set after connecting, so it applies to the data connections of later transfers, not
            // to the connection attempt itself.
            client.DataConnectionType = FtpDataConnectionType.AutoPassive;

            return success;
        }


        /// <summary>
        /// Uploads filePath to "/" plus fileName and returns false when the local file cannot be
        /// opened or the upload fails.
        /// </summary>
        public bool SendFile(string fileName, string filePath)
        {
            bool status;
            FileStream fs = null;

            string remoteFile = "/" + fileName;

            try
            {
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                status = true;
            }
            catch
            {
                status = false;
            }

            if (status)
            {
                // Skip makes the upload report Skipped when the remote file exists. That case
                // deletes the remote file, waits 5 seconds and calls SendFile again, so an
                // existing report.hir ends up replaced by the local copy.
                switch (client.Upload(fs, remoteFile, FtpRemoteExists.Skip))
                {
                    case FtpStatus.Failed:
                        fs.Dispose();
                        fs.Close();
                        status = false;
                        break;
                    case FtpStatus.Success:
                        fs.Dispose();
                        fs.Close();
                        status = true;
                        break;
                    case FtpStatus.Skipped:
                        fs.Dispose();
                        fs.Close();
                        client.DeleteFile(remoteFile);

                        Thread.Sleep(5000);
                        status = this.SendFile(fileName, filePath);
                        break;
                    default:
                        status = false;
                        break;
                }
            }
            return status;
        }
    }
}
