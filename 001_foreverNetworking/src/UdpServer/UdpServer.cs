using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace forever.Networking.UdpServer
{
    /// <summary>
    /// One UDP socket on a local address and port. Start binds it and receives on a background
    /// thread, raising UdpDataReceived on that thread for every datagram. Stop closes the socket,
    /// which ends the receive loop; a datagram already being handed on may still arrive.
    /// </summary>
    public class UdpServer
    {
        private readonly IPEndPoint localEndPoint;
        private UdpClient socket;
        private volatile bool stopped;

        public event EventHandler<DataReceivedEventArgs> UdpDataReceived;

        public UdpServer(IPAddress localAddress, int port)
        {
            localEndPoint = new IPEndPoint(localAddress, port);
        }

        public void Start()
        {
            var udp = new UdpClient(localEndPoint);
            socket = udp;
            new Thread(() => ReceiveLoop(udp)) { IsBackground = true, Name = "UdpServer " + localEndPoint }.Start();
        }

        public void Stop()
        {
            stopped = true;
            socket?.Close();
        }

        /// <summary>
        /// Errors of a stopped or failed socket propagate to the caller.
        /// </summary>
        public void Send(byte[] data, IPEndPoint target)
        {
            socket.Send(data, data.Length, target);
        }

        private void ReceiveLoop(UdpClient udp)
        {
            while (true)
            {
                var remote = new IPEndPoint(localEndPoint.Address, 0);
                byte[] data;
                try
                {
                    data = udp.Receive(ref remote);
                }
                // Windows reports an ICMP port-unreachable for an earlier send on the next receive.
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset && !stopped)
                {
                    continue;
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                // Closing the socket can end a blocked receive with an empty read instead of an error.
                if (stopped) return;
                UdpDataReceived?.Invoke(this, new DataReceivedEventArgs(remote, data));
            }
        }
    }
}
