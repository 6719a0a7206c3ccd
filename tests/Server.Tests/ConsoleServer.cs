using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

//Тесты делят консоль процесса, поэтому идут по одному
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests
{
    //Настоящий сервер на своём потоке: команды идут в консоль через канал, вывод консоли сохраняется
    internal class ConsoleServer : IDisposable
    {
        //Конец канала, в который печатаются команды администратора
        private StreamWriter _input;

        //Сохранённый вывод консоли
        private StringWriter _output = new StringWriter();

        //Поток, на котором работает сервер
        private Thread _thread;

        //Порт из init.txt, который записал тест
        public int Port { get; private set; }

        //Пишет init.txt со свободным портом и запускает сервер с файлом конфигурации configFileName
        public ConsoleServer(string configFileName = "init.txt")
        {
            Port = WriteConfig();
            AnonymousPipeServerStream pipe = new AnonymousPipeServerStream(PipeDirection.Out);
            Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle)));
            Console.SetOut(_output);
            _input = new StreamWriter(pipe) { AutoFlush = true };
            _thread = new Thread(() => new Server(configFileName));
            _thread.Start();
        }

        //Записывает init.txt с новым свободным портом и возвращает этот порт
        public static int WriteConfig()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllLines("init.txt", new[] { "127.0.0.1", port.ToString(), "Duel;2", "Four;4" });
            return port;
        }

        //Вывод консоли на текущий момент
        public string Output
        {
            get
            {
                lock (Console.Out)
                    return _output.ToString();
            }
        }

        //Печатает команду в консоль сервера
        public void Type(string command)
        {
            _input.WriteLine(command);
        }

        //Ждёт, пока текст появится в выводе консоли count раз
        public void WaitFor(string text, int count = 1)
        {
            for (int i = 0; i < 100 && Occurrences(text) < count; i++)
                Thread.Sleep(50);
            Assert.True(Occurrences(text) >= count, "'" + text + "' not printed in:\n" + Output);
        }

        //Сколько раз текст встречается в выводе консоли
        public int Occurrences(string text)
        {
            return Output.Split(text).Length - 1;
        }

        //Ждёт, пока сервер завершит работу после quit
        public bool WaitForExit()
        {
            return _thread.Join(5000);
        }

        //Завершает сервер, если он ещё работает
        public void Dispose()
        {
            if (_thread.IsAlive)
            {
                Type("quit");
                WaitForExit();
            }
        }
    }
}
