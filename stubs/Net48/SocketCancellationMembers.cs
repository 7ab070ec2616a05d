// Stands in for the .NET 6 overloads net48 lacks that take a CancellationToken:
// TcpListener.AcceptTcpClientAsync(CancellationToken) and Dns.GetHostAddressesAsync(string, CancellationToken).
// Cancellation ends the wait; the accept or lookup itself ends when the listener stops or the lookup returns.
namespace System.Net.Sockets;

internal static class SocketCancellationMembers
{
    extension(TcpListener listener)
    {
        public ValueTask<TcpClient> AcceptTcpClientAsync(CancellationToken cancellationToken) =>
            new(listener.AcceptTcpClientAsync().WaitAsync(cancellationToken));
    }

    extension(Dns)
    {
        public static Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken) =>
            Dns.GetHostAddressesAsync(hostNameOrAddress).WaitAsync(cancellationToken);
    }
}
