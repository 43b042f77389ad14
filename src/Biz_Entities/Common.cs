using System.Net;
using System.Net.Sockets;

namespace WCFCommunications.Module.Biz_Entities
{
    /// <summary>
    /// Picks the address of this process's own auto-configuration reply endpoint.
    /// </summary>
    public static class Common
    {
        public static string GetFirstIpv4Address()
        {
            foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return address.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// "localhost" when the server is this machine; otherwise the local IPv4 address on the
        /// route to the server (a UDP socket is bound by Connect, nothing is sent).
        /// </summary>
        public static string GetIpAddressForUniEndpoint(string remoteServer)
        {
            if (string.IsNullOrEmpty(remoteServer) || remoteServer == "localhost")
            {
                return "localhost";
            }

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(remoteServer, 9);
                return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
            }
        }
    }
}
