using ProtoBuf;

namespace Protocol
{
    //Данные авторизации пользователя
    [ProtoContract]
    public class AuthInfo
    {
        //Логин пользователя
        [ProtoMember(1)]
        public string Login { get; set; }
    }
}
