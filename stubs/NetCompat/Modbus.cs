// Stand-in: the cancellable TcpClient.ConnectAsync and TcpListener.AcceptTcpClientAsync of newer .NET (Modbus session).
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace System
{
    public static class NetCompatModbus
    {
        extension(TcpClient client)
        {
            public async ValueTask ConnectAsync(string host, int port, CancellationToken token)
            {
                using (token.Register(client.Close))
                    try { await client.ConnectAsync(host, port).ConfigureAwait(false); }
                    catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            }
        }

        extension(TcpListener listener)
        {
            public async ValueTask<TcpClient> AcceptTcpClientAsync(CancellationToken token)
            {
                using (token.Register(listener.Stop))
                    try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            }
        }
    }
}
