namespace Protocol
{
    //Представляет интерфейс сериализатора данных пакетов
    public interface ISerializer
    {
        //Переводит объект в массив байт
        byte[] Serialize<T>(T obj);

        //Восстанавливает объект из массива байт
        T Deserialize<T>(byte[] data);
    }
}
