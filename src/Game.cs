/*
 * Runs one match of a turn-based territory game on a tile map, from the lobby through the turns to
 * the end. CreateGame and AddNewPlayer attach each user's packages to UserOnPackageReceived. A
 * one-second timer and UserIsReady messages decide when play starts. After that, only the user
 * whose ID is CurrentPlayer gets commands through; each command is decoded, applied by a rule
 * method that returns true on success, and successful actions are relayed to every user. Map
 * tiles, ListOfTheUsers, GamersInfo (kept in the same order and indexed by currentUS) and the
 * users' money are shared by all methods, and CheckEndOFGame prunes players who own no tiles and
 * announces the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Server.Network;
using Logic;
using System.Timers;
using System.Threading;


using Protocol;

namespace ServerLogic
{
    class Game
    {

        /// <summary>
        /// Prices and limits, in the same money units as UserMoney. UNITCOST is charged per unit in
        /// CreateUnits, FACTORYCOST for a drill, CANONCOST and BARRAKCOST for those buildings,
        /// CORECOST per cannon core up to COUNTOFCORES, TELEPORTCOST per teleport and TILEUPCOST
        /// per level raise. TURNCOST is paid to a player who ends a turn, and MONEYUSER is the
        /// starting balance given by the constructor's map-loading path and by AddNewPlayer.
        /// </summary>
        public const int UNITCOST = 5;
        public const int FACTORYCOST = 10;
        public const int CANONCOST = 10;
        public const int BARRAKCOST = 20;
        public const int CORECOST = 20;
        public const int TELEPORTCOST = 80;
        public const int TILEDOWNCOST = 2;
        public const int TILEUPCOST = 30;
        public const int COUNTOFCORES = 5;
        public const int TURNCOST = 15;
        public const int MONEYUSER = 30;


        /// <summary>
        /// Tile grid read as GetTile(x, y), with x below LengthOfTheMap and y below WidthOfTheMap.
        /// A tile's UserID is compared directly with user IDs; 0 is what the code writes when a
        /// tile is given up.
        /// </summary>
        public Map MapOfTheGame { get; set; }
        public int GameID { get; set; }

        /// <summary>
        /// Users in join order. Turn order follows this list and currentUS indexes it. The
        /// end-of-turn handler reads GamersInfo with the same index, so entries are added to and
        /// removed from both lists together to keep them aligned.
        /// </summary>
        public List<User> ListOfTheUsers { get; set; }
        public List<GamerInfo> GamersInfo { get; set; }
        /// <summary>
        /// False while in the lobby; only then are UserIsReady messages counted toward the start.
        /// </summary>
        public bool IsStarted { get; set; }
        /// <summary>
        /// User ID whose turn it is. Only packages from this user reach the command switch in
        /// UserOnPackageReceived.
        /// </summary>
        public int CurrentPlayer { get; set; }
        /// <summary>
        /// Ticks every 1000 ms to drive the lobby wait in t_Elapsed; it is enabled when a second
        /// user joins and stopped when play begins or the game ends. System.Timers.Timer raises
        /// Elapsed on a thread-pool thread, not on the thread that delivers packages.
        /// </summary>
        public System.Timers.Timer timer = new System.Timers.Timer(1000.0);
          /// <summary>
          /// Seconds waited in the lobby, raised by t_Elapsed and capped at 20; AddNewPlayer resets
          /// it to 0, so each new arrival restarts the wait.
          /// </summary>
          int time;
        /// <summary>
        /// Index in ListOfTheUsers of the player whose turn it is, kept paired with CurrentPlayer.
        /// Whenever a user earlier in the list is removed it is decremented, so it keeps pointing
        /// at the same player.
        /// </summary>
        int currentUS;

        /// <summary>
        /// Encodes and decodes every payload exchanged with users, and also decodes the map file.
        /// </summary>
        private ISerializer _serializer = ProtoBufSerializer.GetInstance();

        /// <summary>
        /// Raised wherever play begins, just after GameStart has been sent to the users.
        /// </summary>
        public event GameStartEventHandler OnGameStart;

        /// <summary>
        /// Raised only from DeletePlayer when the last user has left; the end announced by
        /// CheckEndOFGame does not raise it.
        /// </summary>
        public event GameEndEventHandler OnGameEnd;

        /// <summary>
        /// Invokes subscribers with this game; does nothing when nobody has subscribed.
        /// </summary>
        private void FireGameEnd()
        {
            if (OnGameEnd != null)
            {
                OnGameEnd(this);
            }
        }

        private void FireGameStart()
        {
            if (OnGameStart != null)
            {
                OnGameStart(this);
            }
        }

        /// <summary>
        /// Sets up a game for its creating user from a serialized Identifier. Only an Id of 0 loads
        /// the map file, gives the creator a GamerInfo and starting money, and replies with
        /// ChooseGameConfirm carrying the map and the creator; any other Id skips all of that. On
        /// both paths the creator is subscribed, linked to this game and becomes the first entry of
        /// ListOfTheUsers.
        /// </summary>
        private Game(User user, byte[] data)
        {


            var curID = _serializer.Deserialize<Identifier>(data);
            GamersInfo = new List<GamerInfo>();
            if (curID.Id == 0)
            {
                // The file is opened read-only with shared reading, so several games can read it
                // at the same time, and it is closed as soon as the map is decoded.
                FileStream file = new FileStream("maps/test.map", FileMode.Open, FileAccess.Read, FileShare.Read);
                MapOfTheGame = _serializer.Deserialize<Map>(file);
                file.Close();

                var answer = new ChooseGameConfirm();

                GamersInfo.Add(new GamerInfo() { Id = user.UserID, Login = user.UserName, Money = MONEYUSER });
                user.UserMoney = MONEYUSER;



                // Every player slot from 1 to MaxPlayers gets a barrack on each tile it owns in
                // the map file, and those tiles are marked occupied so no other building can go
                // there. Slots no user has taken yet are included, so their tiles also start with
                // barracks.
                for (int i = 1; i <= MapOfTheGame.MaxPlayers; i++)
                {
                    for (int x = 0; x < MapOfTheGame.LengthOfTheMap; x++)
                    {
                        for (int y = 0; y < MapOfTheGame.WidthOfTheMap; y++)
                        {
                            if (MapOfTheGame.GetTile(x, y).UserID == i)
                                MapOfTheGame.GetTile(x, y).Barrak = new Barrak();
                            if (MapOfTheGame.GetTile(x, y).UserID == i)
                                MapOfTheGame.GetTile(x, y).isEmpty = false;
                        }
                    }
                }


                // The map is serialized after the barracks are placed, so the creator receives
                // them; at this point the gamer list holds only the creator.
                answer.Map = _serializer.Serialize(MapOfTheGame);
                answer.Gamers.Add(GamersInfo[0]);
                IsStarted = false;
                user.Send(Command.ChooseGameConfirm, _serializer.Serialize(answer));
            }

            // Created after the Id check, so the user list exists on both paths.
            ListOfTheUsers = new List<User>();


            // From here on, all the creator's packages, including UserIsReady, go through
            // UserOnPackageReceived.
            user.OnPackageReceived += UserOnPackageReceived;
            user.UserGame = this;
            ListOfTheUsers.Add(user);
        }


        /// <summary>
        /// Returns null and creates nothing when the user is already playing; otherwise the
        /// constructor does all the setup and sends the reply.
        /// </summary>
        public static Game CreateGame(User user, byte[] data)
        {
            if (user.IsPlaying)
            {
                return null;
            }
            return new Game(user, data);
        }
        /// <summary>
        /// Adds a user to the lobby with the starting balance, tells the users already present
        /// about them, and starts the wait timer or the game depending on how many users there are
        /// now.
        /// </summary>
        public void AddNewPlayer(User newUser)
        {
            time = 0;
            newUser.OnPackageReceived += UserOnPackageReceived;
            newUser.UserGame = this;
            ListOfTheUsers.Add(newUser);
            
            var gamer = new GamerInfo() { Id = newUser.UserID, Money = MONEYUSER, Login = newUser.UserName };
            GamersInfo.Add(gamer);
            newUser.UserMoney = MONEYUSER;
            // Count-1 stops before the newcomer, who was just appended, so only the earlier users
            // get AddGamerConfirm.
            for (int i = 0; i < ListOfTheUsers.Count-1; i++)
            { 
                ListOfTheUsers[i].Send(Command.AddGamerConfirm, _serializer.Serialize(gamer));
            }

            // The one-second wait starts once two users are present; a lone user cannot start a
            // game through the timer.
            if (ListOfTheUsers.Count ==2)
            {
                timer.Elapsed += new ElapsedEventHandler(t_Elapsed);
                timer.Enabled = true;

           
            }

            // A fifth user starts the game at once without waiting for readiness; the timer is
            // stopped because the lobby wait no longer applies.
            if (ListOfTheUsers.Count == 5)
            {
                foreach (var x in ListOfTheUsers)
                {
                    x.Send(Command.GameStart, new byte[0]);
                }
                FireGameStart();
                IsStarted = true;
                timer.Stop();
            }
            

          
        }
        void t_Elapsed(object sender, ElapsedEventArgs e)
        {
            // time tops out at 20. The ready check below treats exactly 20 as the end of the wait;
            // users who were all ready before it ends get the game started here.
            if (time<20)
                time++;
            // TrueForAll on an empty list is true, so the Count check stops an empty game from
            // starting.
            if (time == 20 && ListOfTheUsers.Count > 0 && ListOfTheUsers.TrueForAll(us => us.IsReady))
            {
                foreach (var x in ListOfTheUsers)
                {
                    x.Send(Command.GameStart, new byte[0]);
                }
                FireGameStart();
                IsStarted = true;
                timer.Stop();
                time = 0;
            }
        }
        /// <summary>
        /// Removes a user from the game and from the map: it unsubscribes the user, tells the
        /// others, and frees every tile the user owned. When users remain, the turn is handed on
        /// and CheckEndOFGame runs; when the last user leaves, only OnGameEnd is raised and the map
        /// is left as it was.
        /// </summary>
        public void DeletePlayer(User deletedUser)
        {
            deletedUser.OnPackageReceived -= UserOnPackageReceived;
            deletedUser.UserGame = null;
            int index = ListOfTheUsers.IndexOf(deletedUser);
            // The index is read before removal. Example: with the list [A, B, C] and currentUS 2
            // (C's turn), removing A gives [B, C], and currentUS drops to 1 so it still points at
            // C.
            if (index >= 0 && index < currentUS)
                currentUS--;
            ListOfTheUsers.Remove(deletedUser);
            if (ListOfTheUsers.Count > 0)
            {

                byte[] deletedID = _serializer.Serialize(new Identifier() { Id = deletedUser.UserID });
                // The GamerInfo with the same ID goes too, keeping GamersInfo aligned with
                // ListOfTheUsers by index.
                GamersInfo.Remove(GamersInfo.Find(gam => gam.Id == deletedUser.UserID));
                for (int i = 0; i < ListOfTheUsers.Count; i++)
                {
                    ListOfTheUsers[i].Send(Command.UserDisconnect, deletedID);
                }

                // Each tile of the leaving user goes back to owner 0, with its units, moved units
                // and buildings cleared and the tile marked empty; LevelOfTheTile keeps its value.
                for (int i = 0; i < MapOfTheGame.LengthOfTheMap; i++)
                {
                    for (int j = 0; j < MapOfTheGame.WidthOfTheMap; j++)
                    {
                        if (MapOfTheGame.GetTile(i,j).UserID== deletedUser.UserID)
                        {
                            MapOfTheGame.GetTile(i,j).UserID = 0;
                            MapOfTheGame.GetTile(i,j).ListOfUnits.Clear();
                            MapOfTheGame.GetTile(i,j).ListOfMovedUnits.Clear();
                            MapOfTheGame.GetTile(i,j).isEmpty = true;
                            MapOfTheGame.GetTile(i,j).Barrak = null;
                            MapOfTheGame.GetTile(i,j).Cannon = null;
                            MapOfTheGame.GetTile(i,j).Drill = null;
                        }
                    }
                }
                // If the leaving player held the turn, it passes to the one who followed them.
                // Removing a player from the list shifts the later ones down by one, so that
                // player now sits at currentUS.
                if (CurrentPlayer == deletedUser.UserID)
                {
                
                    // A currentUS past the end means the leaver was last in the order, so the turn
                    // wraps to the first user. Example: on C's turn in [A, B, C], C leaves, the
                    // list becomes [A, B], currentUS 2 is out of range, and A plays.
                    if (currentUS >= ListOfTheUsers.Count)
                    {
                        CurrentPlayer = ListOfTheUsers[0].UserID;
                        currentUS = 0;
                    }
                    else
                    {
                        CurrentPlayer = ListOfTheUsers[currentUS].UserID;
                    }
                    for(int i =0; i< ListOfTheUsers.Count; i++)
                    ListOfTheUsers[i].Send(Command.StepPlayerNotify,_serializer.Serialize(new Identifier() { Id = CurrentPlayer }));
                }
                // Losing a player's tiles may leave only one owner, so the end check runs here.
                CheckEndOFGame();
            } 
            else
            {   
                FireGameEnd();
            }
        }

        /// <summary>
        /// Collects the distinct tile owners over the whole map, drops users who no longer own any
        /// tile, and announces the end when at most two owners remain, counting 0. Returns false
        /// once the game has ended and true otherwise.
        /// </summary>
        bool CheckEndOFGame()
        {
            List<int> res = new List<int>();
            for (int i = 0; i < MapOfTheGame.LengthOfTheMap; i++)
            {
                for (int j = 0; j < MapOfTheGame.WidthOfTheMap; j++)
                {

                    if (!res.Contains(MapOfTheGame.GetTile(i,j).UserID))
                    res.Add(MapOfTheGame.GetTile(i,j).UserID);
                }
            }
            Console.WriteLine("res" + res.Count);
            int countGamers = GamersInfo.Count;
            // res.Count - 1 leaves out owner 0, and MaxPlayers - GamersInfo.Count leaves out slots
            // with no gamer whose tiles still carry their slot number; if the rest is below the
            // gamer count, some gamer owns nothing. Example: MaxPlayers 4, gamers 1, 2 and 3, res
            // {0, 1, 3, 4}: (4 - 1) - (4 - 3) = 2 < 3, so the loop runs and finds 2 missing.
            if (((res.Count -1) - (MapOfTheGame.MaxPlayers - GamersInfo.Count)) < GamersInfo.Count)
            {
                        // IDs 1 through the gamer count at entry are tested, so gamer IDs are
                        // taken to be these map player numbers. Each missing one is announced to
                        // every listed user, the removed player included because the announcement
                        // comes first, and then removed from both lists, with currentUS adjusted
                        // as in DeletePlayer.
                        for (int i = 1; i <= countGamers; i++)
                        {
                                    if (!res.Contains(i))
                                    {
                                        foreach (var us in ListOfTheUsers)
                                        {
                                            us.Send(Command.UserDisconnect, _serializer.Serialize(new Identifier() { Id = i }));
                                        }
                                        GamersInfo.Remove(GamersInfo.Find(gam => gam.Id == i));
                                        int index = ListOfTheUsers.FindIndex(ff => ff.UserID == i);
                                        if (index >= 0 && index < currentUS)
                                            currentUS--;
                                        ListOfTheUsers.Remove(ListOfTheUsers.Find(ff => ff.UserID == i));
                                    }
                        }
            
            }
            // Two or fewer distinct owners means at most one player plus the unowned marker. The
            // game ends, and CurrentPlayer is set to 0, which no user has, so that the remaining
            // users' turn-gated commands stop matching.
            if (res.Count <= 2)
            {
                CurrentPlayer = 0;
                timer.Stop();
                foreach (var x in ListOfTheUsers)
                {
                    x.Send(Command.GameEnd, new byte[0]);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles every package from every user in this game. A UserIsReady before the start is
        /// handled first. Then, separately, any command from the user whose turn it is goes through
        /// the switch, which decodes the payload, applies the matching rule method and, on success,
        /// sends the result to every user, the sender included. Commands from other users are only
        /// logged.
        /// </summary>
        private void UserOnPackageReceived(object sender, PackageReceivedEventArgs e)
        {
            User user = sender as User;
            Console.WriteLine("User " + user.UserName + " send data: " + e.Command.ToString() +" "+ user.UserID);

            if (e.Command == Command.UserIsReady && !IsStarted)
            {
                // Sets the readiness flag on the listed user with the sender's ID.
                ListOfTheUsers.Find(us => us.UserID == user.UserID).IsReady = true;
                var checkReady = ListOfTheUsers.FindAll(us => us.IsReady == true);
                foreach (var id in ListOfTheUsers)
                    Console.WriteLine("User " + id.UserName + " " + id.IsReady);
                // Play starts when every map slot has a ready user, or when the 20-second wait has
                // already run out and everyone present is ready. Example: MaxPlayers 4 and three
                // users. If the third readies before time reaches 20, nothing starts here and
                // t_Elapsed starts the game at 20; if it readies later, the else branch starts it
                // at once.
                if (checkReady.Count == MapOfTheGame.MaxPlayers)
                {
                    foreach (var x in ListOfTheUsers)
                    {
                        x.Send(Command.GameStart, new byte[0]);
                    }
                    FireGameStart();
					timer.Stop();
                    IsStarted = true;
                    time = 0;
                }
                else
                   if (time ==20 && checkReady.Count == ListOfTheUsers.Count)
                    {

                        foreach (var x in ListOfTheUsers)
                        {
                            x.Send(Command.GameStart, new byte[0]);
                        }
                        FireGameStart();
                        IsStarted = true;
                        timer.Stop();
                        time = 0;
                    }
            }
            
             // The turn gate: only the user whose ID is CurrentPlayer reaches the switch, so every
             // action below, UserDisconnect included, is accepted only on the sender's turn.
             if (CurrentPlayer == user.UserID)
             {
                 switch (e.Command)
                 {
                     case Command.CreateUnit:
                     {
                         var data = _serializer.Deserialize<CreateUnits>(e.Data);
                         // On success the received bytes are relayed unchanged to all users; a
                         // refused request sends nothing back, not even to the sender.
                         if (CreateUnits(data.Source.X, data.Source.Y, data.Amount, user.UserID))
                         {
                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.CreateUnit, e.Data);
                             }
                         }
                         break;
                     }
                     case Command.UserDisconnect:
                     {
                         DeletePlayer(user);
                         break;
                     }
                     case Command.MoveUnits:
                     {

                         
                         var data = _serializer.Deserialize<UnitsTransfer>(e.Data);
                         // MoveUnits only sets teleport to true through the ref, so it must start
                         // false for each request.
                         bool teleport = false;
                         if (MoveUnits(data.StartLocation.X, data.StartLocation.Y, data.EndLocation.X, data.EndLocation.Y, data.Amount, user.UserID, ref teleport))
                         {
                             // The counts are read after the move, so the broadcast carries the
                             // result rather than the request: the units left on the start tile,
                             // the ready and moved units on the target, and the target's owner,
                             // which is the mover after a capture.
                             int amountFrom = MapOfTheGame.GetTile(data.StartLocation.X, data.StartLocation.Y).ListOfUnits.Count;
                             int amountTo = MapOfTheGame.GetTile(data.EndLocation.X, data.EndLocation.Y).ListOfUnits.Count;
                             int amountMove = MapOfTheGame.GetTile(data.EndLocation.X, data.EndLocation.Y).ListOfMovedUnits.Count;

                             var NewData = new ResultTransfer()
                             {
                                 StartLocation = data.StartLocation,
                                 EndLocation = data.EndLocation,
                                 userID = MapOfTheGame.GetTile(data.EndLocation.X, data.EndLocation.Y).UserID,
                                 AmountFrom = amountFrom,
                                 AmountTo = amountTo,
                                 AmountMoveTo = amountMove,
                                 IsTeleport =  teleport
                             };

                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.MoveUnits, _serializer.Serialize(NewData));
                             }
                             // A capture can take another player's last tile, so the end check
                             // follows every successful move.
                             CheckEndOFGame();
                         }
                         break;
                     }
                     case Command.BuildCanon:
                     {
                         var data = _serializer.Deserialize<Location>(e.Data);
                         if (BuildCanon(data.X, data.Y, user.UserID))
                         {
                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.BuildCanon, e.Data);
                             }
                         }
                         
                         break;
                     }
                     case Command.BuildDrill:
                     {
                         var data = _serializer.Deserialize<Location>(e.Data);
                         if (BuildDrill(data.X, data.Y, user.UserID))
                         {
                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.BuildDrill, e.Data);
                             }
                         }
                         break;
                     }
                     case Command.BuildBarrak:
                     {
                         var data = _serializer.Deserialize<Location>(e.Data);
                         if (BuildBarrak(data.X, data.Y, user.UserID))
                         {
                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.BuildBarrak, e.Data);
                             }
                         }
                         break;
                     }
                     case Command.ElectricityOff:
                     {
                        
                         var data = _serializer.Deserialize<Location>(e.Data);
                         // Destroying a drill gives up its tile (see DestroyDrill), so the end
                         // check follows; it runs even when the request was refused.
                         if (DestroyDrill(data.X, data.Y, user.UserID))
                         {
                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.ElectricityOff, e.Data);
                             }
                         }
                         CheckEndOFGame();
                         break;
                     }
                     case Command.BuyCore:
                     {
                         var data = _serializer.Deserialize<Location>(e.Data);
                         if (BuyCores(data.X, data.Y, user.UserID))
                         {
                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.BuyCore, e.Data);
                             }
                         }
                    
                         break;
                     }
                     
                     case Command.TileLevelUp:
                     {
                         var data = _serializer.Deserialize<Location>(e.Data);
                        
                         if(TileLevelUp(data.X, data.Y, user.UserID))
                         {
                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.TileLevelUp, e.Data);
                             }
                         }
                         break;
                     }
                     case Command.TileLevelDown:
                     {
                         var data = _serializer.Deserialize<Location>(e.Data);
                         // Lowering a tile to level 0 gives it up, which may remove the player's
                         // last tile, so the end check follows.
                         if (TileLevelDown(data.X, data.Y, user.UserID))
                         {
                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.TileLevelDown, e.Data);
                             }
                         }
                         CheckEndOFGame();
                         break;
                     }
                         //shot
                     case Command.CannonAttack:
                     {
                         var data = _serializer.Deserialize<CannonShot>(e.Data);
                         // ShotCanon lowers the target's level and never changes who owns it; the
                         // end check still runs afterwards.
                         if (ShotCanon(data.CannonLocation.X, data.CannonLocation.Y,data.TargetLocation.X,data.TargetLocation.Y,user.UserID))
                         {
                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.CannonAttack, e.Data);
                             }
                         }
                         CheckEndOFGame();
                         break;
                     }
                     case Command.StepPlayerNotify:
                         {
                             // Ends the sender's turn. First, the units parked in ListOfMovedUnits
                             // on the sender's tiles become ordinary units. MoveUnits takes only
                             // from ListOfUnits, so those units can move again on the next turn.
                             for (int i = 0; i < MapOfTheGame.LengthOfTheMap; i++)
                             {
                                 for (int j = 0; j < MapOfTheGame.WidthOfTheMap; j++)
                                 {
                                     if (MapOfTheGame.GetTile(i, j).UserID == CurrentPlayer && MapOfTheGame.GetTile(i, j).ListOfMovedUnits.Count > 0)
                                     {
                                         // k holds the count from before the loop, because the
                                         // list shrinks inside it; each pass adds one unit and
                                         // removes the last moved one. Example: with 3 moved
                                         // units, indexes 2, 1 and 0 are removed and 3 units are
                                         // added.
                                         for (int k = MapOfTheGame.GetTile(i, j).ListOfMovedUnits.Count,x = 0; x < k; x++)
                                         {
                                             MapOfTheGame.GetTile(i, j).ListOfUnits.Add(new Unit());
                                             MapOfTheGame.GetTile(i, j).ListOfMovedUnits.RemoveAt(k - x - 1);
                                         }
                                     }
                                 }
                             }
                             // The ending player earns TURNCOST on both balances. GamersInfo.Money
                             // changes only here after joining; purchases and drill income adjust
                             // UserMoney alone. Both lists are indexed by currentUS, which relies
                             // on their shared order.
                             GamersInfo[currentUS].Money += TURNCOST; 
                             ListOfTheUsers[currentUS].UserMoney += TURNCOST;
                             // The turn passes to the next user in list order and wraps to the
                             // first after the last. Example: with three users and currentUS 2,
                             // the turn goes to index 0.
                             if (currentUS >= ListOfTheUsers.Count - 1)
                             {
                                 CurrentPlayer = ListOfTheUsers[0].UserID;
                                 currentUS = 0; 
                             }
                             else
                             {
                                 currentUS++;
                                 CurrentPlayer = ListOfTheUsers[currentUS].UserID;
                             }
                         
                             // Drills act at the start of their owner's turn: each tile of the new
                             // current player that has a drill runs one drill cycle.
                             for (int i = 0; i < MapOfTheGame.LengthOfTheMap; i++)
                             {
                                 for (int j = 0; j < MapOfTheGame.WidthOfTheMap; j++)
                                 {
                                     if (MapOfTheGame.GetTile(i, j).UserID == CurrentPlayer && MapOfTheGame.GetTile(i,j).Drill !=null)
                                     {
                                         DropDrillTiles(i, j);
                                     }
                                 }
                             }
                             Console.WriteLine("Step " + CurrentPlayer);
                             foreach (var us in ListOfTheUsers)
                             {
                                 us.Send(Command.StepPlayerNotify, _serializer.Serialize(new Identifier() { Id = CurrentPlayer }));
                             }
                             CheckEndOFGame();
                             break;
                         }
                     case Command.BuyTeleport:
                         {
                             // Only the buyer's ID is broadcast; the teleport count itself is kept
                             // in the buyer's GamerInfo.
                             if (BuyTeleport(user.UserID))
                             {
                                 foreach (var us in ListOfTheUsers)
                                 {
                                     us.Send(Command.BuyTeleport, _serializer.Serialize(new Identifier() {Id = user.UserID}));
                                 }

                             }
                             CheckEndOFGame();
                             break;
                         }
                     // Commands without a case here, including UserIsReady from the current
                     // player, are only logged.
                     default:
                         Console.WriteLine("Received command : " + e.Command);
                         break;
                 }
             }  
        }
        /// <summary>
        /// x runs along LengthOfTheMap and y along WidthOfTheMap, matching the loops that scan the
        /// map. Each rule method that takes coordinates from a request checks them with this before
        /// touching a tile.
        /// </summary>
        private bool IsOnMap(int x, int y)
        {
            return x >= 0 && y >= 0 && x < MapOfTheGame.LengthOfTheMap && y < MapOfTheGame.WidthOfTheMap;
        }

        /// <summary>
        /// Adds count new units to a tile the user owns that has a barrack and fewer than 15 units
        /// on it, charging UNITCOST per unit. The cost is compared as a long so a huge count cannot
        /// wrap the comparison. Example: with 30 money, 6 units cost 30 and succeed, leaving 0; 7
        /// units cost 35 and fail with nothing changed.
        /// </summary>
        public bool CreateUnits(int x,int y,int count,int userID)
        {  
            if (count <= 0 || !IsOnMap(x, y))
                return false;
            
            if (userID == MapOfTheGame.GetTile(x, y).UserID)
            {
                if (MapOfTheGame.GetTile(x, y).Barrak !=null)
                {
                    if (MapOfTheGame.GetTile(x, y).ListOfUnits.Count < 15)
                    {
                        if (ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney >= (long)UNITCOST * count)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                MapOfTheGame.GetTile(x, y).ListOfUnits.Add(new Unit());

                            }
                            ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney -= count * UNITCOST;
                            return true;
                        }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Moves count ready units from one tile to another for userID and reports through teleport
        /// whether the target needed a jump. On the mover's own tile the units arrive as moved
        /// units; on any other tile, unowned ones included, they fight the ready defenders one for
        /// one. Any exception inside is turned into a false result.
        /// </summary>
        public bool MoveUnits(int x1, int y1, int x2, int y2, int count, int userID, ref bool teleport)
        {

            try
            {
            
                if (!IsOnMap(x1, y1) || !IsOnMap(x2, y2))
                    return false;
                // Only ListOfUnits counts here, so units moved earlier this turn cannot move
                // again.
                if (count <= 0 || count > MapOfTheGame.GetTile(x1, y1).ListOfUnits.Count)
                    return false;
                if (x1 == x2 && y1 == y2)
                    return false;
                if (MapOfTheGame.GetTile(x1, y1).UserID != userID)
                    return false;
                // The distance check applies only when entering a tile the mover does not own.
                // Moves between the mover's own tiles skip it and are limited only by the 15-unit
                // capacity below.
                if (MapOfTheGame.GetTile(x2, y2).UserID != userID)
                {
                    if (Math.Abs(x1 - x2) > 1)
                        teleport = true;
                    if (Math.Abs(y1 - y2) > 1)
                        teleport = true;
                    // In the same column, y may differ by 1. In an adjacent column the rule
                    // depends on x1's parity: from an even column only y1 - 1 and y1 count as
                    // adjacent, and from an odd column any y within 1 does. Example: from (2, 5),
                    // both (3, 4) and (3, 5) are neighbours but (3, 6) needs a teleport; from (3,
                    // 5), (4, 6) is a neighbour.
                    if (x1 != x2)
                    {
                        if (x1 % 2 == 0)
                        {
                            if (y1 > y2)
                                if (Math.Abs(y1 - y2) > 1)
                                    teleport = true;
                            if (y1 < y2)
                                if (Math.Abs(y1 - y2) > 0)
                                    teleport = true;
                        }
                        else
                        {
                            if (Math.Abs(y1 - y2) > 1)
                                teleport = true;
                        }
                    }
                }
                else
                {
                    // On an own tile, ready units plus moved units plus the newcomers may not
                    // exceed 15. Example: 10 ready and 3 moved allow at most 2 more.
                    if (MapOfTheGame.GetTile(x2, y2).ListOfUnits.Count + MapOfTheGame.GetTile(x2, y2).ListOfMovedUnits.Count + count > 15)
                        return false;
                }
                // A jump uses up one teleport from the user's GamerInfo, bought with BuyTeleport;
                // without one the move is refused.
                if (teleport)
                {
                    if (GamersInfo.Find(ff => ff.Id == userID).Plane > 0)
                        GamersInfo.Find(ff => ff.Id == userID).Plane -= 1;
                    else
                        return false;
                }

                // Defenders are the target's ready units only, counted before the move.
                int defenders = MapOfTheGame.GetTile(x2, y2).ListOfUnits.Count;
                // Removes entries count - 1 down to 0, which are the first count entries of the
                // source list, starting from the highest index so each index is still valid when
                // it is used.
                for (int i = 0; i < count; i++)
                {
                    MapOfTheGame.GetTile(x1, y1).ListOfUnits.RemoveAt(count - i - 1 );
                }
                if (MapOfTheGame.GetTile(x2, y2).UserID == userID)
                {
                    for (int i = 0; i < count; i++)
                    {
                        MapOfTheGame.GetTile(x2, y2).ListOfMovedUnits.Add(new Unit());
                    }
                }
                else
                {
                    // When attackers outnumber defenders, the defenders are wiped out, the tile
                    // changes owner, and the survivors arrive as moved units. Example: 5 against 3
                    // captures the tile with 2 moved units; 3 moved onto an unowned tile with no
                    // units capture it with all 3. Only the units and the owner change; buildings
                    // and level stay with the tile.
                    if (count > defenders)
                    {
                        MapOfTheGame.GetTile(x2, y2).ListOfUnits.Clear();
                        MapOfTheGame.GetTile(x2, y2).UserID = userID;
                        for (int i = 0; i < count - defenders; i++)
                        {
                            MapOfTheGame.GetTile(x2, y2).ListOfMovedUnits.Add(new Unit());
                        }
                    }
                    // A tie destroys both sides, and the tile keeps its owner with no ready units.
                    if (count == defenders)
                    {
                        MapOfTheGame.GetTile(x2, y2).ListOfUnits.Clear();
                    }
                    // With fewer attackers, that many defenders are removed from the end of the
                    // list. Example: 2 against 5 leaves 3 defenders.
                    if (defenders > count)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            MapOfTheGame.GetTile(x2, y2).ListOfUnits.RemoveAt(defenders - i - 1);
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Charges TELEPORTCOST from UserMoney and adds one teleport to the user's GamerInfo; the
        /// number of teleports a user holds has no upper limit.
        /// </summary>
        public bool BuyTeleport(int userID)
        {
            if (ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney >= TELEPORTCOST)
            {
                GamersInfo.Find(ff => ff.Id == userID).Plane += 1;
                ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney -= TELEPORTCOST;
                return true;
                
            }
            return false;
        }

        /// <summary>
        /// Places a cannon on a tile the user owns that has no building. The isEmpty flag is what
        /// limits a tile to one building among cannon, barrack and drill; cores for the cannon are
        /// bought with BuyCores.
        /// </summary>
        public bool BuildCanon(int x, int y, int userID)
        {
            if (!IsOnMap(x, y))
                return false;
            if (MapOfTheGame.GetTile(x, y).UserID == userID)
            {
                if (MapOfTheGame.GetTile(x, y).isEmpty)
                {
                    if (ListOfTheUsers.Find(f => f.UserID == userID).UserMoney >= CANONCOST)
                    {
                        MapOfTheGame.GetTile(x, y).Cannon = new Cannon();
                        MapOfTheGame.GetTile(x, y).isEmpty = false;
                        ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney -= CANONCOST;
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Same checks as BuildCanon, with BARRAKCOST; CreateUnits requires a barrack on the tile.
        /// </summary>
        public bool BuildBarrak(int x, int y, int userID)
        {
            if (!IsOnMap(x, y))
                return false;


            if (MapOfTheGame.GetTile(x, y).UserID == userID)
            {

                if (MapOfTheGame.GetTile(x, y).isEmpty)
                {

                    if (ListOfTheUsers.Find(f => f.UserID == userID).UserMoney >= BARRAKCOST)
                    {
                        MapOfTheGame.GetTile(x, y).Barrak = new Barrak();
                        MapOfTheGame.GetTile(x, y).isEmpty = false;
                        ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney -= BARRAKCOST;
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Same checks as BuildCanon, with FACTORYCOST. From the start of the owner's next turn,
        /// DropDrillTiles runs one drill cycle on this tile every turn.
        /// </summary>
        public bool BuildDrill(int i, int j, int userID)
        {
            if (!IsOnMap(i, j))
                return false;
            if (MapOfTheGame.GetTile(i, j).UserID == userID)
            {
                if (MapOfTheGame.GetTile(i, j).isEmpty)
                {
                    if (ListOfTheUsers.Find(f => f.UserID == userID).UserMoney >= FACTORYCOST)
                    {
                        MapOfTheGame.GetTile(i, j).Drill = new Drill();
                        MapOfTheGame.GetTile(i, j).isEmpty = false;
                        ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney -= FACTORYCOST;
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Runs one drill cycle at (i, j). Either the drill tile loses a level and its owner earns
        /// 2, or, at level 0, the drill is removed and the tile becomes unowned. While the drill
        /// remains, each neighbour on the map with a level above 0 also loses a level and pays 2 to
        /// the drill's owner, whoever owns that neighbour, and a neighbour that reaches 0 becomes
        /// unowned.
        /// </summary>
        public void DropDrillTiles(int i, int j)
        {
            // The owner is looked up before the tile can lose its owner, so the income goes to the
            // player who had the drill.
            int ID =  MapOfTheGame.GetTile(i, j).UserID ;
            var owner = ListOfTheUsers.Find(ff => ff.UserID == ID);

            if (MapOfTheGame.GetTile(i, j).LevelOfTheTile > 0)
            {
                MapOfTheGame.GetTile(i, j).LevelOfTheTile -= 1;
                owner.UserMoney += 2;
            }
            else
            {
                MapOfTheGame.GetTile(i, j).Drill = null;
                MapOfTheGame.GetTile(i, j).UserID = 0;
            }
            // Drill is checked again because the else branch may just have removed it, and a
            // removed drill drains no neighbours. Example: a drill tile at level 2 with three
            // neighbours at level 1. The first cycle takes the tile to 1 and the neighbours to 0
            // (now unowned) and earns 8; the next cycle earns 2 and takes the tile to 0; the one
            // after that removes the drill.
            if (MapOfTheGame.GetTile(i, j).Drill != null)
            {
                // Neighbours for an even i: (i-1, j-1), (i-1, j), (i, j-1), (i, j+1), (i+1, j-1),
                // (i+1, j).
                if (i % 2 == 0)
                {
                    if (IsOnMap(i - 1, j - 1) && MapOfTheGame.GetTile(i - 1, j - 1).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i - 1, j - 1).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i - 1, j - 1).LevelOfTheTile == 0)
                        { 
                            MapOfTheGame.GetTile(i - 1, j - 1).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                    if (IsOnMap(i - 1, j) && MapOfTheGame.GetTile(i - 1, j).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i - 1, j).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i - 1, j).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i - 1, j).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                    if (IsOnMap(i, j - 1) && MapOfTheGame.GetTile(i, j - 1).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i, j - 1).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i, j - 1).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i, j - 1).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                    if (IsOnMap(i, j + 1) && MapOfTheGame.GetTile(i, j + 1).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i, j + 1).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i, j+1).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i, j+1).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                    if (IsOnMap(i + 1, j - 1) && MapOfTheGame.GetTile(i + 1, j - 1).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i + 1, j - 1).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i + 1, j - 1).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i + 1, j - 1).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                    if (IsOnMap(i + 1, j) && MapOfTheGame.GetTile(i + 1, j).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i + 1, j).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i + 1, j).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i + 1, j).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                }
                else
                {
                    // Neighbours for an odd i: (i-1, j), (i-1, j+1), (i, j-1), (i, j+1), (i+1, j),
                    // (i+1, j+1).
                    if (IsOnMap(i - 1, j) && MapOfTheGame.GetTile(i - 1, j).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i - 1, j).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i-1, j).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i-1, j).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                    if (IsOnMap(i-1, j+1) && MapOfTheGame.GetTile(i-1, j+1).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i - 1, j + 1).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i-1, j+1).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i-1, j+1).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                    if (IsOnMap(i, j - 1) && MapOfTheGame.GetTile(i, j - 1).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i, j - 1).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i, j-1).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i, j-1).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                    if (IsOnMap(i, j + 1) && MapOfTheGame.GetTile(i, j + 1).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i, j + 1).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i, j+1).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i, j+1).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                    if (IsOnMap(i + 1, j) && MapOfTheGame.GetTile(i + 1, j).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i + 1, j).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i+1, j).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i+1, j).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }
                    if (IsOnMap(i+1, j+1) && MapOfTheGame.GetTile(i+1, j+1).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(i+1, j+1).LevelOfTheTile -= 1;
                        if (MapOfTheGame.GetTile(i+1, j+1).LevelOfTheTile == 0)
                        {
                            MapOfTheGame.GetTile(i+1, j+1).UserID = 0;
                        }
                        owner.UserMoney += 2;
                    }

                }
            }
        }

        /// <summary>
        /// Removes the user's drill, frees the tile for a new building and sets its level to 0,
        /// then calls DropDrillTiles. With level 0 and no drill, that call takes its else branch
        /// and sets the tile's owner to 0, so destroying a drill always gives up the tile and
        /// drains no neighbours.
        /// </summary>
        public bool DestroyDrill(int x, int y, int userID)
        {
            if (!IsOnMap(x, y))
                return false;
            if (MapOfTheGame.GetTile(x, y).UserID == userID)
            {
                if (MapOfTheGame.GetTile(x, y).Drill != null)
                {
                    MapOfTheGame.GetTile(x, y).Drill = null;
                    MapOfTheGame.GetTile(x, y).isEmpty = true;
                    MapOfTheGame.GetTile(x, y).LevelOfTheTile = 0;
                    DropDrillTiles(x, y);
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Adds one core to the cannon on a tile, up to COUNTOFCORES, charging CORECOST to userID.
        /// Example: a cannon with 4 cores accepts one more; at 5 the purchase is refused and
        /// nothing is charged.
        /// </summary>
        public bool BuyCores(int x, int y, int userID)
        {   
            if (!IsOnMap(x, y))
                return false;
            if (MapOfTheGame.GetTile(x, y).Cannon != null && ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney >= CORECOST)
            {
                if (MapOfTheGame.GetTile(x, y).Cannon.CountCores < COUNTOFCORES)
                {
                    MapOfTheGame.GetTile(x, y).Cannon.CountCores += 1;
                    ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney -= CORECOST;
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Lowers one of the user's tiles by a level at no charge; at 0 the tile becomes unowned. A
        /// tile already at level 0 cannot be lowered.
        /// </summary>
        public bool TileLevelDown(int x, int y, int userID)
        {
            if (!IsOnMap(x, y))
                return false;
            if (MapOfTheGame.GetTile(x, y).UserID == userID)
            {
                if (MapOfTheGame.GetTile(x, y).LevelOfTheTile > 0)
                {
                    MapOfTheGame.GetTile(x, y).LevelOfTheTile -= 1;
                    if (MapOfTheGame.GetTile(x, y).LevelOfTheTile == 0)
                    {
                        MapOfTheGame.GetTile(x, y).UserID = 0;
                    }
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Raises one of the user's tiles by a level for TILEUPCOST, up to level 5. A higher level
        /// gives a drill more cycles there and takes more cannon shots to wear down.
        /// </summary>
        public bool TileLevelUp(int x, int y, int userID)
        {
            if (!IsOnMap(x, y))
                return false;
            if (MapOfTheGame.GetTile(x, y).UserID == userID)
            {
                if (MapOfTheGame.GetTile(x, y).LevelOfTheTile < 5)
                {
                    if (ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney >= TILEUPCOST)
                    {
                        MapOfTheGame.GetTile(x, y).LevelOfTheTile += 1;
                        ListOfTheUsers.Find(ff => ff.UserID == userID).UserMoney -= TILEUPCOST;
                        return true;
                   }
                   else
                       return false;
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Fires one core from the user's cannon at a tile within 2 in both x and y, a square range
        /// unlike the neighbour rule for moves, and lowers that tile's level by one. Example: a
        /// cannon at (4, 4) can hit (6, 2). A target already at level 0 cannot be hit and no core
        /// is spent. Ownership never changes here, even at 0, and any tile in range may be hit, the
        /// shooter's own included.
        /// </summary>
        public bool ShotCanon(int x1, int y1, int x2, int y2,int userID)
        {
            if (!IsOnMap(x1, y1) || !IsOnMap(x2, y2))
                return false;
            if (Math.Abs(x1 - x2) > 2)
                return false;
            if (Math.Abs(y1 - y2) > 2)
                return false;
            if (MapOfTheGame.GetTile(x1, y1).UserID == userID)
            {
                if (MapOfTheGame.GetTile(x1, y1).Cannon != null && MapOfTheGame.GetTile(x1, y1).Cannon.CountCores>0)
                {
                    if (MapOfTheGame.GetTile(x2, y2).LevelOfTheTile > 0)
                    {
                        MapOfTheGame.GetTile(x2, y2).LevelOfTheTile -= 1;
                        MapOfTheGame.GetTile(x1, y1).Cannon.CountCores -= 1;
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            else
                return false;
        }
    }
}
