using System.Collections.Generic;
using ProtoBuf;

namespace Protocol
{
    //Список игр сервера, к которым ещё можно присоединиться
    [ProtoContract]
    public class GamesList
    {
        //Игры сервера
        [ProtoMember(1)]
        public List<Game> Games { get; set; }

        //Создаёт пустой список игр
        public GamesList()
        {
            Games = new List<Game>(0);
        }

        //Сведения об одной игре списка
        [ProtoContract(SkipConstructor = true)]
        public class Game
        {
            //Номер игры
            [ProtoMember(1)]
            public int Id { get; set; }

            //Наибольшее количество игроков
            [ProtoMember(2)]
            public int MaxPlayers { get; set; }

            //Количество игроков в игре
            [ProtoMember(3)]
            public int PlayersCount { get; set; }

            //Создаёт сведения об игре
            public Game(int id, int maxPlayers, int playersCount)
            {
                Id = id;
                MaxPlayers = maxPlayers;
                PlayersCount = playersCount;
            }
        }
    }
}
