/*
 * Sends one ICMP echo carrying 32 bytes with a 120 ms timeout, and returns true only for a Success
 * reply; a failed reply or any exception, such as an unresolved host, gives false.
 */
using System.Text;
using System.Net.NetworkInformation;

namespace FensaZo.Classes
{
    class NetTools
    {
        public static bool PingTest(string Server)
        {
            Ping pingSender = new Ping();
            PingOptions options = new PingOptions();

            string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] buffer = Encoding.ASCII.GetBytes(data);
            int timeout = 120;
            try
            {
                PingReply reply = pingSender.Send(Server, timeout, buffer, options);
                if (reply.Status != IPStatus.Success)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }


    }
}
