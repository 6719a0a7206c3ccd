namespace Server.Network
{
    //Представляет метод, обрабатывающий событие получения пакета
    //sender - источник, передаёт себя в качестве аргумента
    //e      - аргументы, необходимые для обработки события
    internal delegate void PackageReceivedHandler(object sender, PackageReceivedEventArgs e);
}
