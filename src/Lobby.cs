/*
 * Routes the packages of users who are not yet in a game. Login sets the user's name, and
 * ChooseGame either creates a game or joins an open one. Each new game gets its number from
 * lastGameID and is watched through its start and end events, which take it out of ListOfTheGames
 * so that it takes no more joiners. The handler runs under the lock that User.Receive holds, so
 * creates and joins from different connections never interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Server.Network;
using Protocol;

namespace ServerLogic
{
    class Lobby
    {
        private ISerializer _serializer = ProtoBufSerializer.GetInstance();
        int lastGameID;

        // The games that still take players.
        public List<Game> ListOfTheGames { get; set; } = new List<Game>();

        /// <summary>
        /// Id 0 asks for a new game, and any other value names an open game; an unknown number gets
        /// no reply.
        /// </summary>
        public void UserOnPackageReceived(object sender, PackageReceivedEventArgs e)
        {
            User user = sender as User;
            if (e.Command == Command.Login)
            {
                user.UserName = Encoding.UTF8.GetString(e.Data);
            }
            if (e.Command == Command.ChooseGame && !user.IsPlaying)
            {
                var curID = _serializer.Deserialize<Identifier>(e.Data);
                if (curID.Id == 0)
                {
                    user.UserID = 1;
                    var game = Game.CreateGame(user, e.Data);
                    // The pre-increment numbers games from 1, so 0 stays the request to create a
                    // game.
                    game.GameID = ++lastGameID;
                    Console.WriteLine("User " + user.UserName + " created game " + game.GameID);
                    game.OnGameStart += GameOnGameStart;
                    game.OnGameEnd += GameOnGameEnd;
                    ListOfTheGames.Add(game);
                }
                else
                {
                    var game = ListOfTheGames.Find(g => g.GameID == curID.Id);
                    if (game != null)
                    {
                        // The new ID is one more than the highest in the game: with users 1 and 2,
                        // the joiner gets 3.
                        user.UserID = game.ListOfTheUsers.Max(us => us.UserID) + 1;
                        // The joiner gets the game before AddNewPlayer, which starts it when five
                        // have joined.
                        var answer = new ChooseGameConfirm() { Map = _serializer.Serialize(game.MapOfTheGame) };
                        answer.Gamers.AddRange(game.GamersInfo);
                        answer.Gamers.Add(new GamerInfo() { Id = user.UserID, Login = user.UserName, Money = Game.MONEYUSER });
                        user.Send(Command.ChooseGameConfirm, _serializer.Serialize(answer));
                        game.AddNewPlayer(user);
                    }
                }
            }
        }

        void GameOnGameStart(Game game)
        {
            ListOfTheGames.Remove(game);
            // The turn goes to the first user in the game's list.
            game.CurrentPlayer = game.ListOfTheUsers[0].UserID;
        }

        void GameOnGameEnd(Game game)
        {
            ListOfTheGames.Remove(game);
        }
    }
}
