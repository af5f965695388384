// Stand-in for the client side of the SCS library, which no package source here serves: only what
// SNReader calls, over real TCP, a text message being one length-prefixed UTF-8 string on the wire.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Hik.Communication.Scs.Communication.EndPoints.Tcp;
using Hik.Communication.Scs.Communication.Messages;
using Hik.Communication.Scs.Communication.Messengers;

namespace Hik.Communication.Scs.Communication.EndPoints.Tcp
{
    public record ScsTcpEndPoint(string IpAddress, int TcpPort);
}

namespace Hik.Communication.Scs.Communication.Messages
{
    public class ScsTextMessage
    {
        public ScsTextMessage()
        {
        }

        public ScsTextMessage(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
    }

    public class MessageEventArgs : EventArgs
    {
        public ScsTextMessage Message { get; internal set; }
    }
}

namespace Hik.Communication.Scs.Communication.Messengers
{
    public interface IMessenger
    {
        event EventHandler<MessageEventArgs> MessageReceived;
        event EventHandler Disconnected;
        void SendMessage(ScsTextMessage message);
    }

    // Queues the messages that arrive between Start and Dispose; ReceiveMessage throws once closed.
    public class SynchronizedMessenger<T> : IDisposable where T : class, IMessenger
    {
        readonly T messenger;
        readonly BlockingCollection<ScsTextMessage> received = new BlockingCollection<ScsTextMessage>();

        public SynchronizedMessenger(T messenger)
        {
            this.messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
        }

        public void Start()
        {
            messenger.MessageReceived += Messenger_MessageReceived;
            messenger.Disconnected += Messenger_Disconnected;
        }

        public void SendMessage(ScsTextMessage message)
        {
            messenger.SendMessage(message);
        }

        public TMessage ReceiveMessage<TMessage>() where TMessage : ScsTextMessage
        {
            return (TMessage)received.Take();
        }

        public void Dispose()
        {
            messenger.MessageReceived -= Messenger_MessageReceived;
            messenger.Disconnected -= Messenger_Disconnected;
        }

        void Messenger_MessageReceived(object sender, MessageEventArgs e)
        {
            received.Add(e.Message);
        }

        void Messenger_Disconnected(object sender, EventArgs e)
        {
            received.CompleteAdding();
        }
    }
}

namespace Hik.Communication.Scs.Client
{
    public interface IScsClient : IMessenger
    {
        int ConnectTimeout { get; set; }
        void Connect();
    }

    public static class ScsClientFactory
    {
        public static IScsClient CreateClient(ScsTcpEndPoint endPoint)
        {
            return new ScsTcpClient(endPoint);
        }
    }

    class ScsTcpClient(ScsTcpEndPoint endPoint) : IScsClient
    {
        readonly object sendLock = new object();
        BinaryWriter writer;
        bool connected;

        public event EventHandler<MessageEventArgs> MessageReceived;
        public event EventHandler Disconnected;
        /// <summary>
        /// This stub starts at 0, so Connect gives up at once unless this is set. The SCS client
        /// defaults to 15 seconds.
        /// </summary>
        public int ConnectTimeout { get; set; }

        // Keeps a connection that is still open, else connects anew within ConnectTimeout ms.
        public void Connect()
        {
            if (connected)
            {
                return;
            }
            var tcp = new TcpClient();
            if (!tcp.ConnectAsync(endPoint.IpAddress, endPoint.TcpPort).Wait(ConnectTimeout))
            {
                tcp.Dispose();
                throw new TimeoutException();
            }
            writer = new BinaryWriter(tcp.GetStream());
            connected = true;
            Task.Run(() => Receive(tcp));
        }

        public void SendMessage(ScsTextMessage message)
        {
            lock (sendLock)
            {
                writer.Write(message.Text);
            }
        }

        void Receive(TcpClient tcp)
        {
            try
            {
                var reader = new BinaryReader(tcp.GetStream());
                while (true)
                {
                    var message = new ScsTextMessage(reader.ReadString());
                    MessageReceived?.Invoke(this, new MessageEventArgs { Message = message });
                }
            }
            catch
            {
            }
            tcp.Dispose();
            Disconnected?.Invoke(this, EventArgs.Empty);
            connected = false;
        }
    }
}
