using Protocol;

namespace Server.Network
{
    //Предоставляет интерфейс для network-подключения сервера к клиенту
    internal interface INetworkingProvider
    {
        //Посылает команду с данными, обрамляя их пакетом
        void Send(Command command, byte[] data);

        //Осуществляет асинхронное получение сетевых данных
        void BeginReceive();

        //Закрывает соединение
        void CloseConnection();

        //Вызывается, когда получен пакет
        event PackageReceivedHandler OnPackageReceived;

        //Вызывается, когда закрыто соединение
        event ConnectionClosedHandler OnConnectionClosed;
    }
}
