/*
 * Declares the callback type a Game uses to report its end, passing itself as the sender.
 */
namespace ServerLogic
{
    internal delegate void GameEndEventHandler(object sender);
}
