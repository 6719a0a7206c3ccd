using ProtoBuf;

namespace Logic
{
    //Представляет карту игры
    [ProtoContract]
    public class Map
    {
        //Название карты
        [ProtoMember(1)]
        public string Name { get; set; }

        //Наибольшее количество игроков на карте
        [ProtoMember(2)]
        public int MaxPlayers { get; set; }
    }
}
