/*
 * Defines what a connection listener offers the server: its bound address and port, a started
 * flag, Start and Stop, and the event that reports authorized users.
 */
using System.Net;

namespace Server.Network
{
    //Представляет интерфейс слушателя сетевых подключений
    internal interface IConnectionsListener
    {
        IPAddress IP { get; }   //Указывает на локальный адрес
        int Port { get; }       //Указывает на локальный порт пользователя
        bool Started { get; }   //Указывает на состояние слушателя - запущен или нет
        void Start();
        void Stop();
        event UserAuthEventHandler OnUserAuth;
    }
}
