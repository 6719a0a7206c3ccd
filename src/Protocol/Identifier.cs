using ProtoBuf;

namespace Protocol
{
    //Идентификатор пользователя или игры
    [ProtoContract]
    public class Identifier
    {
        //Номер пользователя или игры
        [ProtoMember(1)]
        public int Id { get; set; }
    }
}
