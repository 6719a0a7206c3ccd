/*
 * Defines the commands that label every package sent between client and server; members take the
 * default values 0 to 8 in declaration order, so inserting or reordering a member changes the
 * values of all that follow.
 */
namespace Protocol
{
    //Команды, которыми обмениваются клиент и сервер
    public enum Command
    {
        AUTH,                   //Авторизация пользователя
        AUTH_CONFIRM,           //Подтверждение авторизации с id пользователя
        GET_GAMELIST,           //Запрос списка игр
        GAMELIST,               //Список игр
        GET_MAPLIST,            //Запрос списка карт
        CREATE_GAME,            //Создание игры на карте
        CHOSEN_GAME,            //Выбор игры для присоединения
        CHOSEN_GAME_CONFIRM,    //Подтверждение выбора игры с картой и игроками
        MAPLIST                 //Список карт
    }
}
