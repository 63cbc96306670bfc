using System;
using System.Net;

namespace forever.Networking.UdpServer
{
    /// <summary>
    /// One datagram and the endpoint it came from.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(IPEndPoint endPoint, byte[] data)
        {
            EndPoint = endPoint;
            Data = data;
        }

        public IPEndPoint EndPoint { get; }

        public byte[] Data { get; }
    }
}
