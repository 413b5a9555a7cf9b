/*
 * Test helpers that run the server on a background thread and drive clients through login, game
 * choice and readiness, so a test can begin from a started two-player game.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Protocol;
using ServerLogic;

namespace Server.Tests
{
    // Starts the server as Main does, on a free loopback port, with games numbered from 1.
    static class TestServer
    {
        public static int Start()
        {
            // Binding to port 0 makes the system assign an unused port, which is read and then
            // released so that Main can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A background thread does not keep the test process alive after the tests finish.
            new Thread(() => Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            return port;
        }

        public static Client LogIn(int port, string name)
        {
            var client = Client.Connect(port);
            // The name goes out as UTF-8 bytes, and no reply is read here.
            client.Send(Command.Login, System.Text.Encoding.UTF8.GetBytes(name));
            return client;
        }

        public static ChooseGameConfirm Choose(Client client, int gameID)
        {
            client.Send(Command.ChooseGame, new Identifier() { Id = gameID });
            return client.Receive<ChooseGameConfirm>(Command.ChooseGameConfirm);
        }

        // Game 1 with players 1 and 2, started, player 1's turn.
        public static (Client, Client) StartTwoPlayerGame()
        {
            int port = Start();
            var one = LogIn(port, "one");
            Choose(one, 0);
            var two = LogIn(port, "two");
            Choose(two, 1);
            // Player one's notice that a second gamer joined is read before the ready messages, so
            // the GameStart read below gets its own message.
            one.Receive(Command.AddGamerConfirm);
            one.Send(Command.UserIsReady);
            two.Send(Command.UserIsReady);
            one.Receive(Command.GameStart);
            two.Receive(Command.GameStart);
            return (one, two);
        }
    }
}
