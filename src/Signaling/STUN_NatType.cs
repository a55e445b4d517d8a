using System;

/// <summary>
/// <see cref="https://tools.ietf.org/html/rfc3489"/>
/// <remarks>
/// Below is a list of possible types for NAT devices. For each type is runtime errors that are supported (X) or not (-)
/// Send      Red      Port       TCP     UDP   TCP   UdpIP  TCPIP    TCP   UDP    TCP & UDP
/// Winsock   Binding  Fixing     DirConn DirConn UdpConn UdpConn TcpConn PunchTh PunchTh
/// Blocked   -           -        -        -       -       -       -       -       -       -
/// Open internet     X      X        X         X         X      X       X         X          X
/// Full cone                    X      X        X        X         X
/// Restriceted cone       X               X                X        X 
/// Port restr cone         X                 X                 
/// Sym Loc linear pt  X                                       X       X
/// Sym Loc real pt      X          X       X                        X 
/// Sym Glob pt             X       X      X                
/// UDP firewall                      X                  X
/// Symetric nat        X                                        X       X
/// Sym & sym firewall          X                                          X          
/// </remarks>
/// </summary>
namespace WebsocketConnection.Signaling
{
    [Serializable]
    public enum STUN_NatType : byte
    {
        /// <summary>
        /// This gateway doesn't allow UDP datagrams todestinations outside the gateway except for those UDP datagrams generated in response to an outbound request.
        /// (Note that a common symptom of a UDP-Blocked firewall is that DNS and other important packets cannot pass through)
        /// </summary>
        UdpBlocked = 0,

        /// <summary>
        /// Host is not NATed and is fully accessible from outside.
        /// </summary>
        OpenInternet = 1,

        /// <summary>
        /// Host behing Symmetric NAT and UDP firewall. Udp packets from outside to host are blocked.
        /// </summary>
        SymmetricUdpFirewall = 2,

        /// <summary>
        /// Host is behind Full Cone NAT. Packets to host can be sent from any external host and port.
        /// Mapped external address is always the same for any destination address and port.
        /// </summary>
        FullCone = 3,

        /// <summary>
        /// Host is behind Restricted Cone NAT. Packets to host can be sent from past contacted external IP address and any port.
        /// Mapped external address is always the same for any destination address and port.
        /// </summary>
        RestrictedCone = 4,

        /// <summary>
        /// Host is behind Port Restricted Cone NAT. Packets to host can be sent from past contacted external IP address and port.
        /// Mapped external address is always the same for any destination address and port.
        /// </summary>
        PortRestrictedCone = 5,

        /// <summary>
        /// Host is behind Symmetric NAT. Packets to host can be sent from past contacted external IP address and port.
        /// </summary>
        Symmetric = 6,

        /// <summary>
        /// Host is behind unknown firewall configuration.
        /// </summary>
        Unknown = 128,

        None = 255
    }
}
