/*
 * Declares the callback type a Game uses to report its start, passing itself as the sender.
 */
namespace ServerLogic
{
    internal delegate void GameStartEventHandler(object sender);
}
