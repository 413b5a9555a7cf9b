/*
 * Handles one client connection. Each package travels as a little-endian int32 command, then an
 * int32 length, then that many bytes. Send writes packages; a background thread in Receive reads
 * them and raises OnPackageReceived. Any exception on that thread, whether it comes from the
 * stream or from a handler, closes the stream and, if the user has a game, removes the user from
 * it.
 */
using System;
using System.IO;
using System.Threading;
using Protocol;
using ServerLogic;

namespace Server.Network
{
    class User
    {
        // A Game is shared by several users and is not thread-safe, so the packages of all
        // connections are handled one at a time.
        private static readonly object _handling = new object();

        private readonly Stream _stream;
        private readonly BinaryWriter _writer;

        public int UserID { get; set; }
        public string UserName { get; set; }
        public int UserMoney { get; set; }
        public bool IsReady { get; set; }
        public Game UserGame { get; set; }
        /// <summary>
        /// IsPlaying turns true once UserGame is set, and Lobby ignores ChooseGame while it is.
        /// </summary>
        public bool IsPlaying
        {
            get { return UserGame != null; }
        }

        public event EventHandler<PackageReceivedEventArgs> OnPackageReceived;

        public User(Stream stream)
        {
            _stream = stream;
            _writer = new BinaryWriter(stream);
        }

        public void Start()
        {
            new Thread(Receive) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Write errors are logged and swallowed, so one failed write never throws into the package
        /// handler that called Send.
        /// </summary>
        public void Send(Command command, byte[] data)
        {
            try
            {
                _writer.Write((int)command);
                _writer.Write(data.Length);
                _writer.Write(data);
                _writer.Flush();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Send " + command + " to user " + UserName + " failed: " + ex.Message);
            }
        }

        private void Receive()
        {
            var reader = new BinaryReader(_stream);
            try
            {
                while (true)
                {
                    var command = (Command)reader.ReadInt32();
                    int length = reader.ReadInt32();
                    byte[] data = reader.ReadBytes(length);
                    // BinaryReader.ReadBytes returns fewer bytes when the stream ends, and a short
                    // package counts as a disconnect. A negative length makes ReadBytes throw,
                    // with the same result.
                    if (data.Length < length)
                        throw new EndOfStreamException();
                    lock (_handling)
                    {
                        if (OnPackageReceived != null)
                        {
                            OnPackageReceived(this, new PackageReceivedEventArgs() { Command = command, Data = data });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("User " + UserName + " disconnected: " + ex.Message);
                _stream.Close();
                // Removal from the game takes the same lock, so it never runs in the middle of
                // another connection's package.
                lock (_handling)
                {
                    if (UserGame != null)
                        UserGame.DeletePlayer(this);
                }
            }
        }
    }
}
