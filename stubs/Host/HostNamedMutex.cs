// Stands in for the kernel32 named mutex that ServerInstanceGate takes (CreateMutexExW, WaitForSingleObject,
// ReleaseMutex, with its advapi32 DACL): Mono on Linux has no kernel32, and Mono's own named Mutex, Global\ names
// included, is seen only inside the process that made it (measured). Under Mono the name is bound as an abstract Unix
// socket instead: one holder per network namespace (this machine, as Global\ is), refused to every other binder in any
// process, and freed by the kernel when the holder closes it or exits, as the mutex is.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace System.Threading;

internal static class HostNamedMutex
{
    /// <summary>The bound socket, held until disposed; null while another holder has the name.</summary>
    internal static IDisposable? Bind(string name)
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.Bind(new AbstractName("TorvaRix.mutex:" + name));
            return socket;
        }
        catch (SocketException error) when (error.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            socket.Dispose();
            return null;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private sealed class AbstractName(string name) : EndPoint
    {
        public override AddressFamily AddressFamily => AddressFamily.Unix;

        // sockaddr_un: the family, a NUL that puts the name in the abstract namespace, then the name itself.
        public override SocketAddress Serialize()
        {
            var bytes = Encoding.UTF8.GetBytes(name);
            var address = new SocketAddress(AddressFamily.Unix, 3 + bytes.Length);
            for (var i = 0; i < bytes.Length; i++) address[3 + i] = bytes[i];
            return address;
        }

        public override EndPoint Create(SocketAddress address) => this;
    }
}
