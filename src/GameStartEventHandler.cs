/*
 * Signature of the callback Lobby attaches to a game's start event.
 */
namespace ServerLogic
{
    delegate void GameStartEventHandler(Game game);
}
