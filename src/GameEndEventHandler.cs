/*
 * Signature of the callback Lobby attaches to a game's end event.
 */
namespace ServerLogic
{
    delegate void GameEndEventHandler(Game game);
}
