using System.Net.Sockets;

namespace WebsocketConnection.Signaling
{
    /// <summary>
    /// P2pInfo是供client端傳遞private和public網路資訊使用<br />
    /// ex: 適用於 SignalingSender.Create(P2pInfo p2pInfo, ...), 假設已知IP/Port, 就能直接透過下列方式的程式碼來指定<br />
    /// <code>P2pInfo p2pInfo = new P2pInfo();</code><br />
    /// <code>p2pInfo.localIP = "10.168.8.3";</code><br />
    /// <code>p2pInfo.localPort = 59832;</code><br />
    /// <code>...</code>
    /// </summary>
    public class P2pInfo
    {
        /// <summary>
        /// Socket物件, 來自UdpClient的Client, 在Unity可以透過UdpClient.Client方式來存取, 或是]Client.Socket取得
        /// </summary>
        public Socket socket { get; set; }

        public int natType { get; set; }

        /// <summary>
        /// 透過NAT/Stun服務器得知的外網IP
        /// </summary>
        public string publicIP { get; set; }

        /// <summary>
        /// 透過NAT/Stun服務器得知的外網Port
        /// </summary>
        public int publicPort { get; set; }

        /// <summary>
        /// 網卡取得的內網IP
        /// </summary>
        public string localIP { get; set; }

        /// <summary>
        /// 網卡取得的內網Port
        /// </summary>
        public int localPort { get; set; }

        public string secretKey { get; set; }

        public int niCount { get; set; }

        public int niType { get; set; }

        public P2pInfo()
        {
            this.socket = null;
            this.natType = (int)STUN_NatType.None;
            this.publicIP = string.Empty;
            this.publicPort = 0;
            this.localIP = string.Empty;
            this.localPort = 0;
            this.secretKey = string.Empty;
            this.niCount = 0;
            this.niType = 1; //Ethernet
        }
    }
}
