/*
 * Connects one client over TCP. A reader thread decodes incoming frames and passes each to
 * onMessage, while a writer thread drains a bounded send queue onto the stream, so Send only
 * enqueues. Start must be called after construction. Close can come from either thread or from
 * outside; only the first call takes effect, and it ends both loops.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using forever.Goap.Protocol;

namespace forever.Goap.Hosting
{
    public sealed class AgentChannel : IDisposable
    {
        // The authority keeps only this many frames per client. Once a slow client
        // reaches it, the channel is closed; it never waits on or retains frames.
        public const int MaxQueuedFrames = 512;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly BlockingCollection<(MessageType Type, byte[] Bytes)> outgoing = new();
        private readonly Action<AgentChannel, AgentMessage> onMessage;
        private readonly Action<AgentChannel, Exception?> onClosed;
        private Thread? reader, writer;
        /// <summary>
        /// Set to 1 exactly once, by the Interlocked.Exchange in Close; IsClosed reads it.
        /// </summary>
        private int closed;
        private long sentFrames, receivedFrames, droppedFrames, sentBytes;
        public string Remote { get; }
        public long SentFrames => Interlocked.Read(ref sentFrames);
        public long ReceivedFrames => Interlocked.Read(ref receivedFrames);
        public long DroppedFrames => Interlocked.Read(ref droppedFrames);
        public long SentBytes => Interlocked.Read(ref sentBytes);
        public int QueuedFrames => outgoing.Count;
        public bool IsClosed => Volatile.Read(ref closed) != 0;
        public object? Tag { get; set; }

        public AgentChannel(TcpClient client, Action<AgentChannel, AgentMessage> onMessage, Action<AgentChannel, Exception?> onClosed)
        {
            this.client = client;
            this.onMessage = onMessage;
            this.onClosed = onClosed;
            // Disables Nagle batching so each small frame is sent at once.
            client.NoDelay = true;
            stream = client.GetStream();
            Remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
        }

        public void Start(string name)
        {
            // Background threads, so an open channel does not keep the process alive.
            reader = new Thread(ReadLoop) { IsBackground = true, Name = name + "-read" };
            writer = new Thread(WriteLoop) { IsBackground = true, Name = name + "-write" };
            reader.Start();
            writer.Start();
        }

        public void Send(AgentMessage message) // never does network I/O
        {
            if (IsClosed) return;
            // View updates are dropped once half the cap is queued, and counted in DroppedFrames;
            // other messages only close the channel at the full cap. With 300 queued, for example,
            // a ViewUpdate is dropped and any other message is still queued.
            if (message.Type == MessageType.ViewUpdate && outgoing.Count >= 256) { Interlocked.Increment(ref droppedFrames); return; }
            if (outgoing.Count >= MaxQueuedFrames) { Close(new IOException("Agent channel send queue overflow.")); return; }
            // Close may complete the queue between the IsClosed check and Add; Add then throws,
            // and the message is simply discarded.
            try { outgoing.Add((message.Type, AgentProtocol.Encode(message))); } catch (InvalidOperationException) { }
        }

        private void ReadLoop()
        {
            try
            {
                while (!IsClosed)
                {
                    AgentMessage? message = AgentProtocol.Read(stream);
                    // A null read ends the loop, and the channel closes with no reason.
                    if (message is null) break;
                    Interlocked.Increment(ref receivedFrames);
                    onMessage(this, message);
                }
                Close(null);
            }
            catch (Exception exception) { Close(exception); }
        }

        private void WriteLoop()
        {
            try
            {
                // Blocks until a frame arrives; ends when Close completes the queue, or throws
                // when the closed socket fails a write.
                foreach (var item in outgoing.GetConsumingEnumerable())
                {
                    stream.Write(item.Bytes, 0, item.Bytes.Length);
                    Interlocked.Increment(ref sentFrames);
                    Interlocked.Add(ref sentBytes, item.Bytes.LongLength);
                }
            }
            catch (Exception exception) { Close(exception); }
        }

        public void Close(Exception? reason = null)
        {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            outgoing.CompleteAdding();
            try { client.Close(); } catch { }
            // End-of-stream and disposed-stream errors are reported as a normal close (null);
            // errors thrown by the callback are swallowed.
            try { onClosed(this, reason is EndOfStreamException or ObjectDisposedException ? null : reason); } catch { }
        }

        public void Dispose() => Close();
    }

    public sealed class AgentHostOptions
    {
        public string HostId = "goap-host";
        public string BindAddress = "127.0.0.1";
        public int Port = AgentProtocol.DefaultPort;
        public PartitionMode Mode;
        public int BucketSize = 25;
        public double TickHz = 10;
        public double FactsIntervalSeconds = 0.5;
        public double FactsMaxStaleHours = 0.1;
        public double PartitionIntervalSeconds = 1.0;
        public double ViewIntervalSeconds = 0.5;
        public double SaveIntervalSeconds = 30;
        public double ServiceTimeoutSeconds = 10;
        public double HeartbeatSeconds = 2.0;
        public int DashboardAgents = 80;
        public bool CheckpointTrace;
    }
}
