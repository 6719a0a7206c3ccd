/*
 * Represents one authorized player and wraps its connection. The constructor subscribes to the
 * provider's events and raises them again with the User as sender, so the server's handlers
 * receive the User instead of the raw connection. Each User takes the next value of a shared
 * static counter as its id, starting at 1. It begins with 100 money, not ready and not playing.
 */
using System;
using Protocol;
using Server.Network;

namespace ServerLogic
{
    //Представляет пользователя сервера игры
    internal class User
    {
        private static int __nextId;        

        private INetworkingProvider _network;

        public String UserName { get; set; }
        public Game UserGame { get; set; }
        public int UserID { get; set; }
        public int UserMoney { get; set; }
        public bool IsPlaying { get; set; }
        public bool IsReady { get; set; }

        public User(String name, INetworkingProvider network)
        {
            this.UserName = name;
            // Pre-increment, so the first User gets 1, and the counter is never reset.
            this.UserID = ++__nextId;
            UserMoney = 100;
            IsReady = false;
            IsPlaying = false;

            _network = network;
            _network.OnPackageReceived += _network_OnPackageReceived;
            _network.OnConnectionClosed += _network_OnConnectionClosed;
        }

        public event PackageReceivedHandler OnPackageReceived;
        private void FirePackageReceived(Command command, byte[] data)
        {
            if (OnPackageReceived != null)
                OnPackageReceived(this, new PackageReceivedEventArgs() { Command = command, Data = data});
        }

        public event ConnectionClosedHandler OnUserDisconnect;
        private void FireUserDisconnect()
        {
            if (OnUserDisconnect != null)
                OnUserDisconnect(this);
        }

        private void _network_OnConnectionClosed(object sender)
        {
            FireUserDisconnect();
        }

        private void _network_OnPackageReceived(object sender, PackageReceivedEventArgs e)
        {
            FirePackageReceived(e.Command, e.Data);
        }

        /// <summary>
        /// Sends straight through the provider, which frames the package.
        /// </summary>
        public void Send(Command command, byte[] data)
        {
            _network.Send(command, data);
        }

        public void Disconnect()
        {
            _network.CloseConnection();
            FireUserDisconnect();
        }
    }
}
