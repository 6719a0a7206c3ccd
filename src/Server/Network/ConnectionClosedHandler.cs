namespace Server.Network
{
    //Представляет метод, обрабатывающий событие закрытия соединения
    //sender - источник, передаёт себя в качестве аргумента
    internal delegate void ConnectionClosedHandler(object sender);
}
