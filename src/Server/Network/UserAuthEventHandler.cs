namespace Server.Network
{
    //Представляет метод, обрабатывающий событие авторизации пользователя
    //sender - источник, передаёт себя в качестве аргумента
    //e      - аргументы, необходимые для обработки события
    internal delegate void UserAuthEventHandler(object sender, UserAuthEventArgs e);
}
