/*
 * Harmony hooks and IL rewrites for the character-select lobbies, all reading the shared static
 * `current` session. Local hooks swap the grid and selector catalogues and check draft rules
 * before a start. `PrepareGrid` builds the catalogue once and records each grid, and `Attach` only
 * swaps selectors whose grid it recorded, so the grid hook has to run first. Online hooks attach
 * the rules editor, bind the room to the catalogue, and route start requests, round packets and
 * the first scene load through `onlineRoom`. The host can hold back or rewrite a start, and a
 * client can refuse an incoming one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BoplReborn.Abilities;

internal sealed partial class AbilitySession : IDisposable
{
    /// <summary>
    /// Each matching ldfld is followed by a call to `ScaleCameraShake`, which takes the loaded
    /// float off the stack and pushes the scaled value back. With a setting of 50 and `maxOffset`
    /// 2, the code then uses 1.
    /// </summary>
    static IEnumerable<CodeInstruction> RouteCameraShake(IEnumerable<CodeInstruction> source)
    {
        var amplitude = AccessTools.DeclaredField(typeof(ShakableCamera), nameof(ShakableCamera.maxOffset));
        var scale = AccessTools.DeclaredMethod(typeof(AbilitySession), nameof(ScaleCameraShake));
        foreach (var instruction in source)
        {
            yield return instruction;
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, amplitude)) yield return new CodeInstruction(OpCodes.Call, scale);
        }
    }
    static float ScaleCameraShake(float original)
    {
        // With no session the percent is 100, so the value passes through unchanged.
        var percent = current?.CameraShake.Value ?? 100;
        return percent == 100 ? original : original * (percent * 0.01f);
    }

    void Patch(Type type, string method, string prefix = null, string postfix = null,
        string transpiler = null, string finalizer = null, bool earlyPrefix = false)
    {
        // Only methods declared on `type` itself are found, and a missing one throws instead of
        // being skipped. Only the prefix can ask for `Priority.First`; every other hook goes
        // through `Hook`.
        var original = AccessTools.DeclaredMethod(type, method);
        if (original == null) throw new MissingMethodException(type.Name, method);
        harmony.Patch(original,
            prefix: prefix == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(typeof(AbilitySession), prefix)) { priority = earlyPrefix ? Priority.First : Priority.Normal },
            postfix: postfix == null ? null : Hook(postfix),
            transpiler: transpiler == null ? null : Hook(transpiler),
            finalizer: finalizer == null ? null : Hook(finalizer));
    }

    static void PrepareMenu(CharacterSelectHandler __instance)
    {
        var session = current;
        // Outside the local scene, without a session or without the DLC, the stock catalogue is
        // left in place.
        if (session == null || !SafeLocal ||
            __instance.gameObject.scene.name != LocalScene ||
            SteamManager.instance == null || !SteamManager.instance.dlc.HasDLC()) return;
        // A failure is reported rather than thrown, so the menu still opens with its unchanged
        // selectors.
        try { session.Attach(__instance); }
        catch (Exception e) { session.report("abilities.dev", "catalog_rejected", e); }
    }
    static void AttachRulesEditor(CharacterSelectHandler __instance)
    {
        var instance = __instance;
        var session = current;
        // The component check keeps repeat calls from stacking a second editor on the same menu.
        if (!SafeLocal || session?.catalog == null || !session.rules.Installed ||
            instance.gameObject.scene.name != LocalScene || instance.GetComponent<LobbyRulesEditor>() != null) return;
        if (session.botlOptIn && !session.botlChecked)
        {
            // The flag is set before the lookup, so a lookup that throws is not retried for this
            // session.
            session.botlChecked = true;
            try { session.botl = BotlLobby.Find(); }
            catch (Exception e) { session.report("lobby.dev", "botl_integration_unavailable", e); }
        }
        LobbyRulesEditor editor = null;
        try
        {
            session.rules.LoadMaps();
            editor = instance.gameObject.AddComponent<LobbyRulesEditor>();
            editor.Attach(instance, session.rules, session.hasShift);
            session.rules.Editor = editor;
        }
        catch (Exception e)
        {
            // A half-attached editor is removed so the next call's component check does not see it
            // and skip the attach.
            if (editor != null) UnityEngine.Object.Destroy(editor);
            session.report("lobby.dev", "native_ui_unavailable", e);
        }
    }
    static void AttachOnlineModes(CharacterSelectHandler_online __instance)
    {
        var session = current;
        // Runs only in the online select scene of a live game, not in a replay.
        if (session == null || !session.rules.Installed || !GameLobby.isOnlineGame || GameLobby.isPlayingAReplay ||
            __instance.gameObject.scene.name != "ChSelect_online" || __instance.GetComponent<LobbyRulesEditor>() != null) return;
        LobbyRulesEditor editor = null;
        try
        {
            // The editor is attached even when the transport is not ready; only the catalogue
            // binding depends on the transport.
            editor = __instance.gameObject.AddComponent<LobbyRulesEditor>();
            if (session.onlineRoom.TransportReady)
            {
                session.rules.LoadMaps();
                IReadOnlyList<string> names = null;
                if (session.onlineRoom.ExperimentEnabled)
                {
                    // If catalogue construction fails, `names` stays null and `BindCatalog` below
                    // is still called with no names.
                    try { session.PrepareCatalog(SteamManager.instance.abilityIcons, true); names = session.layout?.Names; }
                    catch (Exception e) { session.report("lobby.dev", "d10_catalog_construction_failed", e); }
                }
                session.onlineRoom.BindCatalog(__instance, session.combat.NetworkBalanceHash(), names);
            }
            editor.AttachOnline(__instance, session.rules, session.onlineRoom);
            session.rules.Editor = editor;
        }
        catch (Exception e)
        {
            if (editor != null) UnityEngine.Object.Destroy(editor);
            session.report("lobby.dev", "native_online_ui_unavailable", e);
        }
    }
    static void RegisterD10Transport() => current?.onlineRoom.Register();
    static void ClearOnlineRoom()
    {
        var session = current;
        if (session == null) return;
        // Session state is reset only when the room ran an experimental match or committed an
        // arena; the room is cleared in every case.
        if (session.onlineRoom.ExperimentalMatch || session.onlineRoom.CommittedArena) session.Reset();
        session.onlineRoom.Clear();
    }
    static bool AllowOnlineStart()
    {
        // A null session gives null, which is not `false`, so the start is allowed; only an
        // explicit refusal from the room blocks it.
        return !GameLobby.isOnlineGame || GameLobby.isPlayingAReplay || current?.onlineRoom.AllowStartRequest() != false;
    }
    static bool FreezeOnlineStart()
    {
        var session = current;
        if (session == null || !GameLobby.isOnlineGame || GameLobby.isPlayingAReplay) return true;
        // Returning true lets the native start go ahead; only the false path at the end stops it.
        if (session.onlineRoom.BwfSoloTest) return true;
        if (session.onlineRoom.FreezeNativeStart(SteamManager.startParameters))
        {
            if (session.onlineRoom.CommittedArena)
            {
                var allowed = session.onlineRoom.Frozen;
                if (allowed != null) session.rules.FreezeOnline(allowed);
            }
            if (session.onlineRoom.ExperimentalMatch)
            {
                // An experimental match turns random abilities off and empties the allowed round
                // list, then refreshes the settings hash so the logged hash matches the new state.
                session.match = true; session.includeRandom = false; session.roundAllowed = Array.Empty<string>();
                session.RefreshSettingsHash(); Log("d10_gameplay_active settings_hash=" + session.settingsHash);
            }
            return true;
        }
        // When the room refuses, the host clears the menu's private `isStartingAGame` flag and
        // makes the lobby joinable again, so another start can be tried.
        if (SteamManager.instance != null && SteamManager.LocalPlayerIsLobbyOwner)
        {
            var menu = AccessTools.StaticFieldRefAccess<CharacterSelectHandler_online>(typeof(CharacterSelectHandler_online), "selfRef");
            if (menu != null) AccessTools.FieldRefAccess<CharacterSelectHandler_online, bool>("isStartingAGame")(menu) = false;
            SteamManager.instance.currentLobby.SetJoinable(true);
        }
        return false;
    }
    static IEnumerable<CodeInstruction> RouteHostStart(IEnumerable<CodeInstruction> source, ILGenerator generator)
        => RouteStartEncoding(source, generator, nameof(EncodeOnlineStart));
    static IEnumerable<CodeInstruction> RouteHostRound(IEnumerable<CodeInstruction> source, ILGenerator generator)
        => RouteStartEncoding(source, generator, nameof(EncodeOnlineRound));
    static IEnumerable<CodeInstruction> RouteStartEncoding(IEnumerable<CodeInstruction> source, ILGenerator generator, string wrapper)
    {
        // `Single` throws unless there is exactly one `EncodeStartRequest` call and exactly one
        // `ret`, so an unexpected method body fails the patch instead of being half-patched.
        var code = source.ToList();
        var encode = typeof(NetworkTools).GetMethod(nameof(NetworkTools.EncodeStartRequest), BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        int index = Enumerable.Range(0, code.Count).Single(i => code[i].Calls(encode));
        var skip = generator.DefineLabel();
        LabelInstruction(code.Single(instruction => instruction.opcode == OpCodes.Ret), skip);
        // The wrapper takes the same arguments as `EncodeStartRequest` and also returns a bool.
        // The inserted `brfalse` jumps to the method's `ret` when it returns false, skipping
        // everything after the encode.
        code[index].operand = typeof(AbilitySession).GetMethod(wrapper, BindingFlags.NonPublic | BindingFlags.Static);
        code.Insert(index + 1, new CodeInstruction(OpCodes.Brfalse, skip));
        return code;
    }
    static bool EncodeOnlineRound(ref byte[] buffer, StartRequestPacket packet)
    {
        NetworkTools.EncodeStartRequest(ref buffer, packet);
        // The packet is always encoded first. A missing session counts as acceptance, so the
        // caller carries on.
        return current?.onlineRoom.OfferRound(packet, buffer) != false;
    }
    static bool AllowOnlineRoundLoad() => current?.onlineRoom.AllowRoundLoad(SteamManager.startParameters) != false;
    static bool EncodeOnlineStart(ref byte[] buffer, StartRequestPacket packet)
    {
        if (GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay && current?.onlineRoom.GovernsStart == true)
        {
            // When the room governs the start it may rewrite the packet. A refusal aborts before
            // anything is encoded, and the rewritten packet becomes the global start parameters.
            if (!current.onlineRoom.PrepareNativeStart(ref packet, null)) return false;
            SteamManager.startParameters = packet;
        }
        NetworkTools.EncodeStartRequest(ref buffer, packet);
        return !GameLobby.isOnlineGame || GameLobby.isPlayingAReplay || current?.onlineRoom.OfferNativeStart(packet, buffer) != false;
    }
    static IEnumerable<CodeInstruction> RouteStartSuggestion(IEnumerable<CodeInstruction> source, ILGenerator generator)
    {
        var target = typeof(CharacterSelectHandler_online).GetMethod(nameof(CharacterSelectHandler_online.TryStartGame), BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        var wrapper = typeof(AbilitySession).GetMethod(nameof(HandleStartSuggestion), BindingFlags.NonPublic | BindingFlags.Static);
        var code = source.ToList();
        // Only a direct `call` to `TryStartGame` matches, and exactly one is required before it is
        // redirected to `HandleStartSuggestion`.
        CodeInstruction[] calls = code.Where(instruction => Equals(instruction.operand, target) && instruction.opcode == OpCodes.Call).ToArray();
        if (calls.Length != 1) throw new InvalidOperationException("Unexpected online start suggestion route.");
        calls[0].operand = wrapper;
        var readStart = typeof(NetworkTools).GetMethod(nameof(NetworkTools.ReadStartRequest), BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        int store = Enumerable.Range(0, code.Count).Single(i => code[i].Calls(readStart)) + 1;
        // The instruction right after `ReadStartRequest` has to be the store into
        // `SteamManager.startParameters`, because the check below is inserted just in front of it.
        if (code[store].opcode != OpCodes.Stsfld || (code[store].operand as FieldInfo)?.Name != nameof(SteamManager.startParameters))
            throw new InvalidOperationException("Unexpected native start packet assignment.");
        // The label goes on the store before the insertion, so `brtrue` lands on the original
        // store. `Dup` keeps the packet on the stack for it; on refusal, `pop` drops the packet
        // and the method returns without storing it.
        var begin = generator.DefineLabel(); LabelInstruction(code[store], begin);
        code.InsertRange(store,
        [
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Call, typeof(AbilitySession).GetMethod(nameof(AllowIncomingOnlineStart), BindingFlags.NonPublic | BindingFlags.Static)),
            new CodeInstruction(OpCodes.Brtrue, begin),
            new CodeInstruction(OpCodes.Pop),
            new CodeInstruction(OpCodes.Ret)
        ]);
        return code;
    }
    internal static void LabelInstruction(CodeInstruction instruction, Label label)
        => ((List<Label>)typeof(CodeInstruction).GetField(nameof(CodeInstruction.labels)).GetValue(instruction)).Add(label);
    static bool AllowIncomingOnlineStart(StartRequestPacket packet)
    {
        return !GameLobby.isOnlineGame || GameLobby.isPlayingAReplay ||
            current?.onlineRoom.AllowIncomingNativeStart(packet) != false;
    }
    internal static IEnumerable<CodeInstruction> RouteOnlineFirstScene(IEnumerable<CodeInstruction> source)
    {
        var load = typeof(SceneManager).GetMethod(nameof(SceneManager.LoadScene), [typeof(string)]);
        var code = source.ToArray();
        code.Single(instruction => instruction.Calls(load)).operand = typeof(AbilitySession)
            .GetMethod(nameof(LoadOnlineFirstScene), BindingFlags.NonPublic | BindingFlags.Static);
        return code;
    }
    static void LoadOnlineFirstScene(string original)
    {
        // Without a committed arena owned by this session, the native scene name is loaded as
        // usual.
        if (!OwnsCommittedArena || current == null) { SceneManager.LoadScene(original); return; }
        var level = SteamManager.startParameters.currentLevel;
        current.onlineRoom.CommitFirstArena(level);
        // The level from the start packet is committed to the room and loaded by build index with
        // an offset of 6. For example, level 3 loads build index 9.
        SceneManager.LoadScene(level + 6);
    }
    static void OnlineMatchCatalog(ref NamedSpriteList __result)
    { if (OnlineSimulation && current?.catalog != null) __result = current.catalog; }
    static void KeepDraftIdsOffNativeLobby(ref int __3, ref int __4, ref int __5)
        => KeepStockNativeChoices(ref __3, ref __4, ref __5);
    static void KeepStockNativeChoices(ref int __0, ref int __1, ref int __2)
    {
        if (current?.onlineRoom.OwnsExpanded != true) return;
        // Any index outside the vanilla names becomes 1. With N vanilla names, both -1 and N map
        // to 1.
        static int Stock(int value) => value < 0 || value >= AbilitySnapshot.VanillaNames.Count ? 1 : value;
        __0 = Stock(__0); __1 = Stock(__1); __2 = Stock(__2);
    }
    internal static bool TryOnlineMatchColor(ulong player, out string id) { id = null; return current?.onlineRoom.TryMatchColor(player, out id) == true; }
    internal static byte OnlineAbilityIndex(string id)
    {
        // A `vanilla.` id is first mapped back to the vanilla name whose `AbilityId` matches it.
        // `First` throws if none matches.
        int? expanded = current?.layout?.IndexOf(id.StartsWith("vanilla.", StringComparison.Ordinal)
            ? AbilitySnapshot.VanillaNames.First(name => LocalMatchRules.AbilityId(name) == id) : id);
        // A missing layout, or a `-1` or `0` index, all give 1.
        return (byte)Math.Max(1, expanded ?? 1);
    }
    internal static Sprite OnlineDraftIcon(string id) => current?.catalog?.sprites[OnlineAbilityIndex(id)].sprite;
    internal static string OnlineAbilityName(int index)
    {
        // Returns null instead of throwing when the layout is missing or the index is out of
        // range.
        var names = current?.layout; return names == null || index < 0 || index >= names.Names.Count ? null : names.Names[index];
    }
    static void HandleStartSuggestion(bool requested)
    { var room = current?.onlineRoom; room?.Poll(true); if (room == null || !room.GovernsStart) CharacterSelectHandler_online.TryStartGame(requested); }
    static bool ValidateRules(CharacterSelectHandler __instance)
    {
        var session = current;
        if (!SafeLocal || session?.catalog == null || !session.rules.Installed || __instance.gameObject.scene.name != LocalScene) return true;
        // Returning false blocks the native start while the rules editor is open.
        if (session.rules.Editor?.Opened == true) return false;
        if (!CharacterSelectHandler.startButtonAvailable) return true;
        var draft = session.rules.EffectiveDraft;
        // An explicit empty map list is rejected, while a null map list means no map restriction.
        if (draft.Maps?.Count == 0) { session.rules.Editor?.ShowError("maps"); return false; }
        if (!session.AllowDraftStart(__instance)) return false;
        // With no draft restriction at all, the start is not checked further.
        if (draft.Abilities == null && draft.Maps == null && draft.RandomAbilities == null) return true;
        var names = session.layout.Names; int count = Settings.Get().NumberOfAbilities; var ids = new List<string>();
        foreach (var box in __instance.characterSelectBoxes)
        {
            if (box == null || box.menuState != CharSelectMenu.Ready) continue;
            var p = box.playerInit; var raw = new[] { p.ability0, p.ability1, p.ability2 };
            // Only ready boxes count, and only the first `NumberOfAbilities` slots, capped at
            // three. Slots holding 1 are skipped, and out-of-range indices become
            // `invalid-selection` so `Validate` reports them instead of throwing.
            for (int i = 0; i < count && i < raw.Length; i++) if (raw[i] != 1) ids.Add(raw[i] >= 0 && raw[i] < names.Count ? LocalMatchRules.AbilityId(names[raw[i]]) : "invalid-selection");
        }
        var issue = draft.Validate(session.rules.Abilities, session.rules.RotationMaps, ids, count, false);
        if (issue == null) return true;
        Log("match_rules_rejected reason=" + issue); session.rules.Editor?.ShowError(issue); return false;
    }
    static void PrepareGrid(AbilityGrid __instance)
    {
        var session = current;
        if (session == null || !SafeLocal || __instance.gameObject.scene.name != LocalScene ||
            SteamManager.instance == null || !SteamManager.instance.dlc.HasDLC()) return;
        // The first grid's entry prefab is kept and never overwritten.
        if (session.TrainingGridTile == null) session.TrainingGridTile = __instance.entryPrefab;
        try
        {
            var original = __instance.abilityIcons;
            // With Shift present, the grid must already list `Possession`, or the catalogue would
            // be built from an incomplete list.
            if (session.hasShift && original.IndexOf("Possession") < 0) throw new InvalidOperationException("Shift catalog is not ready.");
            session.PrepareCatalog(original);
            // The layout is the grid's names followed by the added definitions. With 30 grid names
            // and 4 definitions, the layout has 34 entries, and its first 30 must match the grid
            // in the same order.
            if (!original.sprites.Select(sprite => sprite.name)
                .SequenceEqual(session.layout.Names.Take(session.layout.Names.Count - session.definitions.Count), StringComparer.Ordinal))
                throw new InvalidOperationException("Grid and dependency catalog order differ.");
            // `TryAdd` records only the first original catalogue for a grid, so a repeat call
            // cannot record the replacement catalogue as the original.
            if (session.grids.TryAdd(__instance, original)) __instance.abilityIcons = session.catalog;
        }
        catch (Exception e) { session.report("abilities.dev", "grid_catalog_rejected", e); }
    }
    void PrepareCatalog(NamedSpriteList dependencyCatalog, bool online = false)
    {
        // The catalogue is built once per session; later calls return at once, whatever catalogue
        // they are given.
        if (catalog != null) return;
        bool admitted = online
            ? AbilityAdmission.AllowsOnlineCatalogue(onlineRoom.ExperimentEnabled, onlineRoom.TransportReady, GameLobby.isOnlineGame, GameLobby.isPlayingAReplay)
            : AbilityAdmission.AllowsLocalDevelopment(true, GameLobby.isOnlineGame, GameLobby.isPlayingAReplay);
        if (!admitted) throw new InvalidOperationException("Catalogue preparation is unavailable in this session.");
        var registry = new AbilityCatalog(new Core.ContentRegistry(false));
        // The combat settings are frozen before the definitions and the balance hash are read from
        // them.
        combat.Freeze();
        var created = CombatCatalog.Kinds.Select(kind => combat.Definition(kind)).ToList();
        foreach (var definition in created) registry.Register(definition);
        // The local balance hash combines each combat kind's own hash in `CombatCatalog.Kinds`
        // order.
        var localBalance = Core.CanonicalData.Hash("boplreborn.combat.match.v1", CombatCatalog.Kinds.Select(kind => combat.Get(kind).Hash(kind)));
        var snapshot = registry.Freeze();
        var nextLayout = new NativeAbilityLayout(dependencyCatalog.sprites.Select(sprite => sprite.name), snapshot, true);
        var nextLifetime = new AbilityDevelopmentRound(admitted, online);
        try
        {
            var prefabs = new Dictionary<string, (GameObject, Sprite)>(StringComparer.Ordinal);
            var marker = CombatArt.LoadTargetMarker(nextLifetime.Objects);
            // The `associatedGameObject` at catalogue index 2 serves as the vanilla object for
            // every created combat prefab.
            var vanilla = dependencyCatalog.sprites[2].associatedGameObject;
            foreach (var kind in CombatCatalog.Kinds) prefabs.Add(CombatBalance.Id(kind), combat.Create(kind, nextLifetime, vanilla, marker));
            var nextCatalog = NativeAbilityPool.BuildCatalogue(dependencyCatalog, snapshot, nextLifetime, id => prefabs[id], true);
            foreach (var definition in created) definitions.Add(definition.Id, definition);
            // Session fields are assigned only after the whole build succeeds, and `catalog` is
            // assigned last because the hooks use it as the ready flag.
            balanceHash = localBalance; lifetime = nextLifetime; layout = nextLayout;
            catalog = nextCatalog;
            Log($"catalog_ready index={layout.IndexOf(TestProjectileId)} count={layout.Names.Count} pager={(hasShift ? "shift" : "native")}");
        }
        catch { catalog = null; definitions.Clear(); hudSprites.Clear(); menuSprites.Clear(); nextLifetime.Dispose(); throw; }
    }
    void Attach(CharacterSelectHandler menu)
    {
        if (catalog == null) return;
        // Only boxes whose grid `PrepareGrid` recorded are swapped, and `TryAdd` keeps each
        // selector's first original catalogue.
        foreach (var box in menu.characterSelectBoxes)
            if (box != null && box.abilityGrid != null && grids.ContainsKey(box.abilityGrid))
                foreach (var selector in box.selectables.OfType<SelectAbility>())
                    if (selector != null) { selectors.TryAdd(selector, selector.abilityIcons); selector.abilityIcons = catalog; }
    }
    static IEnumerable<CodeInstruction> RouteLocalStart(IEnumerable<CodeInstruction> instructions)
    {
        var getter = AccessTools.PropertyGetter(typeof(SteamManager), nameof(SteamManager.abilityIcons));
        var selected = AccessTools.DeclaredMethod(typeof(AbilitySession), nameof(LocalCatalog));
        var code = instructions.ToList();
        var calls = code.Where(instruction => instruction.Calls(getter)).ToArray();
        if (calls.Length != 1) throw new InvalidOperationException("Local start catalog lookup was not unique.");
        // Changing the call to a static `call` makes the `SteamManager` instance already on the
        // stack the argument of `LocalCatalog`.
        calls[0].opcode = OpCodes.Call; calls[0].operand = selected;
        int firstScene = code.FindIndex(instruction => instruction.opcode == OpCodes.Ldstr && Equals(instruction.operand, "Level1"));
        var load = AccessTools.Method(typeof(SceneManager), nameof(SceneManager.LoadScene), [typeof(string)]);
        // The load must directly follow the `"Level1"` string, so the string is left in place and
        // becomes the argument of `LoadFirstScene`.
        if (firstScene < 0 || firstScene + 1 >= code.Count || !code[firstScene + 1].Calls(load))
            throw new InvalidOperationException("Local first scene lookup was not found.");
        code[firstScene + 1].operand = AccessTools.DeclaredMethod(typeof(LocalMatchRules), nameof(LocalMatchRules.LoadFirstScene));
        return code;
    }
    static IEnumerable<CodeInstruction> RouteShiftPool(IEnumerable<CodeInstruction> instructions)
    {
        var getter = AccessTools.PropertyGetter(typeof(SteamManager), nameof(SteamManager.abilityIcons));
        var code = instructions.ToList();
        var calls = code.Where(instruction => instruction.Calls(getter)).ToArray();
        if (calls.Length != 1) throw new InvalidOperationException("Unexpected Shift Random Pool catalog lookup.");
        // The getter call becomes a static `call`, so the `SteamManager` on the stack becomes the
        // argument of `LocalShiftPoolCatalog`.
        calls[0].opcode = OpCodes.Call;
        calls[0].operand = AccessTools.DeclaredMethod(typeof(AbilitySession), nameof(LocalShiftPoolCatalog));
        return code;
    }
    static NamedSpriteList LocalShiftPoolCatalog(SteamManager steam)
    {
        // The expanded catalogue is used during a match or in the local select scene. In every
        // other case the game's own ability icons are returned.
        var session = current; return SafeLocal && session?.catalog != null &&
            (session.match || SceneManager.GetActiveScene().name == LocalScene) ? session.catalog : steam.abilityIcons;
    }
}
