/*
 * Wraps one connected socket: it sends whole packages synchronously and receives asynchronously,
 * cutting the byte stream into packages. BeginReceive keeps exactly one receive pending.
 * ReceiveHandler joins the new bytes to any leftover from the previous read and raises
 * OnPackageReceived for each complete package. It then keeps the unfinished tail in _bufferSaver
 * and calls BeginReceive again. A zero-byte read or any exception ends in CloseConnection, which
 * closes the socket and raises OnConnectionClosed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Protocol;

namespace Server.Network
{
    //Реализация работы с сетью
    internal class NetworkingProvider : INetworkingProvider
    {
        //Размер буфера для приёма
        public const int DEFAULT_BUFFER_SIZE = 1024;

        #region COMMON WITH CLIENT

        //Это сокет, через который осуществляется связь с подключением
        protected Socket _socket;

        //Под этот буфер принимаются данные
        protected byte[] _buffer;

        //Под этот буфер зерезаписываются данные, которые не могут быть обработаны в связи с
        //разделение пакета на несколько получений
        protected byte[] _bufferSaver;

        //Указывает размер буфера
        protected int _bufferSize;

        //Вспомогательный экземпляр IAsyncResult для работы с получением и закрытием соединения асинхронно
        protected IAsyncResult _receiverAsyncResult;

        public bool Receiving 
        {
            get { return _receiving; }
        }

        //Указывает, что происходит считывание данных из сети
        protected bool _receiving;


        //Событие, которое возникает при получении пакета
        public event PackageReceivedHandler OnPackageReceived;

        //Вызывает событие, указывающее на получение пакета
        protected void FirePackageReceivedEvent(Command command, byte[] data)
        {
            if (OnPackageReceived != null)
                OnPackageReceived(this, new PackageReceivedEventArgs() { Command = command, Data = data});
        }


        //Событие, которое возникает при закрытии соединения
        public event ConnectionClosedHandler OnConnectionClosed;

        //Вызывает событие, указывающее на закрытие соединения
        protected void FireConnectionClosedEvent()
        {
            if (OnConnectionClosed != null)
                OnConnectionClosed(this);
        }


        //Создаёт экземпляр класса NetworkingProvider
        //новый экземпляр NetworkingProvider
        public NetworkingProvider(Socket socket, int bufferSize = DEFAULT_BUFFER_SIZE)
        {
            _socket = socket;
            _bufferSize = bufferSize;
            
            // The same buffer is reused for every read, so ReceiveHandler copies its bytes out
            // before the next BeginReceive overwrites them.
            _buffer = new byte[_bufferSize];
            // An empty leftover lets the first read take the same concatenation path as later
            // ones.
            _bufferSaver = new byte[0];
            
            _receiving = false;
        }

        //Закрывает соединение и освобождает сетевые ресурсы, указывает, 
        //что соединение закрыто
        public void CloseConnection()
        {
            // Subscribers hear of the close only after the socket is closed, so a handler that
            // sends on this connection gets an exception.
            _socket.Close();
            FireConnectionClosedEvent();
        }

        //Посылает команду на сервер, обрамляя данные пакетом
        //command - команда, которую необходимо послать
        //data - данные для для формирования пакета
        public void Send(Command command, byte[] data)
        {
            // Socket.Send blocks the caller until the data is handed to the socket, and any
            // failure is thrown to the caller, not to ReceiveHandler.
            _socket.Send(PackageWorker.GetPackage(command, data));
        }

        //Переводит в состояние постоянного считывания информации из сети
        public void BeginReceive()
        {
            // Reads up to _bufferSize bytes into _buffer. ReceiveHandler runs on a pool thread
            // when data, end of stream or an error arrives.
            _receiverAsyncResult = _socket.BeginReceive(_buffer, 0, _bufferSize, SocketFlags.None, 
                ReceiveHandler, null);
            _receiving = true;
        }

        #endregion COMMON WITH CLIENT

        //Обрабатывает принятые данные и продолжает приём
        protected void ReceiveHandler(IAsyncResult result)
        {
            try
            {
                // EndReceive returns how many bytes landed in _buffer, and zero means the peer
                // shut down its side.
                int receivedBytes = _socket.EndReceive(result);
                if (receivedBytes != 0)
                {
                    byte[] bufferPlusSaver;

                    //Если после разделения пакета остаётся информация, то переписываю её
                    if (_bufferSaver != null)
                    {
                        // The leftover goes first and the new bytes after it. Example: 3 saved
                        // bytes and 5 received give an 8-byte array with the new data at offsets 3
                        // to 7.
                        bufferPlusSaver = new byte[receivedBytes + _bufferSaver.Length];
                        Array.Copy(_bufferSaver, bufferPlusSaver, _bufferSaver.Length);
                        
                        //Очищаем буфер
                        _bufferSaver = null;                       
                    }
                    else
                        bufferPlusSaver = new byte[receivedBytes];

                    // The offset Length minus receivedBytes places new data right after the
                    // leftover, or at 0 when there is none.
                    Array.Copy(_buffer, 0, bufferPlusSaver, bufferPlusSaver.Length - receivedBytes, receivedBytes);

                    Command command = 0;
                    byte[] data = null;
                    int i = 0;
                    // Each pass parses one package starting at i and moves i forward by the bytes
                    // it consumed. The loop ends when everything is consumed or a package is
                    // incomplete.
                    while (i != bufferPlusSaver.Length)
                    {                        
                        try
                        {
                            //Получаю количество успешно обработанных байт
                            i += PackageWorker.ParsePackage(bufferPlusSaver, i, ref command, ref data);
                            // Handlers run on this thread before the next package is parsed. An
                            // exception from them other than ProtocolViolationException leaves the
                            // loop and closes the connection.
                            FirePackageReceivedEvent(command, data);
                        }
                        catch (ProtocolViolationException)
                        {
                            //Сохраняем остаток пакета
                            _bufferSaver = new byte[bufferPlusSaver.Length - i];
                            Array.Copy(bufferPlusSaver, i, _bufferSaver, 0, bufferPlusSaver.Length - i);                            

                            // i still points at the start of the unfinished package. Example: of
                            // 10 bytes, a 6-byte package is consumed and the other 4 are saved as
                            // the front of the next read.
                            break;
                        }
                    }
                    // The next receive is posted only after all packages are handled, so packages
                    // of one connection are never processed at the same time.
                    BeginReceive();
                }              
                else
                {
                    // A zero-byte read is the peer's orderly close.
                    CloseConnection();
                }
            }
            catch (SocketException)
            {
                // Any failure, socket-related or not, ends the connection.
                CloseConnection();
            }
            catch (Exception)
            {
                CloseConnection();
            }
        }
    }
}
