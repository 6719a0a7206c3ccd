using System;
using System.Collections.Generic;
using Protocol;

namespace ServerLogic
{
    //Представляет игру сервера: её карту, игроков и события начала и окончания
    internal class Game
    {
        //Номер игры на сервере
        public int GameID { get; set; }

        //Номер игрока, который сейчас ходит
        public int CurrentPlayer { get; set; }

        //Карта, на которой идёт игра
        public Logic.Map MapOfTheGame { get; set; }

        //Пользователи, играющие в игру
        public List<User> ListOfTheUsers { get; set; }

        //Сведения о каждом игроке игры
        public List<GamerInfo> GamersInfo
        {
            get
            {
                List<GamerInfo> gamersInfo = new List<GamerInfo>(0);
                foreach (User user in ListOfTheUsers)
                    gamersInfo.Add(new GamerInfo(user.UserID, user.UserName));
                return gamersInfo;
            }
        }

        //Возникает, когда в игре собрались все игроки
        public event GameStartEventHandler OnGameStart;

        //Возникает, когда игру покинул последний игрок
        public event GameEndEventHandler OnGameEnd;

        //Создаёт игру без игроков на карте map
        private Game(Logic.Map map)
        {
            MapOfTheGame = map;
            ListOfTheUsers = new List<User>(0);
        }

        //Создаёт игру на карте из data, user становится её первым игроком
        //возвращает null, если data не читается как карта
        public static Game CreateGame(User user, byte[] data)
        {
            Logic.Map map;
            try
            {
                map = ProtoBufSerializer.GetInstance().Deserialize<Logic.Map>(data);
            }
            catch (Exception)
            {
                return null;
            }

            Game game = new Game(map);
            game.AddNewPlayer(user);
            return game;
        }

        //Добавляет игрока, когда игроков столько, сколько позволяет карта - начинает игру
        public void AddNewPlayer(User user)
        {
            ListOfTheUsers.Add(user);
            user.UserGame = this;

            if (ListOfTheUsers.Count == MapOfTheGame.MaxPlayers && OnGameStart != null)
                OnGameStart(this);
        }

        //Удаляет игрока, когда игроков не остаётся - заканчивает игру
        public void DeletePlayer(User user)
        {
            ListOfTheUsers.Remove(user);
            user.UserGame = null;

            if (ListOfTheUsers.Count == 0 && OnGameEnd != null)
                OnGameEnd(this);
        }
    }
}
