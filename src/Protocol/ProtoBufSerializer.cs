using System.IO;
using ProtoBuf;

namespace Protocol
{
    //Реализует ISerializer с помощью protobuf-net, существует в единственном экземпляре
    public class ProtoBufSerializer : ISerializer
    {
        //Единственный экземпляр сериализатора
        private static ProtoBufSerializer __instance = new ProtoBufSerializer();

        //Закрытый конструктор, экземпляр выдаётся методом GetInstance
        private ProtoBufSerializer()
        {
        }

        //Возвращает единственный экземпляр сериализатора
        public static ISerializer GetInstance()
        {
            return __instance;
        }

        //Переводит объект в массив байт
        public byte[] Serialize<T>(T obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, obj);
                return stream.ToArray();
            }
        }

        //Восстанавливает объект из массива байт
        public T Deserialize<T>(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
                return Serializer.Deserialize<T>(stream);
        }
    }
}
