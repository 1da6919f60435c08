namespace CloudClient.Interfaces;

/// <summary>
/// A content server connection over a plain TCP (or TLS) socket.
/// </summary>
public interface ILorriRaRawConnection : ILorriRaConnection
{
}
