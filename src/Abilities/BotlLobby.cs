/*
 * Wraps another loaded plugin's lobby-bot support so that bot seats can only be reserved in local
 * matches, working through that plugin's static four-entry Slots array. Find locates the plugin
 * and checks its version and file hash, and only then builds the wrapper. The wrapper reads the
 * Slots and Stashed statics by reflection and installs Harmony hooks on the plugin and on
 * character select. Those hooks allow bot adds only offline, pass new bot players to
 * AbilitySession for draft loadouts, empty the stash when previous choices reload, and free seats
 * that a human has taken. Toggle and RemoveAll edit the same shared array and report roster
 * changes.
 */
using BepInEx.Bootstrap;
using BoplReborn.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BoplReborn.Abilities
{
    internal sealed class BotlLobby : IDisposable
    {
        /// <summary>
        /// Key looked up in the BepInEx chainloader's plugin table.
        /// </summary>
        private const string Id = "com.Shayos.BoplBotl";
        // Each instance patches under its own id, so UnpatchSelf removes only its own hooks.
        private readonly Harmony patches = new Harmony("boplreborn.bots.qa." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The plugin's own static array, held by reference, so writes here change which seats the
        /// plugin treats as bot seats; the constructor accepts it only with exactly four entries.
        /// </summary>
        private readonly bool[] slots;
        /// <summary>
        /// The instance the static Harmony callbacks act on; set only after every patch is applied,
        /// and cleared only by that same instance's Dispose.
        /// </summary>
        private static BotlLobby installed;
        /// <summary>
        /// The plugin's static Stashed list, emptied after previous choices load; any instance's
        /// Dispose sets this to null.
        /// </summary>
        private static List<Player> stashed;

        private BotlLobby(Assembly assembly)
        {
            Type type = assembly.GetType("BoplBotl.LobbyBots", true);
            Type button = assembly.GetType("BoplBotl.BotButton", true);
            FieldInfo field = AccessTools.DeclaredField(type, "Slots");
            MethodInfo add = AccessTools.DeclaredMethod(type, "AddToMatch", new[] { typeof(CharacterSelectHandler), typeof(List<Player>) });
            MethodInfo create = AccessTools.DeclaredMethod(button, "Create",
                new[] { typeof(CharacterSelectBox), typeof(CharSelectClickToJoin), typeof(Color), typeof(int) });
            // A missing member, or a Slots array of any length other than four, throws before
            // anything is patched.
            if (!(field?.GetValue(null) is bool[] values) || values.Length != 4 || add == null || create == null)
                throw new InvalidDataException("Unsupported Botl lobby contract.");
            slots = values;
            MethodInfo load = AccessTools.DeclaredMethod(typeof(CharacterSelectHandler), "LoadPreviousChoices");
            MethodInfo update = AccessTools.DeclaredMethod(typeof(CharacterSelectHandler), "Update");
            if (load == null || update == null ||
                AccessTools.DeclaredField(type, "Stashed")?.GetValue(null) is not List<Player> trash)
                throw new InvalidDataException("Unsupported Botl roster cleanup.");
            stashed = trash;
            // If any patch throws, Dispose removes the patches already applied and the exception
            // propagates, so installed stays unset.
            try
            {
                // The prefix can veto the bot add, and the postfix receives the roster count that
                // the prefix stored in __state.
                patches.Patch(add,
                    prefix: new HarmonyMethod(typeof(BotlLobby), nameof(AllowBots)),
                    postfix: new HarmonyMethod(typeof(BotlLobby), nameof(SetDraftLoadouts)));
                patches.Patch(create, prefix: new HarmonyMethod(typeof(BotlLobby), nameof(AllowExternalButton)));
                patches.Patch(load, postfix: new HarmonyMethod(typeof(BotlLobby), nameof(ClearPreviousMatch)));
                patches.Patch(update, postfix: new HarmonyMethod(typeof(BotlLobby), nameof(ReleaseOccupiedSlots)));
                installed = this;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns null when the plugin is absent, or when its version or the SHA-256 of its
        /// assembly file on disk differs from the embedded values; the constructor can still throw
        /// if expected members are missing.
        /// </summary>
        internal static BotlLobby Find()
        {
            if (!Chainloader.PluginInfos.TryGetValue(Id, out var plugin)) return null;
            var assembly = plugin.Instance.GetType().Assembly;
            using var stream = File.OpenRead(assembly.Location);
            using var sha = System.Security.Cryptography.SHA256.Create();
            return plugin.Metadata.Version == new Version(1, 1, 0) &&
                CanonicalData.Hex(sha.ComputeHash(stream)) ==
                    "a52c609fe21821e87d12e5b9bf85fed3d6a7e3725601fb00b52f7abe9e3142ec"
                ? new BotlLobby(assembly) : null;
        }

        /// <summary>
        /// __1 is the player list; its count before the call is kept so the postfix knows where new
        /// bots begin, e.g. two humans gives 2. Returning false skips the plugin's add when online,
        /// in replays, or when the local rules have no FrozenMode, which includes a null Instance.
        /// </summary>
        private static bool AllowBots(List<Player> __1, out int __state)
        {
            __state = __1.Count;
            return !GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay &&
                LocalMatchRules.Instance?.FrozenMode != null;
        }

        /// <summary>
        /// Harmony runs postfixes even when AllowBots skipped the original, so ApplyBotDraft always
        /// receives the list along with the count from before the call.
        /// </summary>
        private static void SetDraftLoadouts(List<Player> __1, int __state) =>
            AbilitySession.ApplyBotDraft(__1, __state);

        /// <summary>
        /// Returning false skips the plugin's bot button creation in local lobbies; the button is
        /// only created online or in replays.
        /// </summary>
        private static bool AllowExternalButton() =>
            GameLobby.isOnlineGame || GameLobby.isPlayingAReplay;

        /// <summary>
        /// Runs after LoadPreviousChoices. In local play it empties the plugin's stashed players;
        /// online and in replays it leaves them.
        /// </summary>
        private static void ClearPreviousMatch()
        {
            if (GameLobby.isOnlineGame || GameLobby.isPlayingAReplay) return;
            stashed?.Clear();
        }

        /// <summary>
        /// Runs every frame of character select. A reserved seat whose box no longer shows Join
        /// loses its reservation. Example: seats 1 and 3 reserved and both joined, so both clear
        /// and one notice is sent.
        /// </summary>
        private static void ReleaseOccupiedSlots(CharacterSelectHandler __instance)
        {
            // Does nothing when no instance is installed, when editing is not allowed, or before
            // the boxes array exists.
            if (installed is not { } owner || !CanEdit ||
                __instance.characterSelectBoxes is not { } boxes)
                return;
            var changed = false;
            // The loop stops at the shorter of boxes and slots, so boxes beyond the fourth are not
            // inspected.
            for (var i = 0; i < Math.Min(boxes.Length, owner.slots.Length); i++)
            {
                var box = boxes[i];
                if (!owner.slots[i] || box == null || box.menuState == CharSelectMenu.Join) continue;
                owner.slots[i] = false;
                changed = true;
            }
            if (changed) AbilitySession.BotRosterChanged();
        }

        internal int SlotCount => slots.Length;
        /// <summary>
        /// The unsigned cast turns a negative slot into a huge value, so a single comparison
        /// rejects both negative and too-large indices.
        /// </summary>
        internal bool Selected(int slot) => (uint)slot < slots.Length && slots[slot];
        internal int Count { get { var n = 0; foreach (var on in slots) if (on) n++; return n; } }
        /// <summary>
        /// Editing is allowed only in menus of a local game that is not a replay.
        /// </summary>
        private static bool CanEdit => !GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay && GameSession.inMenus;

        /// <summary>
        /// Returns false and sends no roster notice when editing is not allowed or the toggle is
        /// refused.
        /// </summary>
        internal bool Toggle(int slot, bool available)
        {
            if (!CanEdit || !ToggleReservation(slots, slot, available)) return false;
            AbilitySession.BotRosterChanged();
            return true;
        }

        internal bool RemoveAll()
        {
            if (!CanEdit || !ClearReservations(slots)) return false;
            AbilitySession.BotRosterChanged();
            return true;
        }

        /// <summary>
        /// Turning a seat off is always allowed, while turning one on needs available. For example,
        /// seat 2 off with available false returns false, but seat 2 on with available false flips
        /// to off and returns true.
        /// </summary>
        internal static bool ToggleReservation(bool[] reservations, int slot, bool available)
        {
            if ((uint)slot >= reservations.Length || (!available && !reservations[slot])) return false;
            reservations[slot] = !reservations[slot];
            return true;
        }

        internal static bool ClearReservations(bool[] reservations)
        {
            // With no seat reserved it returns false, so RemoveAll on an empty roster sends no
            // change notice.
            if (Array.IndexOf(reservations, true) < 0) return false;
            Array.Clear(reservations, 0, reservations.Length);
            return true;
        }

        /// <summary>
        /// Also called by the constructor after a failed patch, in which case installed was never
        /// set.
        /// </summary>
        public void Dispose()
        {
            patches.UnpatchSelf();
            if (ReferenceEquals(installed, this)) installed = null;
            stashed = null;
        }
    }
}
