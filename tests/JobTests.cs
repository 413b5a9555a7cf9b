/*
 * End-to-end tests. Each one talks over TCP to a server started through TestServer and checks the
 * packages both players receive. Both reads one package on each of two clients and returns player
 * 1's copy, so a test fails if either client misses a broadcast or gets something else first.
 * Refused actions get no reply, so a test shows a refusal by the next package being a later one,
 * such as a StepPlayerNotify.
 */
using System.IO;
using System.Linq;
using Logic;
using Protocol;
using Xunit;

namespace Server.Tests
{
    // One test a job of JOBS.md, over TCP to the server as Main starts it.
    public class JobTests
    {
        private static Location At(int x, int y)
        {
            return new Location() { X = x, Y = y };
        }

        /// <summary>
        /// Player 2's copy is read first and dropped. Each socket keeps its own order, so the order
        /// of reading does not matter.
        /// </summary>
        private static T Both<T>(Client one, Client two, Command command)
        {
            two.Receive(command);
            return one.Receive<T>(command);
        }

        private static void EndTurn(Client current, Client one, Client two, int next)
        {
            current.Send(Command.StepPlayerNotify);
            Assert.Equal(next, Both<Identifier>(one, two, Command.StepPlayerNotify).Id);
        }

        private static void Round(Client one, Client two)
        {
            EndTurn(one, one, two, 2);
            EndTurn(two, one, two, 1);
        }

        // Player 1 takes tile (1,2) with one unit: 25 left.
        private static void Capture(Client one, Client two)
        {
            one.Send(Command.CreateUnit, new CreateUnits() { Source = At(1, 1), Amount = 1 });
            Both<CreateUnits>(one, two, Command.CreateUnit);
            one.Send(Command.MoveUnits, new UnitsTransfer() { StartLocation = At(1, 1), EndLocation = At(1, 2), Amount = 1 });
            // The reply names player 1 as the owner of (1, 2) after the move.
            Assert.Equal(1, Both<ResultTransfer>(one, two, Command.MoveUnits).userID);
        }

        [Fact]
        public void StartListensOnThePort()
        {
            // Passes once a TCP connection to the returned port succeeds.
            Client.Connect(TestServer.Start()).Close();
        }

        [Fact]
        public void LoginNameIsTheGamersLogin()
        {
            // A non-ASCII name checks that Lobby's UTF-8 decoding and the protobuf string keep it
            // intact.
            var client = TestServer.LogIn(TestServer.Start(), "Zoë");
            Assert.Equal("Zoë", TestServer.Choose(client, 0).Gamers[0].Login);
        }

        [Fact]
        public void CreateGameSendsTheMapAndPlayerOne()
        {
            // The only gamer in a new game is player 1 with 30 money. The map, 6 long and for two
            // players, already holds both barracks, (4, 4) owned by player 2, and empty level-2
            // tiles such as (0, 0).
            var answer = TestServer.Choose(TestServer.LogIn(TestServer.Start(), "one"), 0);
            var gamer = Assert.Single(answer.Gamers);
            Assert.Equal(1, gamer.Id);
            Assert.Equal(30, gamer.Money);
            var map = Client.Serializer.Deserialize<Map>(answer.Map);
            Assert.Equal(6, map.LengthOfTheMap);
            Assert.Equal(2, map.MaxPlayers);
            Assert.NotNull(map.GetTile(1, 1).Barrak);
            Assert.False(map.GetTile(4, 4).isEmpty);
            Assert.Equal(2, map.GetTile(4, 4).UserID);
            Assert.Null(map.GetTile(0, 0).Barrak);
            Assert.True(map.GetTile(0, 0).isEmpty);
            Assert.Equal(2, map.GetTile(0, 0).LevelOfTheTile);
        }

        [Fact]
        public void JoinTellsEveryoneAndFiveStartAndCloseTheGame()
        {
            int port = TestServer.Start();
            var one = TestServer.LogIn(port, "one");
            TestServer.Choose(one, 0);
            var two = TestServer.LogIn(port, "two");
            // Game 1 is the first game the lobby numbered. The joiner sees IDs 1 and 2, and the
            // creator gets an AddGamerConfirm naming the joiner.
            var answer = TestServer.Choose(two, 1);
            Assert.Equal(new[] { 1, 2 }, answer.Gamers.Select(g => g.Id));
            Assert.Equal(30, answer.Gamers[1].Money);
            Assert.NotNull(Client.Serializer.Deserialize<Map>(answer.Map).GetTile(4, 4).Barrak);
            Assert.Equal("two", one.Receive<GamerInfo>(Command.AddGamerConfirm).Login);
            // Players 3 to 5 each see one more gamer, and the fifth join starts the game, which
            // takes it off the open list. The sixth user's request for game 1 therefore goes
            // unanswered, and its next choice, 0, makes a new game with only itself.
            for (int i = 3; i <= 5; i++)
            {
                Assert.Equal(i, TestServer.Choose(TestServer.LogIn(port, "player" + i), 1).Gamers.Count);
                one.Receive(Command.AddGamerConfirm);
            }
            one.Receive(Command.GameStart);
            var sixth = TestServer.LogIn(port, "six");
            sixth.Send(Command.ChooseGame, new Identifier() { Id = 1 });
            Assert.Equal("six", Assert.Single(TestServer.Choose(sixth, 0).Gamers).Login);
            // Ready after the start neither starts the game again nor gives the turn back to player 1.
            one.Send(Command.UserIsReady);
            // The turn still moves from 1 to 2 to 3, as the lobby put player 1 first at the start.
            one.Send(Command.StepPlayerNotify);
            Assert.Equal(2, one.Receive<Identifier>(Command.StepPlayerNotify).Id);
            two.Send(Command.UserIsReady);
            two.Send(Command.StepPlayerNotify);
            Assert.Equal(3, one.Receive<Identifier>(Command.StepPlayerNotify).Id);
        }

        [Fact]
        public void GameStartsWhenAllAreReadyAndPlayerOneHasTheTurn()
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            // A create from player 1 reaches both players, so the game has started with player 1
            // on turn.
            one.Send(Command.CreateUnit, new CreateUnits() { Source = At(1, 1), Amount = 1 });
            Assert.Equal(1, Both<CreateUnits>(one, two, Command.CreateUnit).Amount);
        }

        [Fact]
        public void ActionOffTurnGetsNoAnswer()
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            // Had player 2's create been answered, Both in EndTurn would read CreateUnit and fail.
            two.Send(Command.CreateUnit, new CreateUnits() { Source = At(4, 4), Amount = 1 });
            EndTurn(one, one, two, 2);
        }

        [Fact]
        public void CreateUnitCostsFiveAUnit()
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            // Six units cost 6 × 5 = 30, all the money. The seventh is refused, as the next
            // package is the turn change.
            one.Send(Command.CreateUnit, new CreateUnits() { Source = At(1, 1), Amount = 6 });
            Assert.Equal(6, Both<CreateUnits>(one, two, Command.CreateUnit).Amount);
            one.Send(Command.CreateUnit, new CreateUnits() { Source = At(1, 1), Amount = 1 });
            EndTurn(one, one, two, 2);
        }

        [Fact]
        public void MoveUnitsSendsTheResult()
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            one.Send(Command.CreateUnit, new CreateUnits() { Source = At(1, 1), Amount = 3 });
            Both<CreateUnits>(one, two, Command.CreateUnit);
            // Two of the three units move onto the empty (2, 1), and one stays behind.
            one.Send(Command.MoveUnits, new UnitsTransfer() { StartLocation = At(1, 1), EndLocation = At(2, 1), Amount = 2 });
            var result = Both<ResultTransfer>(one, two, Command.MoveUnits);
            Assert.Equal(1, result.userID);
            Assert.Equal(1, result.AmountFrom);
            Assert.Equal(0, result.AmountTo);
            Assert.Equal(2, result.AmountMoveTo);
            Assert.False(result.IsTeleport);
        }

        [Theory]
        [InlineData((int)Command.BuildCanon)]
        [InlineData((int)Command.BuildDrill)]
        [InlineData((int)Command.BuildBarrak)]
        public void BuildingOnAnOwnEmptyTileIsSentToAll(int command)
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            Capture(one, two);
            // After Capture, (1, 2) is player 1's and empty, and the reply echoes the location to
            // both players.
            one.Send((Command)command, At(1, 2));
            Assert.Equal(2, Both<Location>(one, two, (Command)command).Y);
        }

        [Fact]
        public void ElectricityOffIsSentToAll()
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            Capture(one, two);
            // The drill is built first, because turning it off needs a drill on the tile.
            one.Send(Command.BuildDrill, At(1, 2));
            Both<Location>(one, two, Command.BuildDrill);
            one.Send(Command.ElectricityOff, At(1, 2));
            Assert.Equal(1, Both<Location>(one, two, Command.ElectricityOff).X);
        }

        [Fact]
        public void BuyCoreAndCannonAttackAreSentToAll()
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            Capture(one, two);
            one.Send(Command.BuildCanon, At(1, 2));
            Both<Location>(one, two, Command.BuildCanon);
            // The round gives player 1 a new turn and another 15 before the core is bought.
            Round(one, two);
            one.Send(Command.BuyCore, At(1, 2));
            Assert.Equal(2, Both<Location>(one, two, Command.BuyCore).Y);
            one.Send(Command.CannonAttack, new CannonShot() { CannonLocation = At(1, 2), TargetLocation = At(3, 4) });
            Assert.Equal(4, Both<CannonShot>(one, two, Command.CannonAttack).TargetLocation.Y);
        }

        [Theory]
        [InlineData((int)Command.TileLevelUp)]
        [InlineData((int)Command.TileLevelDown)]
        public void TileLevelChangeIsSentToAll(int command)
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            // Player 1 changes the level of its own barracks tile, (1, 1).
            one.Send((Command)command, At(1, 1));
            Assert.Equal(1, Both<Location>(one, two, (Command)command).X);
        }

        [Fact]
        public void EndOfTurnPaysIncomeMinesAndSettlesMovedUnits()
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            Capture(one, two);
            one.Send(Command.BuildDrill, At(1, 2));
            Both<Location>(one, two, Command.BuildDrill);
            Round(one, two);
            // 15 left, 15 income, 14 from the drill's tile and its six neighbours.
            one.Send(Command.CreateUnit, new CreateUnits() { Source = At(1, 1), Amount = 8 });
            Both<CreateUnits>(one, two, Command.CreateUnit);
            // The 44 covers eight units at 40. The unit moved onto (1, 2) last turn may move
            // again, which leaves AmountFrom 0.
            one.Send(Command.MoveUnits, new UnitsTransfer() { StartLocation = At(1, 2), EndLocation = At(1, 1), Amount = 1 });
            var result = Both<ResultTransfer>(one, two, Command.MoveUnits);
            Assert.Equal(0, result.AmountFrom);
            Assert.Equal(1, result.AmountMoveTo);
        }

        [Fact]
        public void BuyTeleportThenMoveFarSpendsIt()
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            // Four rounds take player 1 from 30 to 30 + 4 × 15 = 90, enough for the 80 teleport
            // and one unit.
            for (int i = 0; i < 4; i++)
            {
                Round(one, two);
            }
            one.Send(Command.BuyTeleport);
            // The reply's Id is the buyer, player 1.
            Assert.Equal(1, Both<Identifier>(one, two, Command.BuyTeleport).Id);
            one.Send(Command.CreateUnit, new CreateUnits() { Source = At(1, 1), Amount = 1 });
            Both<CreateUnits>(one, two, Command.CreateUnit);
            // (3, 4) lies beyond the neighbours of (1, 1), so the move uses the plane and reports
            // IsTeleport.
            one.Send(Command.MoveUnits, new UnitsTransfer() { StartLocation = At(1, 1), EndLocation = At(3, 4), Amount = 1 });
            var result = Both<ResultTransfer>(one, two, Command.MoveUnits);
            Assert.True(result.IsTeleport);
            Assert.Equal(1, result.userID);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LeavingOnOnesTurnTellsTheOthersAndPassesTheTurn(bool byClosing)
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            // Closing ends User.Receive on its own, while sending UserDisconnect asks to leave.
            // Both ways must tell player 2 and pass it the turn.
            if (byClosing)
                one.Close();
            else
                one.Send(Command.UserDisconnect);
            Assert.Equal(1, two.Receive<Identifier>(Command.UserDisconnect).Id);
            Assert.Equal(2, two.Receive<Identifier>(Command.StepPlayerNotify).Id);
        }

        [Fact]
        public void LosingTheLastTileDropsThePlayerAndEndsTheGame()
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            EndTurn(one, one, two, 2);
            // Two level-downs of player 2's tile (4, 4) are expected to drop player 2 and send
            // GameEnd to player 1.
            for (int i = 0; i < 2; i++)
            {
                two.Send(Command.TileLevelDown, At(4, 4));
                Both<Location>(one, two, Command.TileLevelDown);
            }
            Assert.Equal(2, Both<Identifier>(one, two, Command.UserDisconnect).Id);
            one.Receive(Command.GameEnd);
        }

        [Fact]
        public void PackageThatCannotBeHandledClosesTheConnection()
        {
            var (one, two) = TestServer.StartTwoPlayerGame();
            // A single 0xFF byte cannot be read as a CreateUnits message, so the handler throws
            // inside User.Receive. The connection closes, player 2 is told, and player 1's next
            // read fails with an IOException, EndOfStreamException included.
            one.Send(Command.CreateUnit, new byte[] { 0xFF });
            Assert.Equal(1, two.Receive<Identifier>(Command.UserDisconnect).Id);
            Assert.ThrowsAny<IOException>(() => one.Receive(Command.CreateUnit));
        }
    }
}
