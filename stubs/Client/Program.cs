//Заглушка (stand-in) игрового клиента: настоящий клиент - другая программа, которой в проекте нет.
//Нужна, чтобы проверять сервер вручную: авторизуется, посылает введённые команды и печатает ответы.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Protocol;
using Server.Network;

namespace Client
{
    //Консольная заглушка игрового клиента
    internal class Program
    {
        //Сериализатор данных пакетов
        private static ISerializer __serializer = ProtoBufSerializer.GetInstance();

        //Карты из последнего полученного MAPLIST
        private static List<Logic.Map> __maps = new List<Logic.Map>(0);

        //Подключается к серверу, авторизуется и посылает команды, введённые пользователем
        //args: LOGIN [IP PORT]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: dotnet run --project stubs/Client -- LOGIN [IP PORT]");
                return;
            }
            string ip = args.Length > 2 ? args[1] : "127.0.0.1";
            int port = args.Length > 2 ? Convert.ToInt32(args[2]) : 4505;

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Parse(ip), port);
            INetworkingProvider network = new NetworkingProvider(socket);
            network.OnPackageReceived += OnPackageReceived;
            network.OnConnectionClosed += sender => Console.WriteLine("Connection closed");
            network.BeginReceive();
            network.Send(Command.AUTH, __serializer.Serialize(new AuthInfo() { Login = args[0] }));

            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int number = 0;
                bool hasNumber = words.Length == 2 && int.TryParse(words[1], out number);

                if (line == "games")
                    network.Send(Command.GET_GAMELIST, new byte[0]);
                else if (line == "maps")
                    network.Send(Command.GET_MAPLIST, new byte[0]);
                else if (words.Length > 0 && words[0] == "create" && hasNumber && number >= 0 && number < __maps.Count)
                    network.Send(Command.CREATE_GAME, __serializer.Serialize(__maps[number]));
                else if (words.Length > 0 && words[0] == "join" && hasNumber)
                    network.Send(Command.CHOSEN_GAME, __serializer.Serialize(new Identifier() { Id = number }));
                else
                    Console.WriteLine("Commands: games, maps, create N (N-th map of the last maps list, from 0), join ID, quit");
            }
            network.CloseConnection();
        }

        //Печатает полученный пакет
        private static void OnPackageReceived(object sender, PackageReceivedEventArgs e)
        {
            switch (e.Command)
            {
                case Command.AUTH_CONFIRM:
                    Console.WriteLine("Logged in, id = " + __serializer.Deserialize<Identifier>(e.Data).Id);
                    break;
                case Command.GAMELIST:
                    Console.WriteLine("Games:");
                    foreach (GamesList.Game game in __serializer.Deserialize<GamesList>(e.Data).Games)
                        Console.WriteLine("  game " + game.Id + ": " + game.PlayersCount + "/" + game.MaxPlayers + " players");
                    break;
                case Command.MAPLIST:
                    __maps = __serializer.Deserialize<MapsList>(e.Data).Maps;
                    Console.WriteLine("Maps:");
                    for (int i = 0; i < __maps.Count; i++)
                        Console.WriteLine("  " + i + ": " + __maps[i].Name + ", up to " + __maps[i].MaxPlayers + " players");
                    break;
                case Command.CHOSEN_GAME_CONFIRM:
                    ChooseGameConfirm confirm = __serializer.Deserialize<ChooseGameConfirm>(e.Data);
                    if (confirm.Map == null)
                    {
                        Console.WriteLine("No such game");
                        break;
                    }
                    Console.WriteLine("Joined the game on map " + __serializer.Deserialize<Logic.Map>(confirm.Map).Name + ", gamers:");
                    foreach (GamerInfo gamer in confirm.Gamers)
                        Console.WriteLine("  " + gamer.Id + " " + gamer.Name);
                    break;
                default:
                    Console.WriteLine("Received " + e.Command);
                    break;
            }
        }
    }
}
