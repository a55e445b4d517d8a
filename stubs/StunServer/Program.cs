// Stand-in for the vendor's STUN server: answers each binding request with the address and port
// it came from. Listens on UDP port 3478 of the host given as the first argument or the setting
// LINKCLOUD_STUN_HOST (default 127.0.0.1).
using LumiSoft.Net.STUN.Message;
using System;
using System.Net;
using System.Net.Sockets;

namespace StunServer
{
    public static class Program
    {
        public const int Port = 3478;

        public static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("LINKCLOUD_STUN_HOST");
            var socket = Open(IPAddress.Parse(string.IsNullOrEmpty(host) ? "127.0.0.1" : host));
            Console.WriteLine("STUN stand-in listening on " + socket.LocalEndPoint);
            Serve(socket);
        }

        public static Socket Open(IPAddress host)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(host, Port));
            return socket;
        }

        /// <summary>
        /// Answers requests until the socket is closed.
        /// </summary>
        public static void Serve(Socket socket)
        {
            var buffer = new byte[1500];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                var request = new STUN_Message();
                try
                {
                    var data = new byte[length];
                    Array.Copy(buffer, data, length);
                    request.Parse(data);
                }
                catch (ArgumentException)
                {
                    continue;
                }
                if (request.Type != STUN_MessageType.BindingRequest)
                    continue;

                var response = new STUN_Message
                {
                    Type = STUN_MessageType.BindingResponse,
                    TransactionID = request.TransactionID,
                    MappedAddress = (IPEndPoint)from
                };
                socket.SendTo(response.ToByteData(), from);
            }
        }
    }
}
