/*
 * Carries the login from an AUTH package and the connection that sent it, so the subscriber can
 * take that connection over.
 */
namespace Server.Network
{
    //Представляет класс - аргумент обработчика события авторизации пользователя
    internal class UserAuthEventArgs
    {         
        public string Login { get; set; }   //Представляет логин пользователя
        public INetworkingProvider Connection { get; set; }   //Представляет интерфейс соединения сервера с данным пользователем
    }
}
