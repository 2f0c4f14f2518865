/*
 * Owns the TCP listeners, the open connections by id and the ordered list of processors. Start
 * starts each processor, then each listener with its own accept thread. Each accepted client is
 * opened on the thread pool, where the processors fill in its greeting before it is sent and the
 * connection is registered. Incoming requests go to the processors in order until one returns a
 * reply. A closing connection notifies each processor and only then drops its id. Stop closes the
 * listeners and connections, waits for their queued work and stops the processors last.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Elravo.Comm.Processors;
using Elravo.Utils;
using Elravo.Utils.Qml;

namespace Elravo.Comm.Sockets
{
    /// <summary>
    /// The TCP transport: listeners, connections and the processors that handle their requests.
    /// </summary>
    public class SocketServer
    {
        private readonly List<ProcessorBase> mProcessors = new List<ProcessorBase>();
        private readonly List<TcpListener> mListeners = new List<TcpListener>();
        /// <summary>
        /// Holds only connections whose greeting was sent. It is locked on itself because accept,
        /// read and handler threads all use it.
        /// </summary>
        private readonly Dictionary<int, SocketConnection> mConnections = new Dictionary<int, SocketConnection>();
        private int mNextConnectionId;

        public string Name { get; private set; }

        public string Domain { get; set; }

        public ILogger Logger { get; set; }

        public SocketServer(string aName)
        {
            Name = aName;
        }

        /// <summary>
        /// The addresses the listeners are bound to (port 0 gets a free port).
        /// </summary>
        public List<IPEndPoint> Endpoints
        {
            get { return mListeners.ConvertAll(l => (IPEndPoint)l.LocalEndpoint); }
        }

        internal List<ProcessorBase> Processors
        {
            get { return mProcessors; }
        }

        public void AddProcessor(ProcessorBase aProcessor)
        {
            mProcessors.Add(aProcessor);
        }

        /// <summary>
        /// Adds a listener for a "tcp://address:port" uri; it accepts connections once the server is started.
        /// </summary>
        public void AddListener(string aUri)
        {
            var lUri = new Uri(aUri);
            if (lUri.Scheme != "tcp")
            {
                throw new ArgumentException("Unsupported listener: " + aUri);
            }
            IPAddress lAddress;
            // Uri.Host keeps the brackets of an IPv6 literal such as [::1], so they are trimmed
            // first. A host name uses the first address DNS returns.
            if (!IPAddress.TryParse(lUri.Host.Trim('[', ']'), out lAddress))
            {
                lAddress = Dns.GetHostAddresses(lUri.Host)[0];
            }
            mListeners.Add(new TcpListener(lAddress, lUri.Port));
        }

        public void Start()
        {
            // Processors start before any listener, so no connection reaches a processor that has
            // not started.
            foreach (var lProcessor in mProcessors)
            {
                lProcessor.Start();
            }
            foreach (var lListener in mListeners)
            {
                lListener.Start();
                if (Logger != null)
                {
                    Logger.Info("{0} listening on tcp://{1}", Name, lListener.LocalEndpoint);
                }
                // Each listener gets its own background accept thread.
                new Thread(() => AcceptLoop(lListener)) { IsBackground = true, Name = "Listener " + lListener.LocalEndpoint }.Start();
            }
        }

        public void Stop()
        {
            foreach (var lListener in mListeners)
            {
                // Stopping a listener makes its blocked AcceptTcpClient throw, which ends that
                // accept thread.
                lListener.Stop();
            }
            List<SocketConnection> lConnections;
            lock (mConnections)
            {
                // Copied under the lock because Close queues ConnectionClosed, which removes
                // entries from the dictionary.
                lConnections = new List<SocketConnection>(mConnections.Values);
            }
            foreach (var lConnection in lConnections)
            {
                lConnection.Close();
            }
            // the sessions are cleaned up before the processors stop
            foreach (var lConnection in lConnections)
            {
                // Waits up to 5 seconds per connection, so with 4 connections Stop can wait up to
                // 20 seconds here.
                lConnection.WaitUntilIdle(5000);
            }
            foreach (var lProcessor in mProcessors)
            {
                lProcessor.Stop();
            }
        }

        private void AcceptLoop(TcpListener aListener)
        {
            while (true)
            {
                TcpClient lClient;
                try
                {
                    lClient = aListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // listener stopped
                }
                // Turns off Nagle's algorithm so small frames go out without delay.
                lClient.NoDelay = true;
                // Ids start at 1 and count up across all listeners.
                var lConnection = new SocketConnection(this, lClient, Interlocked.Increment(ref mNextConnectionId));
                // a new session takes a while (its key pair): the next client need not wait for it
                ThreadPool.QueueUserWorkItem(s => Open(lConnection));
            }
        }

        private void Open(SocketConnection aConnection)
        {
            // The greeting tells the client its id. Each processor may then add attributes to it.
            var lGreeting = new QmlElementNode("Greeting", "ConnectionId", aConnection.ConnectionId.ToString());
            foreach (var lProcessor in mProcessors)
            {
                lProcessor.ConnectionOpened(aConnection.ConnectionId, lGreeting);
            }
            // the greeting is the first frame: the connection is reachable for pushes only after it
            if (!aConnection.Send(lGreeting))
            {
                // If the greeting cannot be sent, Send has already closed the connection. That
                // Close still queues ConnectionClosed, so processors that saw ConnectionOpened are
                // notified, and the Remove finds no entry.
                return;
            }
            lock (mConnections)
            {
                mConnections[aConnection.ConnectionId] = aConnection;
            }
            // Reading starts only after registration, so replies to the client's requests can go
            // out through Send.
            aConnection.StartReading();
        }

        private SocketConnection GetConnection(int aConnectionId)
        {
            lock (mConnections)
            {
                SocketConnection lConnection;
                mConnections.TryGetValue(aConnectionId, out lConnection);
                return lConnection;
            }
        }

        internal void HandleFrame(int aConnectionId, QmlElementNode aFrame)
        {
            QmlElementNode lReply = null;
            // The first non-null reply wins and later processors are not asked. If no processor
            // returns a reply, nothing is sent.
            foreach (var lProcessor in mProcessors)
            {
                // A processor whose Dispatch or message conversion throws returns a
                // DataInconsistent reply, which also ends the search.
                lReply = lProcessor.HandleRequest(aConnectionId, aFrame);
                if (lReply != null)
                {
                    break;
                }
            }
            if (lReply != null)
            {
                Send(aConnectionId, lReply);
            }
        }

        internal void ConnectionClosed(SocketConnection aConnection)
        {
            foreach (var lProcessor in mProcessors)
            {
                lProcessor.ConnectionClosed(aConnection.ConnectionId);
            }
            // only now: Stop waits for the clean-up of the connections it still finds
            lock (mConnections)
            {
                mConnections.Remove(aConnection.ConnectionId);
            }
        }

        public bool Send(int aConnectionId, QmlElementNode aFrame)
        {
            var lConnection = GetConnection(aConnectionId);
            // Returns false when the id is unknown or the write failed.
            return lConnection != null && lConnection.Send(aFrame);
        }

        public QmlElementNode Request(int aConnectionId, string aRpcName, QmlElementNode aMessage, int aTimeoutMs)
        {
            var lConnection = GetConnection(aConnectionId);
            // An unknown id returns null, the same result as a time-out.
            return lConnection == null ? null : lConnection.Request(aRpcName, aMessage, aTimeoutMs);
        }

        public void Close(int aConnectionId)
        {
            var lConnection = GetConnection(aConnectionId);
            if (lConnection != null)
            {
                lConnection.Close();
            }
        }
    }
}
