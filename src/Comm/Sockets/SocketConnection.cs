/*
 * Handles one client's TCP link. A background thread reads length-prefixed frames and hands each
 * Reply frame to the Request call waiting on its Id. Every other frame is queued for
 * SocketServer.HandleFrame on a chain of tasks, so requests run one at a time in arrival order.
 * Send writes under a lock, so frames sent from different threads never interleave their bytes.
 * Close does its work only once: it releases any waiting requests with null and queues the
 * server's ConnectionClosed behind the frames already queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Elravo.Utils.Qml;

namespace Elravo.Comm.Sockets
{
    /// <summary>
    /// One client connection. A frame is a 4-byte big-endian length followed by that many bytes of UTF-8 XML.
    /// Requests of a connection are handled one after the other, off the reading thread, so that the
    /// replies to the server's own requests are read meanwhile.
    /// </summary>
    internal class SocketConnection
    {
        private readonly SocketServer mServer;
        private readonly TcpClient mClient;
        private readonly Stream mStream;
        private readonly object mWriteLock = new object();
        private readonly object mQueueLock = new object();
        /// <summary>
        /// Maps request ids to the completion that each waiting Request call blocks on. It is
        /// locked on itself because the read thread, Request and Close all change it.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<QmlElementNode>> mPendingRequests = new Dictionary<string, TaskCompletionSource<QmlElementNode>>();
        /// <summary>
        /// Tail of the handling chain, guarded by mQueueLock. Each Enqueue continues from it, so
        /// queued actions run one after the other.
        /// </summary>
        private Task mQueue = Task.CompletedTask;
        private int mNextRequestId;
        /// <summary>
        /// Holds 0 while open and 1 once Close has run. It is set with Interlocked.Exchange so the
        /// closing work happens only once.
        /// </summary>
        private int mClosed;

        public int ConnectionId { get; private set; }

        public SocketConnection(SocketServer aServer, TcpClient aClient, int aConnectionId)
        {
            mServer = aServer;
            mClient = aClient;
            mStream = aClient.GetStream();
            ConnectionId = aConnectionId;
        }

        public void StartReading()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "Connection " + ConnectionId }.Start();
        }

        private void ReadLoop()
        {
            try
            {
                byte[] lHeader = new byte[4];
                while (ReadExactly(lHeader))
                {
                    // The length is read big-endian, so the header bytes 00 00 01 2C give 300.
                    int lLength = (lHeader[0] << 24) | (lHeader[1] << 16) | (lHeader[2] << 8) | lHeader[3];
                    byte[] lData = new byte[lLength];
                    if (!ReadExactly(lData))
                    {
                        break;
                    }
                    QmlElementNode lFrame = QmlDocument.CreateFromString(Encoding.UTF8.GetString(lData)).RootNode;
                    if (lFrame.TagName == "Reply")
                    {
                        TaskCompletionSource<QmlElementNode> lPending;
                        lock (mPendingRequests)
                        {
                            // A reply with no Id looks up the empty key, which no request uses
                            // because every id starts with "S".
                            string lId = lFrame.Attributes["Id"] ?? string.Empty;
                            if (mPendingRequests.TryGetValue(lId, out lPending))
                            {
                                mPendingRequests.Remove(lId);
                            }
                        }
                        if (lPending != null)
                        {
                            // Completed outside the lock. The source was created with
                            // RunContinuationsAsynchronously, so its continuations are not run
                            // inline on this reading thread.
                            lPending.TrySetResult(lFrame);
                        }
                    }
                    else
                    {
                        // Requests are not handled on this thread, so the loop keeps reading
                        // replies that a handler may be waiting for through Request.
                        Enqueue(() => mServer.HandleFrame(ConnectionId, lFrame));
                    }
                }
            }
            catch (Exception e)
            {
                // Once Close has run, stream errors are expected and are not logged.
                if (mClosed == 0 && mServer.Logger != null)
                {
                    mServer.Logger.Trace("Connection {0} ended: {1}", ConnectionId, e.Message);
                }
            }
            Close();
        }

        private bool ReadExactly(byte[] aBuffer)
        {
            int lRead = 0;
            while (lRead < aBuffer.Length)
            {
                int n = mStream.Read(aBuffer, lRead, aBuffer.Length - lRead);
                if (n <= 0)
                {
                    return false;
                }
                lRead += n;
            }
            return true;
        }

        private void Enqueue(Action aAction)
        {
            lock (mQueueLock)
            {
                // ContinueWith runs however the previous task ended, so an action that throws does
                // not stop the actions queued after it.
                mQueue = mQueue.ContinueWith(t => aAction(), TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Waits until the requests received so far (and the clean-up after a close) are handled.
        /// </summary>
        public void WaitUntilIdle(int aTimeoutMs)
        {
            Task lQueue;
            lock (mQueueLock)
            {
                // Takes the current tail, so the wait covers only work queued before this call.
                lQueue = mQueue;
            }
            ((IAsyncResult)lQueue).AsyncWaitHandle.WaitOne(aTimeoutMs);
        }

        public bool Send(QmlElementNode aFrame)
        {
            byte[] lData = Encoding.UTF8.GetBytes(aFrame.ToString(new QmlWriteSettings()));
            // Writes the length big-endian, matching the parse in ReadLoop.
            byte[] lHeader = { (byte)(lData.Length >> 24), (byte)(lData.Length >> 16), (byte)(lData.Length >> 8), (byte)lData.Length };
            try
            {
                // The header and body are written under one lock, so concurrent senders cannot
                // interleave their frames.
                lock (mWriteLock)
                {
                    mStream.Write(lHeader, 0, 4);
                    mStream.Write(lData, 0, lData.Length);
                    mStream.Flush();
                }
                return true;
            }
            catch (Exception)
            {
                // A failed write closes the connection, which also releases any pending requests.
                Close();
                return false;
            }
        }

        /// <summary>
        /// Sends a request to the client and waits for its reply; null on time-out or when the connection ends.
        /// </summary>
        public QmlElementNode Request(string aRpcName, QmlElementNode aMessage, int aTimeoutMs)
        {
            // Ids such as "S1" and "S2" are unique within this connection.
            string lId = "S" + Interlocked.Increment(ref mNextRequestId);
            var lPending = new TaskCompletionSource<QmlElementNode>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (mPendingRequests)
            {
                mPendingRequests[lId] = lPending;
            }
            var lFrame = new QmlElementNode("Request", "Rpc", aRpcName, "Id", lId);
            lFrame.AddNode(aMessage);
            // If Close releases the wait, the result is null, so the caller also gets null in that
            // case.
            if (Send(lFrame) && lPending.Task.Wait(aTimeoutMs))
            {
                return lPending.Task.Result;
            }
            // On time-out the entry is removed, so ReadLoop ignores a reply that arrives late.
            lock (mPendingRequests)
            {
                mPendingRequests.Remove(lId);
            }
            return null;
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref mClosed, 1) != 0)
            {
                return;
            }
            try
            {
                mClient.Close();
            }
            catch (Exception)
            {
            }
            lock (mPendingRequests)
            {
                foreach (var lPending in mPendingRequests.Values)
                {
                    // Waiting Request calls return null at once instead of blocking until their
                    // time-out.
                    lPending.TrySetResult(null);
                }
                mPendingRequests.Clear();
            }
            // Queued behind the frames already received, so processors see ConnectionClosed after
            // the connection's last request. WaitUntilIdle relies on this ordering.
            Enqueue(() => mServer.ConnectionClosed(this));
        }
    }
}
