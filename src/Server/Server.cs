/*
 * Runs the game server from the console. Main builds a Server, whose constructor loads the
 * configuration, creates an unstarted listener and then blocks in the command loop until quit.
 * Authorized connections become User objects kept in _users, and their packages are routed to
 * handlers for the game list, the map list, game creation and joining. Games are kept by id in
 * _games and also in _availiableGames until they start. Game start and end events update these
 * collections, and the open games are broadcast to every user. Listener and connection callbacks
 * arrive on pool threads, so the shared collections are locked before use.
 */
using Protocol;
using ServerLogic;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Server.Network;
using System.Text;
using System;
using System.Linq;


namespace Server
{
    internal class Server
    {
        static void Main(string[] args)
        {
            // The constructor does not return until the manage loop ends, so the process lives for
            // the length of this call.
            new Server("init.txt");
        }

        //Название файла конфигурации
        private string _configFileName = "";

        //Рекомендуемый адрес сервера
        private string _ip = "127.0.0.1";

        //Номер порта сервера
        private int _port = 4505;

        //Время запуска сервера
        private DateTime _startTime = DateTime.Now;

        //Указывает на слушатель новых подключений
        private IConnectionsListener _listener;

        //Сериализатор для формирования пакетов
        private ISerializer _serializer = ProtoBufSerializer.GetInstance();

        //Содержит список пользователей, подключённых к серверу
        private Dictionary<int, User> _users = new Dictionary<int, User>(0);

        //Содержит список игр с индексацией по их id
        private Dictionary<int, Game> _games = new Dictionary<int, Game>(0);

        //Список доступных для игры игр
        private List<Game> _availiableGames = new List<Game>(0);

        //Карты из файла конфигурации, на которых можно создать игру
        private List<Logic.Map> _maps = new List<Logic.Map>(0);

        //Номер, который получит следующая созданная игра
        private static int __nextGameId;

        //Создание экземпляра класса и инициализация конфигурациии
        public Server(string configFileName)
        {
            PrintServerInfo();

            _configFileName = configFileName;
            // The listener is created but not started here, so clients can connect only after the
            // start command.
            StartServer();
            StartServerManageLoop();
        }

        //Загрузка конфигурации из файла
        //при успешной загрузки возвращает true, в ином случае - false
        private bool SetConfigFromFile()
        {
            bool result = false;
            try
            {
                using (StreamReader sr = new StreamReader(_configFileName))
                {
                    string ip = sr.ReadLine();   //IP-адрес сервера
                    // Convert.ToInt32 throws for non-numeric text and returns 0 for a missing
                    // line, which is null.
                    int port = Convert.ToInt32(sr.ReadLine());    //Порт сервера

                    //Карты сервера, по одной в строке: Название;НаибольшееКоличествоИгроков
                    List<Logic.Map> maps = new List<Logic.Map>(0);
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] map = line.Split(';');
                        // Example: the line Desert;4 gives Name Desert and MaxPlayers 4. A line
                        // without ';', including a blank one, has no second field and throws,
                        // which fails the whole load.
                        maps.Add(new Logic.Map() { Name = map[0], MaxPlayers = Convert.ToInt32(map[1]) });
                    }

                    //Значения из файла заменяют текущие, только когда он прочитан без ошибок
                    _ip = ip;
                    _port = port;
                    _maps = maps;
                }
                result = true;
            }
            catch (System.Exception e)
            {
                // Any error, such as a missing file, a bad number or a short map line, leaves the
                // previous values in place and returns false.
                Console.WriteLine("Exception occurred during loading a configuration file!");
                Console.WriteLine("Info : " + e.Message);
            }
            return result;
        }

        //Запуск сервера, загрузка конфигурации и запуск слушателя
        private void StartServer()
        {
            //Попытка загрузки конфигурации из файла на диске
            if (!SetConfigFromFile())
            {
                //При неудачи загрузки - демонстрация стандартной конфигурации
                _configFileName = "Error occurred! Default values were set to configuration.";
            }
            _startTime = DateTime.Now;
            InitializeListener();
        }

        //Остановка сервера, и перевод в начальное состояние
        private void StopServer()
        {
            // Stop closes the accept socket and every still-anonymous connection; authorized users
            // are closed further below.
            _listener.Stop();
            _listener.OnUserAuth -= this.OnUserAuth;
            _listener = null;

            lock (_games)
            {
                foreach (Game game in _games.Values)
                {
                    // Handlers are detached before players are removed, so events raised while the
                    // players are removed cannot reach this server.
                    game.OnGameStart -= GameOnGameStartEventHandler;
                    game.OnGameEnd -= GameOnGameEndEventHandler;
                    // Removing index 0 again and again empties the list without enumerating it
                    // while it shrinks.
                    while (game.ListOfTheUsers.Count > 0)
                        game.DeletePlayer(game.ListOfTheUsers[0]);
                }
                _games.Clear();
            }

            lock (_availiableGames)
                _availiableGames.Clear();

            lock (_users)
            {
                foreach (User user in _users.Values)
                {
                    // Unsubscribing first keeps Disconnect from reaching UserOnDisconnect, which
                    // would remove from _users while this loop enumerates it.
                    user.OnPackageReceived -= this.UserOnPackageReceived;
                    user.OnUserDisconnect -= this.UserOnDisconnect;
                    user.Disconnect();
                }
                _users.Clear();
            }
        }

        //Перезапуск сервера, остановка текущего слушателя и создание нового, с перезагрузкой
        //конфигурции
        private void RestartServer()
        {
            // StopServer discards the listener and StartServer creates an unstarted one, so the
            // old state is read first and restored afterwards.
            bool listenerWasStarted = _listener.Started;

            StopServer();

            // Reloads the configuration file, so a changed address, port or map list takes effect.
            StartServer();
            if (listenerWasStarted)
                _listener.Start();
            Console.WriteLine("Server is successfully restarted!");
        }

        //Инициализация конфигурации слушателя
        private void InitializeListener()
        {
            // Uses the current _ip and _port, from the file or the defaults, and the listener's
            // default number of pending accepts.
            _listener = new ConnectionsListener(ipAddress: _ip, port: _port);
            _listener.OnUserAuth += this.OnUserAuth;
        }

        //Печать информации о сервере и его версии
        private void PrintServerInfo()
        {
            Console.WriteLine("Game server v.1.0 alpha");
            Console.WriteLine("Copyright (c) ObriRo, 2013");
            Console.WriteLine();
        }
        
        //Печать списка доступных команд
        private void PrintAvailableCommands()
        {
            Console.WriteLine("Available commands are listed below:");
            Console.WriteLine("clear   - clear the screen");
            Console.WriteLine("help    - view this help");
            Console.WriteLine("quit    - close the server");
            Console.WriteLine("restart - restart the server");
            Console.WriteLine("start   - start listening of new connections to the server");
            Console.WriteLine("status  - view status information of the server");
            Console.WriteLine("stop    - stop listening of new connections to the server");
        }

        //Цикл управления сервером
        private void StartServerManageLoop()
        {
            string command;
            bool needLoop = true;
            while (needLoop)
            {
                //Получение команды от администратора, конец ввода закрывает сервер
                command = Console.ReadLine() ?? "quit";

                // Commands are matched case-insensitively. An empty line falls through to default
                // and prints nothing.
                switch (command.ToLower())
                {
                    case "start":
                        if (!_listener.Started)
                        {
                            _listener.Start();
                            Console.WriteLine("Connection Listener is started");
                        }
                        else
                            Console.WriteLine("Connection Listener is already started!");
                        break;
                    case "stop":
                        if (_listener.Started)
                        {
                            _listener.Stop();
                            Console.WriteLine("Connectiong Listener is stopped");
                        }
                        else
                            Console.WriteLine("Connectiong Listener is already stopped");
                        break;
                    case "status":

                        //Расчёт, как долго работает сервер
                        //Из текущего времени вычитаем время запуска
                        TimeSpan timeWorked = DateTime.Now - _startTime;

                        StringBuilder statusInfo = new StringBuilder();
                        statusInfo.AppendLine("Server started at    : " + _startTime.ToString("F", CultureInfo.CreateSpecificCulture("en-US")));
                        // Each field is a component, not a total. Example: 90061 seconds of uptime
                        // prints 1 days 1 hours 1 minutes and 1 seconds.
                        statusInfo.AppendLine("Server is up for     : " + timeWorked.Days.ToString("0") + " days " +
                            timeWorked.Hours.ToString("0") + " hours " + timeWorked.Minutes.ToString("0") + " minutes and " + 
                            timeWorked.Seconds.ToString("0") + " seconds");
                        // After a failed load this shows the error text that StartServer put in
                        // place of the file name.
                        statusInfo.AppendLine("Configuration loaded : " + _configFileName);
                        statusInfo.AppendLine("Server IP is         : " + _ip);
                        statusInfo.AppendLine("Connection Listener  : " + (_listener.Started ? "Started" : "Stopped"));
                        statusInfo.AppendLine("Users on server      : " + _users.Count);
                        statusInfo.Append("Games running        : " + _games.Count);

                        Console.WriteLine(statusInfo.ToString());

                        break;
                    case "clear":
                        Console.Clear();
                        PrintServerInfo();
                        break;
                    case "help":
                        PrintAvailableCommands();
                        break;
                    case "restart":
                        RestartServer();
                        break;
                    case "quit":
                        // Stops the listener, the games and the users before the loop exits and
                        // Main returns.
                        StopServer();
                        Console.WriteLine("Go in peace!");
                        needLoop = false;
                        break;
                    default:
                        if (command != "")
                            Console.WriteLine("Type 'help' to view a list of the available commands.");
                        break;                  
                }                
            }
        }

        /// <summary>
        /// Runs on the connection's receive thread when an AUTH package arrives. The new User
        /// subscribes to the connection, so later packages reach UserOnPackageReceived.
        /// </summary>
        private void OnUserAuth(object sender, UserAuthEventArgs e)
        {
            User user = new User(e.Login, e.Connection);
            user.OnPackageReceived += this.UserOnPackageReceived;
            user.OnUserDisconnect += this.UserOnDisconnect;

            // Keyed by the id given at creation. The game handlers may later reassign User.UserID,
            // so the key and the property can differ.
            lock (_users)
                _users.Add(user.UserID, user);

            //Отправка пользователю информации о присвоенном ему id
            Identifier identifier = new Identifier(){ Id = user.UserID };
            // The client learns its id from an AUTH_CONFIRM package holding a serialized
            // Identifier.
            user.Send(Command.AUTH_CONFIRM, _serializer.Serialize(identifier));

            Console.WriteLine("User " + user.UserName + " connected!");
        }

        //Обработчик события отключения пользователя
        private void UserOnDisconnect(object sender)
        {
            User user = (User)sender;
            user.OnPackageReceived -= this.UserOnPackageReceived;
            user.OnUserDisconnect -= this.UserOnDisconnect;

            //Запись ищется по пользователю: в игре его UserID - номер игрока, а после остановки сервера записи уже нет
            lock (_users)
                _users.Remove(_users.FirstOrDefault(pair => pair.Value == user).Key);

            // A user who is in a game is also removed from that game.
            if (user.UserGame != null)
            {
                user.UserGame.DeletePlayer(user);
            }

            Console.WriteLine("User " + user.UserName + " disconnected!");
        }
        
        //Обработчик выбора действия пользователем
        private void UserOnPackageReceived(object sender, PackageReceivedEventArgs e)
        {
            User user = (User)sender;
            // Commands not listed here are ignored by this handler.
            switch (e.Command)
            {
                case Command.GET_GAMELIST:
                    GetGamesListMessageHandler(user, e.Data);
                    break;
                case Command.GET_MAPLIST:
                    GetMapsListMessageHandler(user, e.Data);
                    break;
                case Command.CREATE_GAME:
                    CreateGameMessageHandler(user, e.Data);
                    break;
                case Command.CHOSEN_GAME:
                    ChooseGameMessageHandler(user, e.Data);
                    break;
            }

        }

        private void GetGamesListMessageHandler(User user, byte[] data)
        {
            GamesList games = new GamesList();
            lock (_availiableGames)
            {
                foreach (Game item in _availiableGames)
                {
                        // Each entry gives the game id, the map's player limit and how many
                        // players have joined.
                        games.Games.Add(new GamesList.Game(item.GameID, item.MapOfTheGame.MaxPlayers, item.ListOfTheUsers.Count));
                }
            }

            user.Send(Command.GAMELIST, _serializer.Serialize<GamesList>(games));
        }

        private void GetMapsListMessageHandler(User user, byte[] data)
        {
            // Sends the map list loaded from the configuration, as it is.
            MapsList maps = new MapsList() { Maps = _maps };
            user.Send(Command.MAPLIST, _serializer.Serialize<MapsList>(maps));
        }

        private void CreateGameMessageHandler(User user, byte[] data)
        {
            // The creator becomes player 1 before being passed to Game.CreateGame.
            user.UserID = 1;
            Game game = Game.CreateGame(user, data);
            // A null game means creation failed, so nothing is registered and no reply is sent.
            if (game == null)
                return;
            // Post-increment: the first game gets id 0 and the next 1.
            game.GameID = __nextGameId++;
            game.CurrentPlayer = 1;

            Console.WriteLine("New game is created! ID = " + game.GameID);
            //Формирование события при окончании игры
            game.OnGameStart += GameOnGameStartEventHandler;
            game.OnGameEnd += GameOnGameEndEventHandler;

            // The game is listed both by id and as joinable, until its start event removes it from
            // the joinable list.
            lock (_games)
                _games.Add(game.GameID, game);

            lock (_availiableGames)
                _availiableGames.Add(game);

            // Every connected user, the creator included, receives the updated list of open games.
            GamesList games = new GamesList();
            lock (_availiableGames)
            {
                foreach (Game item in _availiableGames)
                {
                        games.Games.Add(new GamesList.Game(item.GameID, item.MapOfTheGame.MaxPlayers, item.ListOfTheUsers.Count));

                }
            }

            lock (_users)
            {
                foreach (var item in _users.Values)
                {
                    item.Send(Command.GAMELIST, _serializer.Serialize<GamesList>(games));
                }
            }
        }

        private void ChooseGameMessageHandler(User user, byte[] data)
        {
            // The payload is an Identifier holding the requested game id.
            Identifier game = _serializer.Deserialize<Identifier>(data);
            Game currentGame = null;

            // The lookup covers all games, not only the joinable ones.
            if (_games.TryGetValue(game.Id, out currentGame))
            {
                // The joining user's number is one past the current player count: with two players
                // present it becomes 3. It is assigned before AddNewPlayer.
                user.UserID = currentGame.ListOfTheUsers.Count + 1;
                currentGame.AddNewPlayer(user);

                // The reply carries the serialized map and the information on the current players.
                ChooseGameConfirm info = new ChooseGameConfirm();
                info.Map = _serializer.Serialize<Logic.Map>(currentGame.MapOfTheGame);
                foreach (var item in currentGame.GamersInfo)
                {
                    info.Gamers.Add(item);
                }
                user.Send(Command.CHOSEN_GAME_CONFIRM, _serializer.Serialize<ChooseGameConfirm>(info));

                Console.WriteLine("Game founded!");
            }
            else
            {
                // An unknown id is answered with an empty confirmation, so the client always gets
                // a CHOSEN_GAME_CONFIRM reply.
                ChooseGameConfirm info = new ChooseGameConfirm(null, null);
                user.Send(Command.CHOSEN_GAME_CONFIRM, _serializer.Serialize<ChooseGameConfirm>(info));

                Console.WriteLine("Game not founded!");
            }
        }   //ChooseGameMessageHandler 

        /// <summary>
        /// An ended game is removed from both collections, and no new list is broadcast here.
        /// </summary>
        private void GameOnGameEndEventHandler(object sender)
        {
            //Отписка от событий игры
            Game game = (Game)sender;
            game.OnGameStart -= GameOnGameStartEventHandler;
            game.OnGameEnd -= GameOnGameEndEventHandler;

            lock (_games)
                _games.Remove(game.GameID);

            lock (_availiableGames)
                _availiableGames.Remove(game);

            Console.WriteLine("Game is ended! ID = " + game.GameID);
        }

        private void GameOnGameStartEventHandler(object sender)
        {
            Game game = (Game)sender;
            // A started game is no longer joinable; the remaining open games are then sent to
            // every user.
            lock (_availiableGames)
                _availiableGames.Remove(game);

            GamesList games = new GamesList();
            lock (_availiableGames)
            {
                foreach (Game existingGame in _availiableGames)
                {
                    games.Games.Add(new GamesList.Game(existingGame.GameID, existingGame.MapOfTheGame.MaxPlayers, existingGame.ListOfTheUsers.Count));
                }
            }

            lock (_users)
            {
                foreach (var item in _users.Values)
                {
                    item.Send(Command.GAMELIST, _serializer.Serialize<GamesList>(games));
                }
            }
            Console.WriteLine("Game is started! ID = " + game.GameID);
        }
    }
}
