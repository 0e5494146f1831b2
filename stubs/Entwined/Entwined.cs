// Stand-in for the Entwined packet-channel plug-in: channels queue what they send for a test to read, and a test delivers what they receive.
using System;
using System.Collections.Generic;
using BepInEx;
using Steamworks;
using Steamworks.Data;

namespace Entwined
{
    [BepInPlugin("com.entwinedteam.entwined", "Entwined", "1.1.0")]
    public class EntwinedPlugin : BaseUnityPlugin
    {
        internal static EntwinedPlugin Running;
        void Awake() => Running = this;
        // Unloading the plug-in closes every channel.
        void OnDestroy()
        {
            if (Running != this) return;
            Running = null;
            PacketChannel.Open.Clear();
            PacketChannel.Sent.Clear();
        }
    }

    public struct PacketSourceInfo
    {
        public SteamId SenderSteamId;
    }

    public sealed class Packet
    {
        public byte[] Body { get; internal set; }
    }

    public class PacketChannel
    {
        // Channels made while the plug-in runs, and every packet sent, oldest first.
        public static readonly List<PacketChannel> Open = new List<PacketChannel>();
        public static readonly Queue<Packet> Sent = new Queue<Packet>();

        public event Action<byte[], PacketSourceInfo> OnMessage;

        public PacketChannel(BaseUnityPlugin plugin)
        {
            if (EntwinedPlugin.Running == null) throw new InvalidOperationException("Entwined is not loaded.");
            Open.Add(this);
        }

        public void SendMessageTo(byte[] message, Connection destination)
            => Sent.Enqueue(new Packet { Body = (byte[])message.Clone() });

        // Test hook: a packet arriving from another player.
        public void Deliver(byte[] message, SteamId sender)
            => OnMessage?.Invoke((byte[])message.Clone(), new PacketSourceInfo { SenderSteamId = sender });
    }
}
