/*
 * Carries UTF-8 text between Steam peers over a PacketChannel created for the given plugin.
 * Outgoing strings are encoded and sent to a single connection. Incoming packets that are empty,
 * longer than 16040 bytes, or not valid UTF-8 are dropped, and the rest go to the callback with
 * the sender's Steam id.
 */
using BepInEx;
using Entwined;
using Steamworks.Data;
using System;
using System.Text;

namespace BoplReborn.Abilities
{
    internal sealed class EntwinedRoomChannel : IDisposable
    {
        private readonly PacketChannel channel;
        private readonly Action<ulong, string> receive;
        /// <summary>
        /// Throws on invalid byte sequences, which lets Receive drop malformed packets.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal EntwinedRoomChannel(BaseUnityPlugin plugin,
            Action<ulong, string> receive)
        {
            this.receive = receive;
            channel = new PacketChannel(plugin);
            channel.OnMessage += Receive;
        }

        internal void Send(Connection destination, string message)
        {
            channel.SendMessageTo(Utf8.GetBytes(message), destination);
        }

        private void Receive(byte[] body, PacketSourceInfo source)
        {
            if (body.Length == 0 || body.Length > 16040) return;
            string text;
            try { text = Utf8.GetString(body); }
            catch (DecoderFallbackException) { return; }
            receive((ulong)source.SenderSteamId, text);
        }

        public void Dispose() => channel.OnMessage -= Receive;
    }
}
