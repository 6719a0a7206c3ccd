using System.Collections.Generic;
using ProtoBuf;

namespace Protocol
{
    //Список карт, на которых можно создать игру
    [ProtoContract]
    public class MapsList
    {
        //Карты сервера
        [ProtoMember(1)]
        public List<Logic.Map> Maps { get; set; }

        //Создаёт пустой список карт
        public MapsList()
        {
            Maps = new List<Logic.Map>(0);
        }
    }
}
