/*
 * Tests login, packages sent before login, the listener's tracking of connections that have not
 * logged in, and the splitting of a byte stream into packages. Some tests run the full server
 * process. Others build a ConnectionsListener subclass or a NetworkingProvider directly on
 * loopback sockets.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Protocol;
using Server.Network;
using Xunit;

namespace Server.Tests
{
    //Авторизация, запросы пользователей и разбиение потока на пакеты
    public class NetworkTests
    {
        [Fact]
        public void AuthAtOnceIsAnsweredWithTheNewUserId()
        {
            using (ConsoleServer server = new ConsoleServer())
            {
                int port = ConsoleTests.Start(server);
                using (TestClient alice = new TestClient(port))
                using (TestClient bob = new TestClient(port))
                {
                    int aliceId = alice.Login("alice");
                    // Ids are given one after another, so bob's id is alice's plus one.
                    Assert.Equal(aliceId + 1, bob.Login("bob"));
                    server.WaitFor("User bob connected!");
                }

                //AUTH сразу за подключением приходит раньше, чем сервер начинает приём
                for (int i = 0; i < 5; i++)
                {
                    // Raw sockets send a package framed by PackageWorker.GetPackage right after
                    // Connect, with no TestClient waiting in between. The server must still read
                    // that buffered package, and each login is checked by its log line.
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.Connect(IPAddress.Loopback, port);
                    socket.Send(PackageWorker.GetPackage(Command.AUTH,
                        ProtoBufSerializer.GetInstance().Serialize(new AuthInfo() { Login = "user" + i })));
                }
                for (int i = 0; i < 5; i++)
                    server.WaitFor("User user" + i + " connected!");
            }
        }

        [Fact]
        public void ClosedAnonymousConnectionsLeaveTheListenerAndStopClosesTheRest()
        {
            AnonymousCountingListener listener = new AnonymousCountingListener();
            listener.Start();
            TestClient[] clients = { new TestClient(listener.Port), new TestClient(listener.Port), new TestClient(listener.Port) };
            // Accepting runs on its own, so the count is polled for up to five seconds. The three
            // clients never send AUTH, so they stay anonymous.
            Assert.True(SpinWait.SpinUntil(() => listener.AnonymousCount == 3, 5000));
            clients[0].Dispose();
            // Closing one client must take its connection out of the anonymous set.
            Assert.True(SpinWait.SpinUntil(() => listener.AnonymousCount == 2, 5000));
            listener.Stop();
            // Stop has to close the two anonymous connections that are still open.
            Assert.True(clients[1].Closed.Wait(5000) && clients[2].Closed.Wait(5000));
        }

        //Слушатель на свободном порту 127.0.0.1, который показывает число своих анонимных соединений
        private class AnonymousCountingListener : ConnectionsListener
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, which Port then reports.
            /// </summary>
            public AnonymousCountingListener() : base("127.0.0.1", 0)
            {
            }

            public int AnonymousCount
            {
                get
                {
                    // Count is read under a lock on the set itself while connections are accepted
                    // and closed.
                    lock (_anonymousConnections)
                        return _anonymousConnections.Count;
                }
            }
        }

        [Fact]
        public void PackageBeforeAuthIsNotAnswered()
        {
            using (ConsoleServer server = new ConsoleServer())
            using (TestClient client = new TestClient(ConsoleTests.Start(server)))
            {
                // The server logs a package from a user who has not logged in, but does not answer
                // it. So the first package after AUTH must be AUTH_CONFIRM and not GAMELIST.
                client.Send(Command.GET_GAMELIST, new Identifier());
                server.WaitFor("Data received from anonymous user! Command : GET_GAMELIST");
                client.Send(Command.AUTH, new AuthInfo() { Login = "alice" });
                Assert.Equal(Command.AUTH_CONFIRM, client.Next().Command);
            }
        }

        [Fact]
        public void GameListRequestIsAnsweredWithGameList()
        {
            using (ConsoleServer server = new ConsoleServer())
            using (TestClient client = new TestClient(ConsoleTests.Start(server)))
            {
                client.Login("alice");
                client.Send(Command.GET_GAMELIST, new Identifier());
                Assert.Empty(client.Receive<GamesList>(Command.GAMELIST).Games);
            }
        }

        [Fact]
        public void PackagesJoinedOrSplitInReceivesArriveWhole()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                sender.Connect((IPEndPoint)listener.LocalEndpoint);
                NetworkingProvider receiver = new NetworkingProvider(listener.AcceptSocket());
                // Only one connection is needed, so the listener stops right after accepting it.
                listener.Stop();
                var received = new System.Collections.Concurrent.BlockingCollection<PackageReceivedEventArgs>();
                // Packages arrive on the receive thread. The collection passes them to the test,
                // and TryTake waits up to five seconds for each.
                receiver.OnPackageReceived += (s, e) => received.Add(e);
                receiver.BeginReceive();

                byte[] first = PackageWorker.GetPackage(Command.AUTH, new byte[] { 1, 2 });
                byte[] second = PackageWorker.GetPackage(Command.GAMELIST, new byte[] { 3 });
                // Both packages go out in one Send, so the receiver has to split them.
                sender.Send([.. first, .. second]);
                byte[] split = PackageWorker.GetPackage(Command.CREATE_GAME, new byte[] { 4, 5, 6, 7 });
                // Only the first five bytes go out here, and the pause makes it likely they arrive
                // in a receive of their own, which the receiver must hold until the rest comes.
                sender.Send(split[..5]);
                Thread.Sleep(200);
                sender.Send(split[5..]);

                // Packages are expected in the order they were sent, with each command and its
                // data bytes unchanged.
                foreach ((Command command, byte[] data) in new[] { (Command.AUTH, new byte[] { 1, 2 }),
                    (Command.GAMELIST, new byte[] { 3 }), (Command.CREATE_GAME, new byte[] { 4, 5, 6, 7 }) })
                {
                    PackageReceivedEventArgs package;
                    Assert.True(received.TryTake(out package, 5000));
                    Assert.Equal(command, package.Command);
                    Assert.Equal(data, package.Data);
                }
                receiver.CloseConnection();
            }
        }
    }
}
