/*
 * Carries one parsed package, its command and payload, from a provider or User to the subscribers.
 */
using System;

namespace Server.Network
{
    //Представляет аргументы для события получения пакета
    internal class PackageReceivedEventArgs : EventArgs
    {
        public Protocol.Command Command { get; set; }
        public byte[] Data { get; set; }
    }
}
