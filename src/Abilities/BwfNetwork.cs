/*
 * Adapts another loaded networking plugin, which adds online seats beyond the game's native ones,
 * so that OnlineRulesLobby controls start packets, extra players' ability choices and spawn
 * positions. The constructor checks the plugin's version and file hash, resolves its fields and
 * methods by reflection, and installs Harmony patches. Those patches clamp player counts to the
 * range 2 to 8, rewrite outgoing start packets, gate sending, validate incoming extended start
 * requests, and redirect scene and spawn code. The hooks act through the static active instance
 * and do nothing extra unless room.OwnsExpanded holds. HideDebugUi works separately: it uses the
 * caller's Harmony to suppress the plugin's test overlay, button, toasts and keys, and binds
 * delegates for reading and setting the menu player cap.
 */
using BepInEx.Bootstrap;
using BoplFixedMath;
using BoplReborn.Core;
using HarmonyLib;
using Steamworks.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplReborn.Abilities
{
    internal sealed class BwfNetwork : IDisposable
    {
        internal const string Id = "com.deeroot.boplwithfriends";
        /// <summary>
        /// Upper bound for every player count the patches clamp, and for packets that Players
        /// accepts.
        /// </summary>
        internal const int LiveSeatLimit = 8;
        /// <summary>
        /// Layout of an extended start request: BaseSize native bytes, then a Marker byte, a count
        /// byte, and ExtraSize bytes per extra player. For example, two extras make 105 + 2 + 28 =
        /// 135 bytes.
        /// </summary>
        private const int BaseSize = 105, ExtraSize = 2 * 7, Marker = 170;
        private const int choicesPerPlayer = 3;
        private readonly Harmony harmony = new Harmony("boplreborn.expanded");
        private readonly OnlineRulesLobby room;
        /// <summary>
        /// Reflection handles for the plugin's static extras dictionary and fake-test flag, and for
        /// each extra player's seat number and Steam id.
        /// </summary>
        private readonly FieldInfo extraMap, fake, slot, peer;
        /// <summary>
        /// The three per-player ability fields, indexed by choice position 0 to 2.
        /// </summary>
        private readonly FieldInfo[] choices;
        private readonly MethodInfo decode;
        private static BwfNetwork active;
        /// <summary>
        /// Bound in HideDebugUi. While they are null, MenuCapacity returns null and SetMenuCapacity
        /// does nothing.
        /// </summary>
        private static Func<int> capacity;
        private static Action<int> applyCapacity;

        /// <summary>
        /// Reads the plugin's static FakeTestMode; the packet hooks step aside while it is true.
        /// </summary>
        internal bool Fake => (bool)fake.GetValue(null);

        internal BwfNetwork(OnlineRulesLobby room)
        {
            this.room = room;
            var assembly = AuditedAssembly() ?? throw new
                InvalidDataException("BoplWithFriends 0.3.1 is required.");
            var type = assembly.GetType("BoplWithFriends.Bwf", true);
            var patch = assembly.GetType("BoplWithFriends.NetworkingPatches", true);
            var extra = type.GetNestedType("ExtraPlayer", BindingFlags.Public | BindingFlags.NonPublic);
            var test = assembly.GetType("BoplWithFriends.TestMode", true);
            extraMap = RequireField(type, "Extras");
            fake = RequireField(type, "FakeTestMode");
            slot = RequireField(extra, "Slot");
            peer = RequireField(extra, "SteamId");
            choices = new[] { "Ab1", "Ab2", "Ab3" }.Select(name => RequireField(extra, name)).ToArray();
            decode = RequireMethod(type, "DecodeExtras");
            // On any patch failure, Dispose removes what was applied and the exception propagates,
            // leaving active unset.
            try
            {
                Patch(type, "get_MaxPlayers", postfix: nameof(ClampResult));
                Patch(type, "get_ConfiguredMaxPlayers", postfix: nameof(ClampResult));
                Patch(test, "SetMaxPlayers", prefix: nameof(ClampValue));
                Patch(test, "StartFakeGame", prefix: nameof(ClampValue));
                Patch(patch, "BuildStartPacket", prefix: nameof(PrepareBuild));
                // Both host send paths get the same transpiler, which checks the built packet
                // before it is sent.
                Patch(patch.GetNestedType("HostGame_Patch", BindingFlags.Public | BindingFlags.NonPublic),
                    "Prefix", transpiler: nameof(GuardSend));
                Patch(patch.GetNestedType("HostNextLevel_Patch", BindingFlags.Public | BindingFlags.NonPublic),
                    "Prefix", transpiler: nameof(GuardSend));
                Patch(patch.GetNestedType("OnMessage_StartRequestExtension_Patch", BindingFlags.Public | BindingFlags.NonPublic),
                    "Prefix", prefix: nameof(GuardIncoming));
                Patch(assembly.GetType("BoplWithFriends.StartPatches+ForceStartGame_Patch", true),
                    "Prefix", transpiler: nameof(RouteFirstScene));
                // UseNativeLocalSpawn bypasses the plugin's prefix offline, while RouteSpawn
                // rewrites the spawn position it uses online.
                Patch(assembly.GetType("BoplWithFriends.SpawnPatches+SpawnPlayers_Patch", true),
                    "Prefix", prefix: nameof(UseNativeLocalSpawn), transpiler: nameof(RouteSpawn));
                active = this;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns null when the plugin is absent, has no instance, or reports a different version.
        /// A matching version whose file SHA-256 differs throws instead, so the constructor and
        /// HideDebugUi both fail on it.
        /// </summary>
        private static Assembly AuditedAssembly()
        {
            if (!Chainloader.PluginInfos.TryGetValue(Id, out var plugin) || plugin.Instance == null ||
                plugin.Metadata.Version != new Version(0, 3, 1)) return null;
            var assembly = plugin.Instance.GetType().Assembly;
            using var stream = File.OpenRead(assembly.Location);
            using var sha = System.Security.Cryptography.SHA256.Create();
            return CanonicalData.Hex(sha.ComputeHash(stream)) ==
                "21b5c1425dd20d344dc3565b2c7a2ff5cdcf36a2a7fe9438971323f67e8643ec"
                ? assembly : throw new InvalidDataException("BoplWithFriends does not match its audited build.");
        }

        internal static void HideDebugUi(Harmony patches)
        {
            var assembly = AuditedAssembly();
            if (assembly == null) return;
            var overlay = RequireMethod(assembly.GetType("BoplWithFriends.TestMode+MainMenu_Start_Overlay_Patch", true), "BuildOverlay");
            var button = RequireMethod(assembly.GetType("BoplWithFriends.TestMode+CharSelect_TestButton_Patch", true), "Postfix");
            var toast = RequireMethod(assembly.GetType("BoplWithFriends.TestMode", true), "Toast");
            var skip = new HarmonyMethod(typeof(BwfNetwork), nameof(SkipDebugUi));
            patches.Patch(overlay, prefix: skip);
            patches.Patch(button, prefix: skip);
            patches.Patch(toast, prefix: new HarmonyMethod(typeof(BwfNetwork), nameof(LogDebugToast)));
            var testMode = assembly.GetType("BoplWithFriends.TestMode", true);
            patches.Patch(RequireMethod(testMode, "OnUpdate"),
                prefix: new HarmonyMethod(typeof(BwfNetwork), nameof(AllowTestKeys)));
            // Bound as typed delegates so that menu code can read and set the cap without
            // reflection on each call.
            capacity = (Func<int>)RequireMethod(
                assembly.GetType("BoplWithFriends.Bwf", true), "get_ConfiguredMaxPlayers")
                .CreateDelegate(typeof(Func<int>));
            applyCapacity = (Action<int>)RequireMethod(testMode, "SetMaxPlayers")
                .CreateDelegate(typeof(Action<int>));
        }

        internal static int? MenuCapacity => capacity?.Invoke();

        /// <summary>
        /// Applies only in menus on the MainMenu scene, clamped to 2..8; for example, 12 becomes 8
        /// and 1 becomes 2.
        /// </summary>
        internal static void SetMenuCapacity(int count)
        {
            if (GameSession.inMenus && SceneManager.GetActiveScene().name == "MainMenu")
                applyCapacity?.Invoke(Math.Max(2, Math.Min(LiveSeatLimit, count)));
        }

        /// <summary>
        /// Returning false skips the patched debug method entirely.
        /// </summary>
        private static bool SkipDebugUi() => false;

        /// <summary>
        /// __0 is the toast text; it is logged instead of shown, and the original is skipped.
        /// </summary>
        private static bool LogDebugToast(string __0)
        {
            AbilitySession.Log($"bwf_test_notice message={__0}");
            return false;
        }

        private static FieldInfo RequireField(Type type, string name) =>
            AccessTools.DeclaredField(type, name) ??
            throw new MissingFieldException(type?.FullName, name);

        private static MethodInfo RequireMethod(Type type, string name) =>
            type?.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.DeclaredOnly) ??
            throw new MissingMethodException(type?.FullName, name);

        /// <summary>
        /// Example: 12 becomes 8, 0 becomes 2, and 5 stays 5.
        /// </summary>
        private static void ClampResult(ref int __result) =>
            __result = Math.Max(2, Math.Min(__result, LiveSeatLimit));

        private static void ClampValue(ref int __0) => ClampResult(ref __0);

        /// <summary>
        /// Skips the plugin's per-frame test-key handling.
        /// </summary>
        private static bool AllowTestKeys() => false;

        /// <summary>
        /// Offline, this skips the plugin's Prefix method and makes it report true. Online and in
        /// replays, the plugin's own code runs.
        /// </summary>
        private static bool UseNativeLocalSpawn(ref bool __result)
        {
            if (GameLobby.isOnlineGame || GameLobby.isPlayingAReplay) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Resolves the target by its declared name, including non-public and static methods, and
        /// wraps each named callback of this class; a null name adds no patch of that kind.
        /// </summary>
        private void Patch(Type type, string target, string prefix = null,
            string postfix = null, string transpiler = null) =>
            harmony.Patch(RequireMethod(type, target), Method(prefix), Method(postfix), Method(transpiler));

        internal static HarmonyMethod Method(string name) =>
            name == null ? null : new HarmonyMethod(typeof(BwfNetwork), name);

        /// <summary>
        /// Values of the plugin's static extras dictionary, read again on each access.
        /// </summary>
        private IEnumerable<object> Extras => ((IDictionary)extraMap.GetValue(null)).Values.Cast<object>();

        /// <summary>
        /// Returns Steam ids in seat order, or an empty array when the packet exceeds LiveSeatLimit
        /// or the extras do not match. Extras sorted by Slot must number nrOfPlayers minus
        /// NativeSeatLimit and hold seats 5, 6 and so on in order. For example, slots 6 and 5 sort
        /// to 5 and 6 and pass, while 5 and 7 fail.
        /// </summary>
        private ulong[] Players(StartRequestPacket packet, IEnumerable<object> extras)
        {
            if (packet.nrOfPlayers <= OnlineRulesLobby.NativeSeatLimit)
                return OnlineRulesLobby.NativePlayers(packet);
            if (packet.nrOfPlayers > LiveSeatLimit) return Array.Empty<ulong>();
            var ordered = extras.OrderBy(item => (int)slot.GetValue(item)).ToArray();
            if (ordered.Length != packet.nrOfPlayers - OnlineRulesLobby.NativeSeatLimit ||
                ordered.Where((item, index) => (int)slot.GetValue(item) != index + 5).Any()) return Array.Empty<ulong>();
            return new[] { packet.p1_id, packet.p2_id, packet.p3_id, packet.p4_id }
                .Concat(ordered.Select(item => (ulong)peer.GetValue(item))).ToArray();
        }

        /// <summary>
        /// Prefix on the plugin's packet builder. In menus the room prepares the native start from
        /// the current players, and a refusal skips the builder. Outside menus only the round
        /// choices are prepared. Next, every extra's three ability fields are overwritten with the
        /// room's ExpandedChoice. Finally the packet is stored back before the builder runs.
        /// </summary>
        private static bool PrepareBuild(ref byte[] __result)
        {
            // Steps aside when no instance is active, the plugin is in fake test mode, or the room
            // does not own the expanded lobby.
            if (active is not { Fake: false } owner || !owner.room.OwnsExpanded) return true;
            var packet = SteamManager.startParameters;
            bool inMenus = GameSession.inMenus;
            if (inMenus && !owner.room.PrepareNativeStart(ref packet, owner.Players(packet, owner.Extras)))
            {
                // ApproveSend rejects null bytes, so this start is not sent.
                __result = null;
                return false;
            }
            if (!inMenus) owner.room.PrepareRoundChoices(ref packet);
            for (var position = 0; position < choicesPerPlayer; position++)
                foreach (var item in owner.Extras)
                {
                    var field = owner.choices[position];
                    field.SetValue(item, owner.room.ExpandedChoice(
                        (ulong)owner.peer.GetValue(item), position,
                        (int)field.GetValue(item), packet.nrOfAbilites, inMenus));
                }
            // The edited local packet is written back so the builder reads the prepared values.
            SteamManager.startParameters = packet;
            return true;
        }

        /// <summary>
        /// Called from the injected IL with the built bytes; returning false aborts the send. Menu
        /// starts go to OfferNativeStart and rounds go to OfferRound, both with the current player
        /// list.
        /// </summary>
        private static bool ApproveSend(byte[] bytes)
        {
            if (active is not { Fake: false } owner || !owner.room.OwnsExpanded) return true;
            if (bytes == null) return false;
            var packet = SteamManager.startParameters;
            var players = owner.Players(packet, owner.Extras);
            return GameSession.inMenus
                ? owner.room.OfferNativeStart(packet, bytes, players)
                : owner.room.OfferRound(packet, bytes, players);
        }

        /// <summary>
        /// Inserts code after the BuildStartPacket call. It duplicates the returned bytes and
        /// passes one copy to ApproveSend. On false it pops the other copy and returns false from
        /// the patched Prefix. On true it jumps to the original next instruction with the bytes
        /// still on the stack.
        /// </summary>
        private static IEnumerable<CodeInstruction> GuardSend(
            IEnumerable<CodeInstruction> source, ILGenerator generator)
        {
            var code = source.ToList();
            var index = code.FindIndex(item =>
                item.operand is MethodInfo method && method.Name == "BuildStartPacket") + 1;
            // FindIndex gives -1 when the call is absent, so index 0 means it was not found, and
            // the patch fails rather than installing without the check.
            if (index == 0) throw new InvalidOperationException("Missing BWF send boundary.");
            var accept = generator.DefineLabel();
            AbilitySession.LabelInstruction(code[index], accept);
            code.InsertRange(index, new[]
            {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Call, RequireMethod(typeof(BwfNetwork), nameof(ApproveSend))),
                new CodeInstruction(OpCodes.Brtrue, accept),
                new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Ldc_I4_0),
                new CodeInstruction(OpCodes.Ret),
            });
            return code;
        }

        /// <summary>
        /// Prefix on the plugin's incoming start-request handler: __0 and __1 are the raw buffer
        /// and its length, and __2 is the sender. Buffers no longer than BaseSize, or without
        /// Marker right after it, are left to the plugin. Once the marker is seen, the plugin's
        /// handler runs only if every check passes and AllowIncomingNativeStart agrees; otherwise
        /// __result stays false.
        /// </summary>
        private static bool GuardIncoming(IntPtr __0, int __1, NetIdentity __2, ref bool __result)
        {
            if (active is not { } owner || !owner.room.OwnsExpanded || __0 == IntPtr.Zero || __1 <= BaseSize) return true;
            if (Marshal.ReadByte(__0, BaseSize) != Marker) return true;
            __result = false;
            // The length must fit between one and MaxExpandedPeers extras, and the sender must own
            // the current Steam lobby.
            if (__1 < BaseSize + 2 + ExtraSize || __1 > BaseSize + 2 + OnlineRulesLobby.MaxExpandedPeers * ExtraSize ||
                SteamManager.instance == null ||
                !SteamManager.instance.currentLobby.IsOwnedBy(__2.SteamId)) return false;
            var bytes = new byte[__1];
            Marshal.Copy(__0, bytes, 0, __1);
            // segment starts at the marker byte, so segment[1] is the extra count and the rest are
            // fixed-size entries; for example, count 2 requires 2 + 28 = 30 bytes.
            var segment = bytes.Skip(BaseSize).ToArray();
            int count = segment[1];
            if (count == 0 || count > OnlineRulesLobby.MaxExpandedPeers ||
                segment.Length != 2 + count * ExtraSize) return false;
            var color = new byte[4];
            var ids = new byte[8];
            var identifiers = new byte[2];
            // These buffers are only outputs of the native reader and are not read afterwards in
            // this method.
            var request = NetworkTools.ReadStartRequest(bytes, ref color, ref ids, ref identifiers);
            // The plugin's own decoder turns the segment into extra-player objects, which then go
            // through the same Players check as outgoing packets.
            var extras = ((IEnumerable)owner.decode.Invoke(null, new object[] { segment })).Cast<object>().ToArray();
            var players = owner.Players(request, extras);
            if (request.nrOfPlayers != count + OnlineRulesLobby.NativeSeatLimit ||
                !owner.room.MatchesPeers(players)) return false;
            // In draft menus, every received choice must be one the room would assign itself; if
            // ExpandedChoice changes any of them, the request is rejected.
            if (GameSession.inMenus && owner.room.Current?.Mode.Mode == GameMode.Draft)
                foreach (var item in extras)
                    for (var position = 0; position < choicesPerPlayer; position++)
                    {
                        var choice = (int)owner.choices[position].GetValue(item);
                        if (owner.room.ExpandedChoice((ulong)owner.peer.GetValue(item),
                            position, choice, request.nrOfAbilites, true) != choice) return false;
                    }
            return owner.room.AllowIncomingNativeStart(request, bytes, players);
        }

        private static IEnumerable<CodeInstruction> RouteFirstScene(IEnumerable<CodeInstruction> source) =>
            AbilitySession.RouteOnlineFirstScene(source);

        /// <summary>
        /// Finds the InstantiateFixed&lt;SlimeController&gt; call and inserts code just before it:
        /// a load of the local read three instructions earlier, then a call to SpawnPosition. The
        /// position on top of the stack becomes stock, that local becomes the ordinal, and the
        /// result replaces the position.
        /// </summary>
        private static IEnumerable<CodeInstruction> RouteSpawn(IEnumerable<CodeInstruction> source)
        {
            var code = source.ToList();
            var index = code.FindIndex(item => item.operand is MethodInfo method &&
                method.DeclaringType == typeof(FixTransform) && method.Name == "InstantiateFixed" &&
                method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(SlimeController));
            // The patch fails unless a short-form local load sits three instructions before the
            // call.
            if (index < 4 || code[index - 3].opcode != OpCodes.Ldloc_S)
                throw new InvalidOperationException("Missing BWF spawn position.");
            code.InsertRange(index, new[]
            {
                new CodeInstruction(OpCodes.Ldloc_S, code[index - 3].operand),
                new CodeInstruction(OpCodes.Call, RequireMethod(typeof(BwfNetwork), nameof(SpawnPosition))),
            });
            return code;
        }

        /// <summary>
        /// Leaves the stock position unchanged when the room does not own the expanded lobby.
        /// </summary>
        private static Vec2 SpawnPosition(Vec2 stock, int ordinal) =>
            active is { } owner && owner.room.OwnsExpanded ? owner.room.ExpandedSpawn(ordinal, stock) : stock;

        /// <summary>
        /// Also runs from the constructor when patching fails; active is cleared only if it is this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            harmony.UnpatchSelf();
            if (ReferenceEquals(active, this)) active = null;
        }
    }
}
