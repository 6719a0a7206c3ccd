/*
 * Accepts TCP connections on one IPv4 endpoint and keeps each new connection anonymous until it
 * sends an AUTH package. Start binds a fresh socket and posts several accepts at once. Each
 * completed accept wraps the socket in a NetworkingProvider, adds it to the shared anonymous list,
 * subscribes to its package and close events and posts a replacement accept. An AUTH package
 * detaches the listener from that connection, drops it from the list and hands the login and
 * connection to OnUserAuth subscribers, who then own it. Stop closes the accept socket and every
 * connection still anonymous. Callbacks arrive on pool threads, so the list is always locked
 * before use.
 */
using Protocol;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Server.Network
{
    //Реализует интерфейс IConnectionsListener
    //Представляет собой слушатель соединений по определённому адресу
    //и порту, так же осуществляет авторизацию при подключении
    internal class ConnectionsListener : IConnectionsListener
    {
        //Количество соединений одновременно слушаемых слушателем
        public const int DEFAULT_CONNECTIONS_COUNT = 10;

        //Информация о локальном адресе и порте
        protected IPEndPoint _ipEndPoint;

        //Основной сокет для принятия соединений
        protected Socket _acceptSocket;

        //Одновременное количество принимаемых соединений
        protected int _connectionsCount;

        //Указывает на состояние - запущен ли слушатель или нет.
        //false -стадия неактивности
        //true  - стадия активности
        protected bool _started;
        
        public IPAddress IP  //Возвращает IP-адрес слушателя
        { 
            // Reads the bound socket, so this and Port work only after Start has created
            // _acceptSocket; before the first Start it is null.
            get { return ((IPEndPoint)_acceptSocket.LocalEndPoint).Address; }
        } 
        public int Port     //Возвращает порт слушателя
        {
            get { return ((IPEndPoint)_acceptSocket.LocalEndPoint).Port; }
        }
        public bool Started //Указывает на состояние слушателя - запущен или нет
        {
            get { return _started; }
        }


        //Отвечает за событие - авторизация пользователя
        public event UserAuthEventHandler OnUserAuth;

        //Запускает событие авторизации пользователя на сервере, передаётся логин
        //пользователя и осуществляется защита от возможной операции записи в передаваемых параметрах
        private void FireOnUserAuth(string login, INetworkingProvider connection)
        {
            if (OnUserAuth != null)
                OnUserAuth(this, new UserAuthEventArgs() { Login = login, Connection = connection});
        }

        //Содержит список анонимных соединений
        protected List<INetworkingProvider> _anonymousConnections = new List<INetworkingProvider>(0);

        //Создаёт экземпляр класса ConnectionsListener используя IPEndPoint
        //ipEndPoint       - адрес, который будет прослушиваться
        //connectionsCount - количество одновременно принимаемых соединений
        public ConnectionsListener(IPEndPoint ipEndPoint, int connectionsCount = DEFAULT_CONNECTIONS_COUNT)
        {
            _ipEndPoint = ipEndPoint;
            _connectionsCount = connectionsCount;
            
            _started = false;
        }

        //Создаёт экземпляр класса ConnectionsListener используя строковые данные
        //ipAddress        - адрес, который будет прослушиваться
        //port             - порт, который будет прослушиваться
        //connectionsCount - количество одновременно принимаемых соединений
        public ConnectionsListener(string ipAddress, int port, int connectionsCount = DEFAULT_CONNECTIONS_COUNT)
        {
            // IPAddress.Parse throws FormatException for text that is not an address, so a bad
            // address fails here at construction rather than at Start.
            IPAddress address = IPAddress.Parse(ipAddress);
            _ipEndPoint = new IPEndPoint(address, port);
            _connectionsCount = connectionsCount;

            _started = false;
        }

        //Инициализирует сокет для принятия подключений
        //ipEndPoint       - адрес, который будет прослушиваться
        //connectionsCount - количество одновременно принимаемых соединений
        private void InitSocket(IPEndPoint ipEndPoint, int connectionsCount)
        {
            // A new socket is made on every Start, so a listener whose old socket was closed by
            // Stop can be started again. InterNetwork limits it to IPv4 endpoints.
            _acceptSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _acceptSocket.Bind(ipEndPoint);
            // The backlog asks for the largest queue and the operating system reduces it to its
            // own limit. The number of accepts in flight is set separately in Start.
            _acceptSocket.Listen(int.MaxValue);
        }

        //Активирует слушатель
        public void Start()
        {
            InitSocket(_ipEndPoint, _connectionsCount);            

            // Set before the accepts are posted, because AcceptCallback drops any completion it
            // sees while this is false.
            _started = true;

            // Keeps _connectionsCount accepts pending at once. Each successful callback posts one
            // replacement, so with the default 10 there stay 10 pending.
            for (int i = 0; i < _connectionsCount; i++)
                _acceptSocket.BeginAccept(AcceptCallback, null);
        }

        //Деактивирует слушатель, закрывает активные подключения
        public void Stop()
        {
            // Closing the accept socket makes every pending BeginAccept complete, and their
            // EndAccept then throws. The check avoids touching a socket that was never created.
            if (_started)
                _acceptSocket.Close();

            // CloseConnection raises OnConnectionClosed on this same thread, and its handler locks
            // this list again; Monitor locks are reentrant, so that nested lock does not block.
            lock(_anonymousConnections)
            {
                //С конца, так как закрытое соединение само удаляется из списка
                for (int i = _anonymousConnections.Count - 1; i >= 0; i--)
                    _anonymousConnections[i].CloseConnection();

                _anonymousConnections.Clear();
            }

            _started = false;
        }

        //Осуществляет обработку входящих подключений в пуле потоков
        protected void AcceptCallback(IAsyncResult result)
        {
            // A completion after Stop is ignored, so a closed socket is never used for another
            // accept.
            if (!_started)
                return;

            INetworkingProvider connection = null;

            try
            {
                // EndAccept returns the connected socket for this completion and throws if the
                // accept socket was closed.
                connection = new NetworkingProvider(_acceptSocket.EndAccept(result));
                // The connection is listed before its receive starts, so a close raised by the
                // first receive finds it to remove.
                lock (_anonymousConnections)
                    _anonymousConnections.Add(connection);

                connection.OnPackageReceived += connection_OnPackageReceived;
                connection.OnConnectionClosed += connection_OnConnectionClosed;
                // Receiving starts only after both handlers are attached, so no package or close
                // event is missed.
                connection.BeginReceive();

                _acceptSocket.BeginAccept(AcceptCallback, null);
            }
            catch (SocketException e)
            {
                // connection is still null when EndAccept itself threw, and CloseConnection skips
                // null.
                CloseConnection(connection);

                //Подключение сорвалось при приёме, а слушатель не закрыт - принимаем следующее
                if (e.SocketErrorCode != SocketError.OperationAborted)
                    _acceptSocket.BeginAccept(AcceptCallback, null);
            }
            catch (Exception)
            {
                // Any other failure closes the half-made connection and posts no new accept, so
                // one fewer accept stays pending.
                CloseConnection(connection);
            }
        }

        private void connection_OnPackageReceived(object sender, PackageReceivedEventArgs e)
        {
            Command command = e.Command;
            byte[] data = e.Data;

            switch (command)
            {
                // Only AUTH changes state. Any other command from an unauthorized connection is
                // logged and dropped, and the connection stays anonymous.
                case Command.AUTH:
                    ISerializer serializer = ProtoBufSerializer.GetInstance();
                    // An exception thrown here travels back into
                    // NetworkingProvider.ReceiveHandler, where it ends the connection unless it is
                    // a ProtocolViolationException.
                    AuthInfo info = serializer.Deserialize<AuthInfo>(data);
                    INetworkingProvider connection = (INetworkingProvider)sender;

                    // Unsubscribing before raising OnUserAuth hands the connection over: later
                    // packages and its close reach only the new owner and no longer touch this
                    // list.
                    connection.OnPackageReceived -= this.connection_OnPackageReceived;
                    connection.OnConnectionClosed -= this.connection_OnConnectionClosed;
                    lock (_anonymousConnections)
                        _anonymousConnections.Remove(connection);

                    //Информация о пользователе и соединении
                    FireOnUserAuth(info.Login, connection);
                    break;
                default:
                    Console.WriteLine("Data received from anonymous user! Command : " + command);
                    break;
            }
        }

        //Удаляет закрытое анонимное подключение из списка анонимных
        private void connection_OnConnectionClosed(object sender)
        {
            // Runs on the thread that closes the connection. Removing an entry that is already
            // gone does nothing.
            lock (_anonymousConnections)
                _anonymousConnections.Remove((INetworkingProvider)sender);
        }

        //Закрывает указанное подключение и удаляет его из списка анонимных
        protected void CloseConnection(INetworkingProvider connection)
        {
            // The entry is removed first; the close then raises OnConnectionClosed, whose handler
            // finds nothing left to remove.
            if (connection != null)
            {
                lock (_anonymousConnections)
                    _anonymousConnections.Remove(connection);

                connection.CloseConnection();
            }
        }
    }
}
