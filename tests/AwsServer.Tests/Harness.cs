/*
 * Shared harness for end-to-end tests. TestServer starts the program's AwsServerManager on a
 * loopback port chosen by the operating system, with a fresh database folder. TestClient talks to
 * it over TCP using frames made of a 4-byte big-endian length followed by UTF-8 XML. A client
 * reads the greeting synchronously, then a background thread sorts incoming frames: a reply
 * completes the waiting Call with the same Id, a push is queued for WaitForPush, and a server
 * request is recorded and answered through RequestHandler. CommandLineParams and the Scheduler are
 * process-wide, so the assembly attribute disables parallel test execution.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Elravo.Comm.Message;
using Elravo.Comm.Rpc;
using Elravo.Server.Server;
using Elravo.Server.Shared.Messages;
using Elravo.Server.Shared.Qml;
using Elravo.Server.Shared.Rows;
using Elravo.Tools.Licensing;
using Elravo.Utils;
using Elravo.Utils.Qml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AwsServer.Tests
{
    /// <summary>
    /// The server as the program builds it (AwsServerManager), on a free loopback port, with a new database folder.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// The stored password of the seeded ServerAdmin account. Login hashes it with the
        /// greeting's salt, and the SVN password file is expected to contain it verbatim.
        /// </summary>
        public const string AdminPassword = "d5f6719e88f07e7186ca9efa25c10b180dcf2659";

        public string DataPath { get; private set; }
        public AwsServerManager Manager { get; private set; }
        public ServerAwsProcessor Aws { get; private set; }
        public int Port { get; private set; }

        public TestServer(params string[] aSwitches)
        {
            DataPath = NewFolder();
            // Init runs before AwsServerManager is constructed, so the manager and all it starts
            // see these switches. Tests that call Init again later change the process-wide
            // parameters for any code that reads them afterwards.
            CommandLineParams.Init(new[] { "-server", "-dbpath=" + DataPath }.Concat(aSwitches).ToArray());
            Manager = new AwsServerManager();
            // Port 0 lets the operating system pick a free port. The real port is read from
            // Endpoints[0] after Start.
            Manager.AddListener("tcp://127.0.0.1:0");
            Manager.Start();
            // Tests reach the database, the licence manifest and the maintenance monitor through
            // this first processor.
            Aws = (ServerAwsProcessor)Manager.Server.Processors[0];
            Port = Manager.Server.Endpoints[0].Port;
        }

        public static string NewFolder()
        {
            // A trailing separator is appended so callers can concatenate file names directly onto
            // the path.
            string lPath = Path.Combine(Path.GetTempPath(), "awstest-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(lPath);
            return lPath;
        }

        public TestClient Connect()
        {
            return new TestClient(Port);
        }

        /// <summary>
        /// A client that asked for the server info (client version 2.4.0) and logged in.
        /// </summary>
        public TestClient Login(string aUser = "ServerAdmin", string aStoredPassword = AdminPassword, string aMachine = null)
        {
            var lClient = Connect();
            // Both calls must answer NoError, so a failed handshake fails the test here rather
            // than in a later step.
            Assert.Equal(RpcStatusCodes.NoError, lClient.GetServerInfo().Status);
            Assert.Equal(RpcStatusCodes.NoError, lClient.Login(aUser, aStoredPassword, aMachine).Status);
            return lClient;
        }

        /// <summary>
        /// Behind the licence check: a manifest as the licence service would issue it, with these CAL counts.
        /// </summary>
        public LicenseManifest GrantLicenses(int aMultiUser = 5, int aFloating = 5, int aViewer = 5, params Guid[] aComponents)
        {
            var lManifest = new LicenseManifest { Key = "TEST-KEY" };
            lManifest.Licensee.DisplayName = "Test Licensee";
            // Expiry is stored as ticks, 30 days ahead of now.
            lManifest.ProductLicense.Expiry = DateTime.UtcNow.AddDays(30).Ticks;
            lManifest.Licenses.Add(new LicenseManifest.License { Id = LicenseGlobals.DraftMultiUserGuid, Type = LicenseType.Cal, Count = aMultiUser });
            lManifest.Licenses.Add(new LicenseManifest.License { Id = LicenseGlobals.DraftFloatingMultiUserGuid, Type = LicenseType.Cal, Count = aFloating });
            lManifest.Licenses.Add(new LicenseManifest.License { Id = LicenseGlobals.DraftViewerGuid, Type = LicenseType.Cal, Count = aViewer });
            // Each component Guid becomes a Component licence, with a display name built from that
            // Guid.
            foreach (Guid lComponent in aComponents)
            {
                lManifest.Licenses.Add(new LicenseManifest.License { Id = lComponent, Type = LicenseType.Component, DisplayName = "Component " + lComponent });
            }
            // Setting the manifest directly on the processor replaces an activation, so code that
            // depends on licences can run.
            Aws.LicenseManifest = lManifest;
            return lManifest;
        }

        /// <summary>
        /// A plain user in the database, holding these CALs; its stored password is its login name.
        /// </summary>
        public User CreateUser(string aLogin, params Guid[] aLicenses)
        {
            // The stored password equals the login name, so tests can log in with Login(aLogin,
            // aLogin). The SVN test expects the line "writer:writer" for the same reason.
            var lUser = new User { LoginName = aLogin, DisplayName = aLogin, Password = aLogin, Active = true, CanChangePassword = true, Id = Aws.Database.GetNextUserId() };
            Aws.Database.CreateUser(lUser, aLicenses);
            return lUser;
        }

        public void Dispose()
        {
            // The manager is stopped before the folder is removed. Any delete error is swallowed,
            // leaving the folder behind instead of changing the test's outcome.
            Manager.Stop();
            try
            {
                Directory.Delete(DataPath, true);
            }
            catch (Exception)
            {
            }
        }
    }

    internal sealed class Reply
    {
        public QmlElementNode Node { get; private set; }

        public Reply(QmlElementNode aNode)
        {
            Node = aNode;
        }

        public RpcStatusCodes Status
        {
            // Enum.Parse throws when the Status attribute is missing or names no RpcStatusCodes
            // member.
            get { return (RpcStatusCodes)Enum.Parse(typeof(RpcStatusCodes), Node.Attributes["Status"]); }
        }

        public string Tag(string aName)
        {
            var lTags = Node.Element("ErrorTags");
            // The tag name is encoded with XmlConvert.EncodeLocalName, because the tags are stored
            // as attribute names. For example, a space becomes _x0020_.
            return lTags == null ? null : lTags.Attributes[System.Xml.XmlConvert.EncodeLocalName(aName)];
        }

        /// <summary>
        /// The first payload fragment with that tag (or the message DoWork returned).
        /// </summary>
        public QmlElementNode Fragment(string aTagName)
        {
            var lPayload = Node.Element("Payload");
            // Without a Payload element, the fragment is looked up directly under the reply node.
            return lPayload == null ? Node.Element(aTagName) : lPayload.Element(aTagName);
        }

        /// <summary>
        /// The Value attribute of the PropertyValue of that name in the AwsPropertyDictionary fragment.
        /// </summary>
        public QmlElementNode Property(string aName)
        {
            var lDict = Fragment("AwsPropertyDictionary");
            // Returns the whole PropertyValue element matched by its Name. JobTests.Value then
            // reads ValueText or ValueInteger from it.
            return lDict == null ? null : lDict.Elements.FirstOrDefault(e => e.Attributes["Name"] == aName);
        }
    }

    /// <summary>
    /// A client speaking the wire protocol of the README: length-prefixed UTF-8 XML frames.
    /// </summary>
    internal sealed class TestClient : IDisposable
    {
        private readonly TcpClient mClient;
        private readonly Stream mStream;
        private readonly object mWriteLock = new object();
        /// <summary>
        /// Keyed by request Id. Call registers its entry before sending, so even a fast reply finds
        /// its waiter. Because ReadLoop also uses GetOrAdd, a reply with an unknown Id only creates
        /// an entry that nobody waits on.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<QmlElementNode>> mReplies = new ConcurrentDictionary<string, TaskCompletionSource<QmlElementNode>>();
        /// <summary>
        /// Pushes are kept in arrival order. CompleteAdding at the end of ReadLoop makes TryTake
        /// return false at once when the queue is empty.
        /// </summary>
        private readonly BlockingCollection<QmlElementNode> mPushes = new BlockingCollection<QmlElementNode>();
        /// <summary>
        /// Incremented with Interlocked, so concurrent calls get distinct Ids C1, C2 and so on.
        /// </summary>
        private int mNextId;

        public QmlElementNode Greeting { get; private set; }

        /// <summary>
        /// Answers the server's requests; default: status NoError.
        /// </summary>
        public Func<QmlElementNode, string> RequestHandler { get; set; }

        public List<QmlElementNode> ServerRequests { get; private set; }

        public TestClient(int aPort)
        {
            ServerRequests = new List<QmlElementNode>();
            // Each server request gets a NoError reply by default. A handler that returns null
            // sends no reply at all.
            RequestHandler = r => "NoError";
            mClient = new TcpClient("127.0.0.1", aPort);
            mStream = mClient.GetStream();
            // The greeting is read before the reader thread starts, so ReadLoop never takes it,
            // and Salt is available from here on.
            Greeting = Read();
            // A background thread, so a client that is never disposed does not keep the test
            // process alive.
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        public string Salt
        {
            get { return Greeting.Attributes["Salt"]; }
        }

        private QmlElementNode Read()
        {
            byte[] lHeader = ReadBytes(4);
            if (lHeader == null)
            {
                return null;
            }
            // The length is big-endian: a header of 00 00 01 02 means 258 bytes follow. A null
            // from ReadBytes means the stream ended mid-frame.
            byte[] lData = ReadBytes((lHeader[0] << 24) | (lHeader[1] << 16) | (lHeader[2] << 8) | lHeader[3]);
            return lData == null ? null : QmlDocument.CreateFromString(Encoding.UTF8.GetString(lData)).RootNode;
        }

        private byte[] ReadBytes(int aCount)
        {
            var lBuffer = new byte[aCount];
            // Stream.Read can return fewer bytes than asked for, so the loop keeps reading. A
            // return of 0 means end of stream and gives null, which ends ReadLoop.
            for (int lRead = 0; lRead < aCount;)
            {
                int n = mStream.Read(lBuffer, lRead, aCount - lRead);
                if (n <= 0)
                {
                    return null;
                }
                lRead += n;
            }
            return lBuffer;
        }

        private void ReadLoop()
        {
            try
            {
                QmlElementNode lFrame;
                // Frames are dispatched by tag name. Tags other than Reply, Push and Request are
                // dropped.
                while ((lFrame = Read()) != null)
                {
                    if (lFrame.TagName == "Reply")
                    {
                        mReplies.GetOrAdd(lFrame.Attributes["Id"], k => new TaskCompletionSource<QmlElementNode>()).TrySetResult(lFrame);
                    }
                    else if (lFrame.TagName == "Push")
                    {
                        // Only the first child is queued, so WaitForPush matches on the tag of the
                        // pushed message itself.
                        mPushes.Add(lFrame.Elements.First());
                    }
                    else if (lFrame.TagName == "Request")
                    {
                        // Locked because tests can read ServerRequests while this thread appends
                        // to it.
                        lock (ServerRequests)
                        {
                            ServerRequests.Add(lFrame);
                        }
                        // RequestHandler runs on the reader thread, so no other frame is read
                        // until it returns.
                        string lStatus = RequestHandler(lFrame);
                        if (lStatus != null)
                        {
                            // The reply echoes the request's Id, so the server can match it.
                            Send(new QmlElementNode("Reply", "Id", lFrame.Attributes["Id"], "Status", lStatus));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // This is reached both at a clean end of stream and after an exception, such as a
            // socket closed by Dispose. Pending WaitForPush calls therefore stop waiting early.
            mPushes.CompleteAdding();
        }

        private void Send(QmlElementNode aFrame)
        {
            byte[] lData = Encoding.UTF8.GetBytes(aFrame.ToString());
            // The lock keeps one frame's header and body together when a Call and a reply from
            // ReadLoop send at the same time. Example: 300 bytes give the header 00 00 01 2C.
            lock (mWriteLock)
            {
                mStream.Write(new[] { (byte)(lData.Length >> 24), (byte)(lData.Length >> 16), (byte)(lData.Length >> 8), (byte)lData.Length }, 0, 4);
                mStream.Write(lData, 0, lData.Length);
            }
        }

        public Reply Call(string aRpcName, MessageBase aMessage = null)
        {
            string lId = "C" + Interlocked.Increment(ref mNextId);
            var lFrame = new QmlElementNode("Request", "Rpc", aRpcName, "Id", lId);
            if (aMessage != null)
            {
                lFrame.AddNode(QmlConverter.ToQml(aMessage));
            }
            var lPending = mReplies.GetOrAdd(lId, k => new TaskCompletionSource<QmlElementNode>());
            Send(lFrame);
            // A missing reply fails the test after 10 s and names the RPC, instead of hanging.
            Assert.True(lPending.Task.Wait(10000), "no reply to " + aRpcName);
            return new Reply(lPending.Task.Result);
        }

        public Reply GetServerInfo(string aClientVersion = "2.4.0")
        {
            var lMessage = new GetServerInfoMessage();
            if (aClientVersion != null)
            {
                // Passing null leaves out the CltVers property, so no client version is sent.
                lMessage.Properties["CltVers"] = aClientVersion;
            }
            return Call("GetServerInfo", lMessage);
        }

        public Reply Login(string aUser, string aStoredPassword, string aMachine = null)
        {
            return Call("Login", new LoginMessage
            {
                UserName = aUser,
                PasswordHash = AwsUtils.GetPasswordHash(aUser, aStoredPassword, Salt, true),
                MachineName = aMachine ?? "Machine-" + aUser
            });
        }

        /// <summary>
        /// The next pushed message with that tag (others are skipped), or null after the time-out.
        /// </summary>
        public QmlElementNode WaitForPush(string aTagName, int aTimeoutMs = 5000)
        {
            var lEnd = DateTime.UtcNow.AddMilliseconds(aTimeoutMs);
            QmlElementNode lMessage;
            // The remaining time is recomputed each pass and clamped at 0, so the whole wait stays
            // within aTimeoutMs. For example, with 300 ms and a non-matching push at 100 ms, about
            // 200 ms remain. Skipped pushes are consumed and lost for later calls.
            while (mPushes.TryTake(out lMessage, Math.Max(0, (int)(lEnd - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (lMessage.TagName == aTagName)
                {
                    return lMessage;
                }
            }
            return null;
        }

        public void Dispose()
        {
            // Closing the socket makes ReadLoop's read return null or throw, so the reader thread
            // ends.
            mClient.Close();
        }
    }
}
