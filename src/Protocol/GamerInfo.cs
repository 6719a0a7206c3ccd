using ProtoBuf;

namespace Protocol
{
    //Сведения об игроке игры
    [ProtoContract(SkipConstructor = true)]
    public class GamerInfo
    {
        //Номер игрока в игре
        [ProtoMember(1)]
        public int Id { get; set; }

        //Имя игрока
        [ProtoMember(2)]
        public string Name { get; set; }

        //Создаёт сведения об игроке
        public GamerInfo(int id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
