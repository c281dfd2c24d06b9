// Stands in for Sockets.Plugin: a UDP socket that listens on a port and sends from it, over UdpClient.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Sockets.Plugin.Abstractions;

namespace Sockets.Plugin.Abstractions
{
    public class UdpSocketMessageReceivedEventArgs : EventArgs
    {
        public UdpSocketMessageReceivedEventArgs(byte[] byteData) { ByteData = byteData; }
        public byte[] ByteData { get; }
    }
}

namespace Sockets.Plugin
{
    public class UdpSocketReceiver : IDisposable
    {
        UdpClient client;
        CancellationTokenSource stop;

        public event EventHandler<UdpSocketMessageReceivedEventArgs> MessageReceived;

        /// <summary>Binds the port (0: one the system picks) and raises MessageReceived for each datagram.</summary>
        public Task StartListeningAsync(int port = 0)
        {
            client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            stop = new CancellationTokenSource();
            _ = ReadLoop(client, stop.Token);
            return Task.CompletedTask;
        }

        async Task ReadLoop(UdpClient udp, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var result = await udp.ReceiveAsync(token);
                    MessageReceived?.Invoke(this, new UdpSocketMessageReceivedEventArgs(result.Buffer));
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        /// <summary>Sends from the listening socket, so replies come back to it.</summary>
        public async Task SendToAsync(byte[] data, string address, int port)
        {
            if (client == null)
                throw new InvalidOperationException("Not listening");
            await client.SendAsync(data, data.Length, address, port);
        }

        public Task StopListeningAsync()
        {
            stop?.Cancel();
            client?.Dispose();
            client = null;
            return Task.CompletedTask;
        }

        public void Dispose() => StopListeningAsync();
    }
}
