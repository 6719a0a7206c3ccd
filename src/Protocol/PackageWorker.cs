using System;
using System.Net;

namespace Protocol
{
    //Обрамляет команду и данные пакетом и разбирает пакеты
    //Пакет: длина данных (4 байта), команда (4 байта), затем данные
    public static class PackageWorker
    {
        //Размер заголовка пакета
        public const int HEADER_SIZE = 8;

        //Формирует пакет из команды и данных
        public static byte[] GetPackage(Command command, byte[] data)
        {
            byte[] package = new byte[HEADER_SIZE + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(package, 0);
            BitConverter.GetBytes((int)command).CopyTo(package, 4);
            data.CopyTo(package, HEADER_SIZE);
            return package;
        }

        //Разбирает пакет, начинающийся с offset, и возвращает количество занятых им байт
        //Если пакет получен не полностью - выбрасывает ProtocolViolationException
        public static int ParsePackage(byte[] buffer, int offset, ref Command command, ref byte[] data)
        {
            if (buffer.Length - offset < HEADER_SIZE)
                throw new ProtocolViolationException("Package header is not received yet");

            int length = BitConverter.ToInt32(buffer, offset);
            if (buffer.Length - offset - HEADER_SIZE < length)
                throw new ProtocolViolationException("Package data is not received yet");

            command = (Command)BitConverter.ToInt32(buffer, offset + 4);
            data = new byte[length];
            Array.Copy(buffer, offset + HEADER_SIZE, data, 0, length);
            return HEADER_SIZE + length;
        }
    }
}
