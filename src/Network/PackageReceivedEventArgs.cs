/*
 * One received package: its command and its payload bytes.
 */
using System;
using Protocol;

namespace Server.Network
{
    class PackageReceivedEventArgs : EventArgs
    {
        public Command Command { get; set; }
        public byte[] Data { get; set; }
    }
}
