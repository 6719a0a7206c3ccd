using System.Collections.Generic;
using ProtoBuf;

namespace Protocol
{
    //Подтверждение выбора игры: карта игры и её игроки
    [ProtoContract]
    public class ChooseGameConfirm
    {
        //Сериализованная карта игры (Logic.Map)
        [ProtoMember(1)]
        public byte[] Map { get; set; }

        //Игроки игры
        [ProtoMember(2)]
        public List<GamerInfo> Gamers { get; set; }

        //Создаёт подтверждение с пустым списком игроков
        public ChooseGameConfirm()
        {
            Gamers = new List<GamerInfo>(0);
        }

        //Создаёт подтверждение с картой и игроками
        public ChooseGameConfirm(byte[] map, List<GamerInfo> gamers)
        {
            Map = map;
            Gamers = gamers;
        }
    }
}
