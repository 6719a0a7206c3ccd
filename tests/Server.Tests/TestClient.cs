using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Protocol;
using Server.Network;
using Xunit;

namespace Server.Tests
{
    //Настоящий TCP-клиент сервера, получает пакеты через общий с клиентом NetworkingProvider
    internal class TestClient : IDisposable
    {
        //Сериализатор данных пакетов
        private static ISerializer __serializer = ProtoBufSerializer.GetInstance();

        //Соединение с сервером
        private NetworkingProvider _network;

        //Полученные пакеты по порядку
        private BlockingCollection<PackageReceivedEventArgs> _packages = new BlockingCollection<PackageReceivedEventArgs>();

        //Устанавливается, когда соединение закрыто
        public ManualResetEventSlim Closed { get; private set; }

        //Подключается к серверу на 127.0.0.1
        public TestClient(int port)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, port);
            Closed = new ManualResetEventSlim();
            _network = new NetworkingProvider(socket);
            _network.OnPackageReceived += (sender, e) => _packages.Add(e);
            _network.OnConnectionClosed += sender => Closed.Set();
            _network.BeginReceive();
        }

        //Посылает команду с сериализованным сообщением
        public void Send<T>(Command command, T message)
        {
            _network.Send(command, __serializer.Serialize(message));
        }

        //Посылает команду с готовыми данными
        public void SendRaw(Command command, byte[] data)
        {
            _network.Send(command, data);
        }

        //Ждёт следующий пакет, null - если его нет за timeout миллисекунд
        public PackageReceivedEventArgs Next(int timeout = 5000)
        {
            PackageReceivedEventArgs package;
            _packages.TryTake(out package, timeout);
            return package;
        }

        //Ждёт пакет с командой command, пропуская прочие, и возвращает его данные
        public T Receive<T>(Command command)
        {
            PackageReceivedEventArgs package;
            while ((package = Next()) != null)
                if (package.Command == command)
                    return __serializer.Deserialize<T>(package.Data);
            Assert.Fail("No " + command + " received");
            return default(T);
        }

        //Авторизуется на сервере и возвращает присвоенный id
        public int Login(string login)
        {
            Send(Command.AUTH, new AuthInfo() { Login = login });
            return Receive<Identifier>(Command.AUTH_CONFIRM).Id;
        }

        //Закрывает соединение
        public void Dispose()
        {
            _network.CloseConnection();
        }
    }
}
