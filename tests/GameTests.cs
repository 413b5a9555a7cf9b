/*
 * Tests that call Game's methods directly on a two-player game and check tiles, money and the
 * packages clients receive. Tiles and units are set up by hand through At and AddUnits, while
 * turns and leaves go through the clients so their packages take the server's path. The tests rely
 * on a 6 by 6 map, with player 1's barracks at (1, 1), player 2's at (4, 4), and 30 money for each
 * player.
 */
using System.IO;
using System.Threading;
using Logic;
using Protocol;
using Server.Network;
using ServerLogic;
using Xunit;

namespace Server.Tests
{
    // The rules of Game, on a game made with CreateGame and AddNewPlayer, whose users talk to
    // clients over loopback connections.
    public class GameTests
    {
        private readonly Game game;
        private readonly User one;
        private readonly User two;
        private readonly Client clientOne;
        private readonly Client clientTwo;

        public GameTests()
        {
            clientOne = Client.Pair(1, out one);
            clientTwo = Client.Pair(2, out two);
            // Passes the payload the lobby would hand over for a new game: a serialized Identifier
            // with Id 0.
            game = Game.CreateGame(one, Client.Serializer.Serialize(new Identifier()));
            game.AddNewPlayer(two);
            // As the lobby does when the game starts.
            game.CurrentPlayer = 1;
            // The test expects the creator to get ChooseGameConfirm and then AddGamerConfirm for
            // player 2. Reading both here keeps each test's Receive calls on its own packages.
            clientOne.Receive(Command.ChooseGameConfirm);
            clientOne.Receive(Command.AddGamerConfirm);
        }

        private Tile At(int x, int y)
        {
            return game.MapOfTheGame.GetTile(x, y);
        }

        private void AddUnits(Tile tile, int userID, int count)
        {
            tile.UserID = userID;
            for (int i = 0; i < count; i++)
            {
                tile.ListOfUnits.Add(new Unit());
            }
        }

        private static void EndTurn(Client current, int next, params Client[] all)
        {
            // Each listed client must get a StepPlayerNotify naming next as its very next package.
            current.Send(Command.StepPlayerNotify);
            foreach (var client in all)
            {
                Assert.Equal(next, client.Receive<Identifier>(Command.StepPlayerNotify).Id);
            }
        }

        private Client AddThirdPlayer(out User three)
        {
            var clientThree = Client.Pair(3, out three);
            game.AddNewPlayer(three);
            clientOne.Receive(Command.AddGamerConfirm);
            clientTwo.Receive(Command.AddGamerConfirm);
            At(2, 2).UserID = 3;
            return clientThree;
        }

        private bool Move(int x1, int y1, int x2, int y2, int count, int userID)
        {
            bool teleport = false;
            // Drops the teleport flag for tests that need only the result.
            return game.MoveUnits(x1, y1, x2, y2, count, userID, ref teleport);
        }

        [Fact]
        public void AllPresentAndReadyBeforeTheWaitEndsStartWhenItEnds()
        {
            // MaxPlayers 3 leaves the game one player short of full.
            game.MapOfTheGame.MaxPlayers = 3;
            clientOne.Send(Command.UserIsReady);
            clientTwo.Send(Command.UserIsReady);
            // IsReady is set on the users' receive threads, so the test waits up to five seconds
            // for both.
            SpinWait.SpinUntil(() => one.IsReady && two.IsReady, 5000);
            // A one-millisecond interval ends the wait almost at once, and the test expects
            // GameStart to follow.
            game.timer.Interval = 1;
            clientOne.Receive(Command.GameStart);
            clientTwo.Receive(Command.GameStart);
        }

        [Fact]
        public void CreatingUnitsNeedsOwnBarracksMoneyAndRoom()
        {
            // (1, 2) is owned but has no barracks, and (4, 4) belongs to player 2, so both fail.
            // Seven units would cost 35 of 30; six cost 30 and leave 0. With 100, nine more cost
            // 45, which leaves 55 and fills the tile to 15, so one more is refused.
            At(1, 2).UserID = 1;
            Assert.False(game.CreateUnits(1, 2, 1, 1));
            Assert.False(game.CreateUnits(4, 4, 1, 1));
            Assert.False(game.CreateUnits(1, 1, 7, 1));
            Assert.True(game.CreateUnits(1, 1, 6, 1));
            Assert.Equal(0, one.UserMoney);
            one.UserMoney = 100;
            Assert.True(game.CreateUnits(1, 1, 9, 1));
            Assert.False(game.CreateUnits(1, 1, 1, 1));
            Assert.Equal(15, At(1, 1).ListOfUnits.Count);
            Assert.Equal(55, one.UserMoney);
        }

        [Fact]
        public void MovingOntoAnOwnTileHoldsAtMostFifteen()
        {
            // Ten of eleven units move onto five, making fifteen, and all ten are held in
            // ListOfMovedUnits; one more would make sixteen. Moving six back is refused, since (1,
            // 2) has five units in ListOfUnits, and one unit stays on (1, 1).
            AddUnits(At(1, 1), 1, 11);
            AddUnits(At(1, 2), 1, 5);
            Assert.True(Move(1, 1, 1, 2, 10, 1));
            Assert.Equal(10, At(1, 2).ListOfMovedUnits.Count);
            Assert.False(Move(1, 1, 1, 2, 1, 1));
            Assert.False(Move(1, 2, 1, 1, 6, 1));
            Assert.Single(At(1, 1).ListOfUnits);
        }

        [Fact]
        public void AttackWinsDrawsOrLoses()
        {
            // Eight units attack. Three against two win: player 1 takes (2, 1) with one survivor
            // among its moved units. Three against three leave (1, 2) empty but still player 2's.
            // Two against five lose, which leaves player 2 with three. All eight are spent, so (1,
            // 1) ends empty.
            AddUnits(At(1, 1), 1, 8);
            AddUnits(At(2, 1), 2, 2);
            AddUnits(At(1, 2), 2, 3);
            AddUnits(At(2, 2), 2, 5);
            Assert.True(Move(1, 1, 2, 1, 3, 1));
            Assert.Equal(1, At(2, 1).UserID);
            Assert.Empty(At(2, 1).ListOfUnits);
            Assert.Single(At(2, 1).ListOfMovedUnits);
            Assert.True(Move(1, 1, 1, 2, 3, 1));
            Assert.Equal(2, At(1, 2).UserID);
            Assert.Empty(At(1, 2).ListOfUnits);
            Assert.True(Move(1, 1, 2, 2, 2, 1));
            Assert.Equal(2, At(2, 2).UserID);
            Assert.Equal(3, At(2, 2).ListOfUnits.Count);
            Assert.Empty(At(1, 1).ListOfUnits);
        }

        [Fact]
        public void MoveBeyondTheNeighboursNeedsAPlane()
        {
            // A move to (3, 3) is refused without a plane, while (3, 1) is allowed. A teleport
            // costs 80: refused at 30, then bought at 80, which leaves 0. It carries one move to
            // (3, 3) and sets teleport. After that Plane reads 0, and a move to (5, 5) is refused.
            AddUnits(At(2, 2), 1, 3);
            Assert.False(Move(2, 2, 3, 3, 1, 1));
            Assert.True(Move(2, 2, 3, 1, 1, 1));
            Assert.False(game.BuyTeleport(1));
            one.UserMoney = 80;
            Assert.True(game.BuyTeleport(1));
            Assert.Equal(0, one.UserMoney);
            bool teleport = false;
            Assert.True(game.MoveUnits(2, 2, 3, 3, 1, 1, ref teleport));
            Assert.True(teleport);
            Assert.Equal(1, At(3, 3).UserID);
            Assert.Equal(0, game.GamersInfo[0].Plane);
            Assert.False(Move(2, 2, 5, 5, 1, 1));
        }

        [Fact]
        public void BuildingCostsMoneyAndTakesTheWholeTile()
        {
            // (1, 1) holds the barracks and (4, 4) is player 2's, so the first two cannons fail.
            // Once a cannon stands on (1, 2), a drill there is refused, and a drill on (1, 3) is
            // built. The two builds leave 10 of 30, so the barracks on (1, 4) is refused and that
            // tile stays empty.
            At(1, 2).UserID = 1;
            At(1, 3).UserID = 1;
            At(1, 4).UserID = 1;
            Assert.False(game.BuildCanon(1, 1, 1));
            Assert.False(game.BuildCanon(4, 4, 1));
            Assert.True(game.BuildCanon(1, 2, 1));
            Assert.False(game.BuildDrill(1, 2, 1));
            Assert.True(game.BuildDrill(1, 3, 1));
            Assert.False(game.BuildBarrak(1, 4, 1));
            Assert.Equal(10, one.UserMoney);
            Assert.False(At(1, 3).isEmpty);
            Assert.True(At(1, 4).isEmpty);
        }

        [Fact]
        public void CannonHoldsFiveCoresAndShootsTwoTilesFar()
        {
            // Shooting needs cores. Five can be bought and a sixth is refused; the cannon plus
            // five cores cost 110 of 1000. (4, 2) is out of reach, and player 2 may not fire
            // player 1's cannon. Two shots bring (3, 4) to level 0, and the third is refused while
            // three cores remain.
            one.UserMoney = 1000;
            At(1, 2).UserID = 1;
            game.BuildCanon(1, 2, 1);
            Assert.False(game.ShotCanon(1, 2, 3, 4, 1));
            for (int i = 0; i < 5; i++)
            {
                Assert.True(game.BuyCores(1, 2, 1));
            }
            Assert.False(game.BuyCores(1, 2, 1));
            Assert.Equal(890, one.UserMoney);
            Assert.False(game.ShotCanon(1, 2, 4, 2, 1));
            Assert.False(game.ShotCanon(1, 2, 3, 4, 2));
            Assert.True(game.ShotCanon(1, 2, 3, 4, 1));
            Assert.True(game.ShotCanon(1, 2, 3, 4, 1));
            Assert.False(game.ShotCanon(1, 2, 3, 4, 1));
            Assert.Equal(0, At(3, 4).LevelOfTheTile);
            Assert.Equal(3, At(1, 2).Cannon.CountCores);
        }

        [Fact]
        public void TileLevelsRunFromZeroToFive()
        {
            // Three raises cost 90 of 100, and a fourth is refused. Lowering (1, 2) from level 1
            // also clears its owner, so player 1 cannot lower it again.
            one.UserMoney = 100;
            for (int i = 0; i < 3; i++)
            {
                Assert.True(game.TileLevelUp(1, 1, 1));
            }
            Assert.False(game.TileLevelUp(1, 1, 1));
            Assert.Equal(10, one.UserMoney);
            At(1, 2).UserID = 1;
            At(1, 2).LevelOfTheTile = 1;
            Assert.True(game.TileLevelDown(1, 2, 1));
            Assert.Equal(0, At(1, 2).UserID);
            Assert.False(game.TileLevelDown(1, 2, 1));
        }

        [Fact]
        public void DrillsOnTheEdgeMineTheirNeighboursOnTheMap()
        {
            // The drill at (2, 0) has three neighbours on the map, and the one at (5, 5) has two.
            // After one round the seven mined tiles are at level 1 and every other tile stays at
            // 2. Player 1 holds 30 to start, plus 15 income, plus 14, which is 2 for each mined
            // tile.
            At(2, 0).UserID = 1;
            At(2, 0).Drill = new Drill();
            At(5, 5).UserID = 1;
            At(5, 5).Drill = new Drill();
            EndTurn(clientOne, 2, clientOne, clientTwo);
            EndTurn(clientTwo, 1, clientOne, clientTwo);
            var mined = new[] { (2, 0), (1, 0), (2, 1), (3, 0), (5, 5), (4, 5), (5, 4) };
            for (int x = 0; x < 6; x++)
            {
                for (int y = 0; y < 6; y++)
                {
                    Assert.Equal(System.Array.IndexOf(mined, (x, y)) >= 0 ? 1 : 2, At(x, y).LevelOfTheTile);
                }
            }
            Assert.Equal(30 + 15 + 14, one.UserMoney);
        }

        [Fact]
        public void TurningADrillOffClearsTheTile()
        {
            At(1, 2).UserID = 1;
            game.BuildDrill(1, 2, 1);
            // (1, 1) has no drill and player 2 does not own (1, 2), so both calls fail. The third
            // call removes the drill and resets the tile to empty, level 0 and no owner.
            Assert.False(game.DestroyDrill(1, 1, 1));
            Assert.False(game.DestroyDrill(1, 2, 2));
            Assert.True(game.DestroyDrill(1, 2, 1));
            Assert.Null(At(1, 2).Drill);
            Assert.True(At(1, 2).isEmpty);
            Assert.Equal(0, At(1, 2).LevelOfTheTile);
            Assert.Equal(0, At(1, 2).UserID);
        }

        [Fact]
        public void TheTurnPassesToTheLeaversFollowerOrFromTheLastToTheFirst()
        {
            // With the turn on player 2, its leave passes the turn to its follower, 3, and clears
            // player 2's barracks at (4, 4). When 3, the last in order, leaves, the turn wraps
            // around to 1.
            var clientThree = AddThirdPlayer(out var three);
            EndTurn(clientOne, 2, clientOne, clientTwo, clientThree);
            clientTwo.Send(Command.UserDisconnect);
            foreach (var client in new[] { clientOne, clientThree })
            {
                Assert.Equal(2, client.Receive<Identifier>(Command.UserDisconnect).Id);
                Assert.Equal(3, client.Receive<Identifier>(Command.StepPlayerNotify).Id);
            }
            Assert.Equal(0, At(4, 4).UserID);
            Assert.Null(At(4, 4).Barrak);
            clientThree.Send(Command.UserDisconnect);
            Assert.Equal(3, clientOne.Receive<Identifier>(Command.UserDisconnect).Id);
            Assert.Equal(1, clientOne.Receive<Identifier>(Command.StepPlayerNotify).Id);
        }

        [Fact]
        public void ALeaverBeforeTheCurrentPlayerKeepsTheTurnOrder()
        {
            var clientThree = AddThirdPlayer(out var three);
            EndTurn(clientOne, 2, clientOne, clientTwo, clientThree);
            // Closing the socket makes player 1 leave through User.Receive while player 2 holds
            // the turn, and the turn must still go on to 3. Player 2 ended a turn and has 30 + 15
            // = 45, while player 3 still has 30.
            clientOne.Close();
            clientTwo.Receive(Command.UserDisconnect);
            clientThree.Receive(Command.UserDisconnect);
            EndTurn(clientTwo, 3, clientTwo, clientThree);
            Assert.Equal(45, two.UserMoney);
            Assert.Equal(30, three.UserMoney);
        }

        [Fact]
        public void APlayerDroppedBeforeTheCurrentOneKeepsTheTurnOrder()
        {
            var clientThree = AddThirdPlayer(out var three);
            game.MapOfTheGame.MaxPlayers = 3;
            EndTurn(clientOne, 2, clientOne, clientTwo, clientThree);
            // Player 2's single unit takes (1, 1) from player 1, and the test expects player 1 to
            // be dropped right after the MoveUnits reply. The turn order and money then match the
            // test above.
            AddUnits(At(1, 2), 2, 1);
            clientTwo.Send(Command.MoveUnits, new UnitsTransfer() { StartLocation = new Location() { X = 1, Y = 2 }, EndLocation = new Location() { X = 1, Y = 1 }, Amount = 1 });
            foreach (var client in new[] { clientTwo, clientThree })
            {
                client.Receive(Command.MoveUnits);
                Assert.Equal(1, client.Receive<Identifier>(Command.UserDisconnect).Id);
            }
            EndTurn(clientTwo, 3, clientTwo, clientThree);
            Assert.Equal(45, two.UserMoney);
            Assert.Equal(30, three.UserMoney);
        }

        [Fact]
        public void AFailedWriteDoesNotStopTheHandling()
        {
            // A closed MemoryStream makes each write to this never-started user throw, and Send
            // logs the error. Player 1 must still get its CreateUnit reply and pass the turn.
            var closed = new MemoryStream();
            var deaf = new User(closed) { UserID = 3 };
            closed.Close();
            game.AddNewPlayer(deaf);
            clientOne.Receive(Command.AddGamerConfirm);
            clientOne.Send(Command.CreateUnit, new CreateUnits() { Source = new Location() { X = 1, Y = 1 }, Amount = 1 });
            clientOne.Receive(Command.CreateUnit);
            EndTurn(clientOne, 2, clientOne);
        }
    }
}
