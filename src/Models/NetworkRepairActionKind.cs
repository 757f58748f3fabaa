namespace GalnoNor.Optimizer.Models;

public enum NetworkRepairActionKind
{
    /// <summary>
    /// Network repair steps: DNS flush, DHCP renewal, Winsock reset and TCP/IP reset.
    /// </summary>
    FlushDns = 0,
    RenewDhcp = 1,
    ResetWinsock = 2,
    ResetTcpIp = 3
}
