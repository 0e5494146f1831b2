/*
 * Uses Harmony hooks to show each player's saved personal color instead of the stock one in
 * character selection, online lobby portraits and avatar borders, and on slimes, trails, clones
 * and beams during a match. Initialize loads preferences, applies the team options from the config
 * and installs every hook. The static hook methods reach the live instance only through the active
 * field, so they do nothing before Initialize finishes or after Dispose. Picks flow from the
 * selection boxes through CosmeticPanel into LocalCosmeticSession, or through OnlinePalette when
 * online, and at spawn time into cloned materials and per-renderer property blocks. ReleaseMatch
 * undoes all of that match state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BoplFixedMath;
using BoplReborn.Abilities;
using BoplReborn.Core;
using BoplReborn.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BoplReborn.Cosmetics;

internal sealed class CosmeticsModule : IRebornModule, IDisposable
{
    /// <summary>
    /// Property ids are looked up once and shared by every paint path; Supports requires both
    /// properties on a material before any color is written to it.
    /// </summary>
    static readonly int MainColor = Shader.PropertyToID("_MainColor");
    static readonly int ShadowColor = Shader.PropertyToID("_ShadowColor");
    /// <summary>
    /// The instance the static Harmony callbacks act on. It is set at the end of Initialize, and
    /// Dispose clears it only if it still points to that instance.
    /// </summary>
    static CosmeticsModule active;
    /// <summary>
    /// Rectangle index of the local box in an online lobby. OwnOnlineColor reads Personal at this
    /// index, and any value outside Personal yields null.
    /// </summary>
    int onlineSlot;
    readonly Harmony harmony = new("boplreborn.cosmetics");
    readonly CosmeticPreferencesStore store;
    CosmeticPreferences preferences = new();
    readonly ConfigFile config;
    bool classicTeamDisplay;
    readonly OnlinePalette onlinePalette = new();
    readonly LocalCosmeticSession selection = new();
    readonly Action<string, string, Exception> report;
    /// <summary>
    /// Holds each renderer's property block as it was before the first paint, so ReleaseMatch can
    /// put it back; ApplyMatch drops entries whose renderer has been destroyed.
    /// </summary>
    readonly Dictionary<SpriteRenderer, MaterialPropertyBlock> originalBlocks = new();
    /// <summary>
    /// One scratch block reused for every paint. It is refilled from each renderer before use, so
    /// properties already on that renderer are kept.
    /// </summary>
    readonly MaterialPropertyBlock paintBlock = new();
    /// <summary>
    /// Cache of cloned materials. A change in player, stock material, color or stock index makes a
    /// new clone, and ReleaseMatch destroys them all.
    /// </summary>
    readonly Dictionary<(int Player, Material Template, uint Color, int? Source), Material> playerVisualMaterials = new();
    AccessTools.FieldRef<GameSessionHandler, SlimeController[]> slimes;
    Func<bool> allReady;
    CosmeticPanel panel;
    CosmeticHud hud;
    PlayerColors localVanillaColors;
    Func<SlimeController, bool> shiftDisguised;
    /// <summary>
    /// Greater than zero while SelectColor.UpdatePlayerInit runs, and MoveColor lets the stock code
    /// handle moves during that time. The decrement runs in a finalizer, so it still happens when
    /// the method throws.
    /// </summary>
    static int resolvingVanillaIndex;

    public string Id => "cosmetics.local";
    public int Order => 40;
    /// <summary>
    /// Every hook checks this, so nothing is recolored while a replay plays.
    /// </summary>
    internal static bool CanUse => !GameLobby.isPlayingAReplay;
    internal CosmeticPreferences Preferences => preferences;

    /// <summary>
    /// Adds the module only when the Cosmetics Enabled entry is true (the default); preferences are
    /// kept in a text file in the BepInEx config folder.
    /// </summary>
    internal static void AddEnabled(
        ICollection<IRebornModule> modules,
        ConfigFile config,
        Action<string, string, Exception> report)
    {
        if (config.Bind("Cosmetics", "Enabled", true,
            "Show expanded customization in character selection. Restart required.").Value)
        {
            modules.Add(new CosmeticsModule(
                config,
                new CosmeticPreferencesStore(Path.Combine(Paths.ConfigPath, "boplreborn.cosmetics-v1.txt")),
                report));
        }
    }

    CosmeticsModule(ConfigFile config, CosmeticPreferencesStore store, Action<string, string, Exception> report)
    {
        this.config = config;
        this.store = store;
        this.report = report;
    }

    public void Initialize()
    {
        // The catalog is only used for the sizes and hash in the log line at the end.
        ContentSnapshot catalog = Palette.CreateLocalCatalog();
        // When the stored file is invalid, Load still returns preferences and sets the flag, which
        // is reported below.
        preferences = store.Load(out bool invalid);
        preferences.RemoveCustomColors();
        // Runs after Load, so the config entries default to the saved values and then override
        // them.
        ApplyTeamOptions();
        if (invalid)
            report(Id, "preferences_invalid using_defaults=true", null);

        // Both private fields are read by reflection. A missing one throws out of Initialize
        // before active is set, so hooks already installed stay inert.
        slimes = AccessTools.FieldRefAccess<GameSessionHandler, SlimeController[]>("slimeControllers");
        FieldInfo readyField = AccessTools.DeclaredField(typeof(CharacterSelectHandler), "allReadyForMoreThanOneFrame")
            ?? throw new MissingFieldException(nameof(CharacterSelectHandler) + "." + nameof(CharacterSelectHandler.allReadyForMoreThanOneFrame));
        AccessTools.FieldRef<bool> ready = AccessTools.StaticFieldRefAccess<bool>(readyField);
        allReady = () => ready();

        Patch(typeof(CharacterSelectHandler), nameof(CharacterSelectHandler.Start), postfix: nameof(OnLocalSelect));
        Patch(typeof(CharacterSelectHandler_online), nameof(CharacterSelectHandler_online.Start), postfix: nameof(OnOnlineSelect));
        Patch(typeof(SteamManager), nameof(SteamManager.LeaveLobby), prefix: nameof(ForgetOnlineColors));
        Patch(typeof(CSBox_online), nameof(CSBox_online.Update), postfix: nameof(RefreshOnlinePreview));
        Patch(typeof(SteamFrame), nameof(SteamFrame.UpdateSquareColors), postfix: nameof(RefreshAvatarBorders), arguments: new[] { typeof(int) });
        Patch(typeof(CharacterSelectHandler), nameof(CharacterSelectHandler.Awake), postfix: nameof(OnLocalAwake));
        Patch(typeof(SelectColor), nameof(SelectColor.Move), prefix: nameof(MoveColor), arguments: new[] { typeof(bool) });
        Patch(typeof(SelectColor), nameof(SelectColor.Select), postfix: nameof(RefreshColor), arguments: new[] { typeof(int) });
        Patch(typeof(SelectColor), nameof(SelectColor.SetToPlayerChoices), postfix: nameof(RefreshColor), arguments: new[] { typeof(Player), typeof(int) });
        // UpdatePlayerInit takes PlayerInit by ref. A prefix and a finalizer bracket it so that
        // resolvingVanillaIndex stays balanced.
        MethodInfo vanillaIndex = AccessTools.DeclaredMethod(typeof(SelectColor), nameof(SelectColor.UpdatePlayerInit),
            new[] { typeof(PlayerInit).MakeByRefType(), typeof(int) })
            ?? throw new MissingMethodException(nameof(SelectColor) + "." + nameof(SelectColor.UpdatePlayerInit));
        harmony.Patch(vanillaIndex,
            prefix: new HarmonyMethod(typeof(CosmeticsModule), nameof(BeginVanillaIndex)),
            finalizer: new HarmonyMethod(typeof(CosmeticsModule), nameof(EndVanillaIndex)));
        MethodInfo shiftMaterial = AccessTools.DeclaredMethod(typeof(SlimeController), nameof(SlimeController.GetPlayerMaterial), Type.EmptyTypes)
            ?? throw new MissingMethodException(nameof(SlimeController) + "." + nameof(SlimeController.GetPlayerMaterial));
        // This prefix can replace the slime's material outright (see SelectPlayerMaterial).
        harmony.Patch(shiftMaterial, prefix: new HarmonyMethod(typeof(CosmeticsModule), nameof(SelectPlayerMaterial)));
        Patch(typeof(CharacterSelectBox), nameof(CharacterSelectBox.OnEnterSelect), postfix: nameof(RefreshSlot));
        Patch(typeof(CharacterSelectBox), nameof(CharacterSelectBox.OnEnterReady), postfix: nameof(RefreshSlot));
        Patch(typeof(CharacterSelectHandler), nameof(CharacterSelectHandler.TryStartGame_inner), prefix: nameof(BeforeLocalStart));
        // Each listed method gets the transpiler, which swaps every Player.Color getter call in
        // its body for PlayerVisualMaterial.
        PatchPlayerMaterial(typeof(CharacterStatsList), nameof(CharacterStatsList.OnEnable));
        PatchPlayerMaterial(typeof(AbilitySelectWinner), nameof(AbilitySelectWinner.SetPlayer), typeof(int));
        PatchPlayerMaterial(typeof(AbilitySelectController), nameof(AbilitySelectController.SetPlayer), typeof(int));
        PatchPlayerMaterial(typeof(AbilitySelectController), nameof(AbilitySelectController.Init), typeof(int));
        PatchPlayerMaterial(typeof(ColourCharacter), nameof(ColourCharacter.Start));
        PatchPlayerMaterial(typeof(SceneBoundArrowController), nameof(SceneBoundArrowController.Start));
        PatchPlayerMaterial(typeof(PlayerCollision), nameof(PlayerCollision.SpawnAbilityLessClone), typeof(Player), typeof(SlimeController), typeof(Vec2));
        PatchPlayerMaterial(typeof(PlayerCollision), nameof(PlayerCollision.SpawnClone), typeof(Player), typeof(SlimeController), typeof(Vec2));
        // The clone methods return SlimeController, so the return type is passed to get past the
        // check in Patch.
        Patch(typeof(PlayerCollision), nameof(PlayerCollision.SpawnAbilityLessClone), postfix: nameof(OnCloneCreated), arguments: new[] { typeof(Player), typeof(SlimeController), typeof(Vec2) }, returnType: typeof(SlimeController));
        Patch(typeof(PlayerCollision), nameof(PlayerCollision.SpawnClone), postfix: nameof(OnCloneCreated), arguments: new[] { typeof(Player), typeof(SlimeController), typeof(Vec2) }, returnType: typeof(SlimeController));
        PatchPlayerMaterial(typeof(MachoThrow2), nameof(MachoThrow2.OnEnterAbility));
        PatchPlayerMaterial(typeof(RevivePositionIndicator), nameof(RevivePositionIndicator.SetPlayerId), typeof(int));
        PatchPlayerMaterial(typeof(ReviveEffect), nameof(ReviveEffect.GetPlayerMaterial));
        PatchPlayerMaterial(typeof(TimeStop), nameof(TimeStop.GetPlayerMaterial));
        Patch(typeof(Beam), nameof(Beam.calcPlayerBeamColor), prefix: nameof(SelectBeamColors));
        Patch(typeof(HandleAbilitySelectUI), nameof(HandleAbilitySelectUI.Init), prefix: nameof(CaptureOnlineColors));
        Patch(typeof(GameSessionHandler), nameof(GameSessionHandler.SpawnPlayers), prefix: nameof(CaptureOnlineColors), postfix: nameof(AfterSpawn));
        Patch(typeof(SlimeTrailHandler), nameof(SlimeTrailHandler.Start), postfix: nameof(OnTrailStart));
        Patch(typeof(GameSessionHandler), nameof(GameSessionHandler.LeaveGame), prefix: nameof(BeforeLeave), arguments: new[] { typeof(bool), typeof(bool) });
        // Hooks for the optional plugin may fail without stopping the rest of the module.
        try { PatchShiftMaterials(); }
        catch (Exception error) { report(Id, "shift_appearance_unavailable", error); }
        // Set only after all required hooks are in place.
        active = this;
        report(Id, $"catalog size={Palette.Vanilla.Count + catalog.Added.Count} vanilla={Palette.Vanilla.Count} reborn={catalog.Added.Count} local_hash={catalog.Hash}", null);
        report(Id, "hooks_installed", null);
    }

    void ApplyTeamOptions()
    {
        // ClassicDisplay only sets the module field. OwnOnlineColor tests preferences.Classic,
        // which this entry does not change.
        classicTeamDisplay = config.Bind("Cosmetics.Teams", "ClassicDisplay", preferences.Classic,
            "Hide the ordinary Reborn team legend. Personal colors are kept. Restart required.").Value;
        preferences.Accessible = config.Bind("Cosmetics.Teams", "AccessibleSymbols", preferences.Accessible,
            "Show a high-contrast legend with team symbols. Restart required.").Value;
        // Four teams. Each entry is limited to 0 through Palette.Teams.Count - 1.
        int[] swatches = new int[4];
        for (int team = 0; team < swatches.Length; team++)
        {
            swatches[team] = config.Bind("Cosmetics.Teams", $"Team{team + 1}Swatch", preferences.TeamSwatches[team],
                new ConfigDescription("0 Red, 1 Blue, 2 Green, 3 Yellow, 4 Purple, 5 Orange, 6 Pink, 7 Cyan. Restart required.",
                    new AcceptableValueRange<int>(0, Palette.Teams.Count - 1))).Value;
        }
        // The mapping is taken only when all four are different. For {0, 1, 1, 3}, Distinct gives
        // 3 values, so the saved mapping is kept and the duplicate is reported.
        if (swatches.Distinct().Count() == swatches.Length)
            Array.Copy(swatches, preferences.TeamSwatches, swatches.Length);
        else
            report(Id, "duplicate_team_swatches using_saved_mapping=true", null);
    }

    /// <summary>
    /// Finds the declared method with exactly the given arguments (none when null) and requires the
    /// return type to match (void by default), so a changed game signature fails loudly instead of
    /// patching the wrong overload.
    /// </summary>
    void Patch(
        Type type,
        string method,
        string prefix = null,
        string postfix = null,
        Type[] arguments = null,
        Type returnType = null)
    {
        // MissingMethodException propagates out of Initialize.
        MethodInfo original = AccessTools.DeclaredMethod(type, method, arguments ?? Type.EmptyTypes)
            ?? throw new MissingMethodException(type.Name, method);
        if (original.ReturnType != (returnType ?? typeof(void)))
            throw new InvalidOperationException("Unexpected cosmetic hook signature: " + original.Name);
        harmony.Patch(original,
            prefix: prefix == null ? null : new HarmonyMethod(typeof(CosmeticsModule), prefix),
            postfix: postfix == null ? null : new HarmonyMethod(typeof(CosmeticsModule), postfix));
    }

    /// <summary>
    /// Unlike Patch, this does not check the return type, because a transpiler works for any
    /// signature.
    /// </summary>
    void PatchPlayerMaterial(Type type, string method, params Type[] arguments)
    {
        MethodInfo original = AccessTools.DeclaredMethod(type, method, arguments)
            ?? throw new MissingMethodException(type.Name, method);
        harmony.Patch(original, transpiler: new HarmonyMethod(typeof(CosmeticsModule), nameof(RoutePlayerMaterials)));
    }

    /// <summary>
    /// Only logs the scene name, for diagnostics.
    /// </summary>
    static void OnLocalAwake(CharacterSelectHandler __instance)
    {
        CosmeticsModule module = active;
        if (module == null)
            return;
        module.report(module.Id, "local_awake scene=" + SceneManager.GetActiveScene().name, null);
    }

    /// <summary>
    /// Logs the box count as -1 when the array is null, then attaches with an empty array in that
    /// case.
    /// </summary>
    static void OnLocalSelect(CharacterSelectHandler __instance)
    {
        CosmeticsModule module = active;
        if (module == null)
            return;
        module.report(module.Id,
            $"local_select canUse={CanUse} online={GameLobby.isOnlineGame} replay={GameLobby.isPlayingAReplay} boxes={__instance.characterSelectBoxes?.Length ?? -1}", null);
        Attach(__instance, __instance.characterSelectBoxes ?? Array.Empty<CharacterSelectBox>());
    }

    static void OnOnlineSelect(CharacterSelectHandler_online __instance)
    {
        CosmeticsModule module = active;
        CharacterSelectBox box = __instance.characterSelectBox;
        if (module == null || !CanUse || box == null)
            return;
        // Recorded before Attach and publishing, so OwnOnlineColor reads the right Personal entry.
        module.onlineSlot = box.RectangleIndex;
        Attach(__instance, new[] { box });
        module.Run(() =>
        {
            SelectColor selector = box.selectables.OfType<SelectColor>().FirstOrDefault();
            if (selector != null)
                module.panel?.RefreshInline(selector);
            module.PublishOnlineColor();
        });
    }

    /// <summary>
    /// Publishes even when OwnOnlineColor is null, for example in classic mode or with an
    /// out-of-range slot.
    /// </summary>
    internal void PublishOnlineColor()
    {
        if (!GameLobby.isOnlineGame || !CanUse)
            return;
        onlinePalette.Publish(OwnOnlineColor());
    }

    /// <summary>
    /// Online, a preset color token from the local preferences or the palette wins. Otherwise the
    /// portrait material's main color is used, or the image color when that property is missing.
    /// </summary>
    internal static Color LobbyPortraitColor(ulong member, Image portrait)
    {
        CosmeticsModule module = active;
        if (module != null && GameLobby.isOnlineGame && CanUse)
        {
            module.onlinePalette.Read();
            // The local member's color comes from its own preferences rather than the shared
            // palette.
            string chosen = member == (ulong)Steamworks.SteamClient.SteamId ? module.OwnOnlineColor() : module.onlinePalette.Choice(member);
            if (OnlineColorToken.TryPreset(chosen, out uint color))
                return ToColor(color);
        }
        Material material = portrait.material;
        return material != null && material.HasProperty(MainColor) ? material.GetColor(MainColor) : portrait.color;
    }

    string OwnOnlineColor() =>
        onlineSlot >= 0 && onlineSlot < preferences.Personal.Length && !preferences.Classic ? preferences.Personal[onlineSlot] : null;

    /// <summary>
    /// Returns one entry per player and leaves every entry null when the module is inactive or a
    /// replay is playing. It publishes first and forces a read, so the local choice and the latest
    /// remote choices are both current.
    /// </summary>
    internal static string[] SampleOnlineColors(ulong[] players)
    {
        string[] colors = new string[players.Length];
        CosmeticsModule module = active;
        if (module == null || !CanUse)
            return colors;
        module.PublishOnlineColor();
        module.onlinePalette.Read(force: true);
        ulong localPlayer = (ulong)Steamworks.SteamClient.SteamId;
        for (int index = 0; index < players.Length; index++)
            colors[index] = players[index] == localPlayer ? module.OwnOnlineColor() : module.onlinePalette.Choice(players[index]);
        return colors;
    }

    /// <summary>
    /// The palette is cleared on every lobby exit, but match state is released only when leaving an
    /// online game.
    /// </summary>
    static void ForgetOnlineColors()
    {
        CosmeticsModule module = active;
        module?.Run(module.onlinePalette.Clear);
        if (GameLobby.isOnlineGame)
            module?.Run(module.ReleaseMatch);
    }

    static void RefreshOnlinePreview(CSBox_online __instance)
    {
        CosmeticsModule module = active;
        if (module == null || !GameLobby.isOnlineGame || !CanUse)
            return;
        // Called every frame through CSBox_online.Update, so errors are reported once and not on
        // every frame.
        try { module.onlinePalette.Preview(__instance); }
        catch (Exception error) { module.onlinePalette.ReportOnce(error, module.report); }
    }

    /// <summary>
    /// Double and triple underscore names are Harmony injections: __0 is the first argument and the
    /// rest are private fields of SteamFrame.
    /// </summary>
    static void RefreshAvatarBorders(
        int __0,
        SteamFrameButton ___SelfSquare,
        List<SteamFrameButton> ___squares,
        SteamManager ___steamState)
    {
        CosmeticsModule module = active;
        if (module == null || !GameLobby.isOnlineGame || !CanUse || !Steamworks.SteamClient.IsValid || ___steamState == null)
            return;
        try
        {
            OnlinePalette palette = module.onlinePalette;
            palette.Read();
            palette.PaintAvatarBorder(___SelfSquare?.image, module.OwnOnlineColor());
            List<SteamConnection> players = ___steamState.connectedPlayers;
            // With __0 = 3, two connected players and four squares, friendCount is 2: squares 0
            // and 1 get those players' choices and squares 2 and 3 get null.
            int friendCount = Math.Min(__0, players.Count);
            for (int index = 0; index < ___squares.Count; index++)
            {
                string choice = index < friendCount && players[index].hasAvatar
                    ? palette.Choice((ulong)players[index].id)
                    : null;
                palette.PaintAvatarBorder(___squares[index]?.image, choice);
            }
        }
        catch (Exception error) { module.onlinePalette.ReportOnce(error, module.report); }
    }

    /// <summary>
    /// Runs before ability select and before spawning, so the session is built from fresh online
    /// choices.
    /// </summary>
    static void CaptureOnlineColors()
    {
        CosmeticsModule module = active;
        if (module == null || !GameLobby.isOnlineGame || !CanUse)
            return;
        module.Run(() =>
        {
            module.PublishOnlineColor();
            module.onlinePalette.Read(force: true);
            List<Player> players = PlayerHandler.Get()?.PlayerList();
            if (players == null)
                return;
            // For each player the match color from AbilitySession wins when TryOnlineMatchColor
            // succeeds, even if it is null. Otherwise the local player uses its own choice and
            // others use the palette. A null result becomes an empty string.
            module.selection.BeginOnline(players.Select(player =>
                (player.Id, AbilitySession.TryOnlineMatchColor(player.steamId, out string arsenal)
                        ? arsenal ?? ""
                        : (player.IsLocalPlayer ? module.OwnOnlineColor() : module.onlinePalette.Choice(player.steamId)) ?? "")));
        });
    }

    static void Attach(MonoBehaviour host, CharacterSelectBox[] boxes)
    {
        CosmeticsModule module = active;
        if (module == null || !CanUse)
            return;
        CharacterSelectBox[] valid = (boxes ?? Array.Empty<CharacterSelectBox>()).Where(box => box != null).ToArray();
        // Vanilla colors are taken from the first SelectColor found across all given boxes; null
        // when none has one.
        PlayerColors source = valid.SelectMany(box => box.selectables).OfType<SelectColor>().Select(sel => sel.playerColors).FirstOrDefault();
        // When the panel is already on this host, only the vanilla color table is refreshed and
        // the panel is kept.
        if (module.panel != null && module.panel.gameObject == host.gameObject)
        {
            module.Run(() =>
            {
                if (source != null)
                    module.localVanillaColors = source;
            });
            return;
        }
        module.Run(() =>
        {
            // A new host drops any match state and the old panel before a fresh panel is set up on
            // the host.
            module.ReleaseMatch();
            if (module.panel != null)
            {
                module.panel.Remove();
                UnityEngine.Object.Destroy(module.panel);
            }
            module.localVanillaColors = source;
            module.panel = host.gameObject.AddComponent<CosmeticPanel>();
            module.panel.Setup(module);
            module.report(module.Id, "editor_attached", null);
        });
    }

    /// <summary>
    /// Returning false skips the stock SelectColor.Move; the stock code runs whenever the panel
    /// does not handle the move.
    /// </summary>
    static bool MoveColor(SelectColor __instance, bool __0)
    {
        CosmeticsModule module = active;
        if (module == null || !CanUse || resolvingVanillaIndex > 0)
            return true;
        // The panel is created on demand from the selector's own box if no select screen attached
        // it yet.
        if (module.panel == null && __instance.csb != null)
            Attach(__instance.csb, new[] { __instance.csb });
        CosmeticPanel editor = module.panel;
        if (editor == null)
            return true;

        bool handled = false;
        module.Run(() =>
        {
            CharacterSelectBox box = __instance.csb;
            handled = editor.MoveColor(__instance, __0);
            if (!handled)
                return;
            // A handled move is saved right away. Online, the slot is re-read from the box and the
            // color is published again.
            editor.SaveInlinePicks();
            if (GameLobby.isOnlineGame && box != null)
            {
                module.onlineSlot = box.RectangleIndex;
                module.PublishOnlineColor();
            }
        });
        return !handled;
    }

    static void RefreshColor(SelectColor __instance)
    {
        CosmeticsModule module = active;
        if (module == null || !CanUse)
            return;
        // Skips selectors whose index is outside their color table.
        if (__instance.selectedIndex < 0 || __instance.playerColors == null || __instance.selectedIndex >= __instance.playerColors.Length)
            return;
        if (module.panel == null && __instance.csb != null)
            Attach(__instance.csb, new[] { __instance.csb });
        if (module.panel != null)
            module.Run(() => module.panel.RefreshInline(__instance));
    }

    /// <summary>
    /// Runs when a box enters select or ready so the inline color display matches the selector.
    /// </summary>
    static void RefreshSlot(CharacterSelectBox __instance)
    {
        CosmeticsModule module = active;
        if (module == null || !CanUse)
            return;
        if (module.panel == null)
            Attach(__instance, new[] { __instance });
        if (module.panel == null)
            return;
        module.Run(() =>
        {
            SelectColor selector = __instance.selectables.OfType<SelectColor>().FirstOrDefault();
            if (selector != null)
                module.panel.RefreshInline(selector);
        });
    }

    static void BeginVanillaIndex() => resolvingVanillaIndex++;
    static void EndVanillaIndex() => resolvingVanillaIndex--;

    /// <summary>
    /// Always returns true, so the stock start runs. The session is recorded only for local games
    /// where the start button is available and all players are ready.
    /// </summary>
    static bool BeforeLocalStart(CharacterSelectHandler __instance)
    {
        CosmeticsModule module = active;
        if (module == null || !CanUse || GameLobby.isOnlineGame)
            return true;
        module.Run(() =>
        {
            if (!CharacterSelectHandler.startButtonAvailable || !module.allReady())
                return;
            // Players are numbered 1, 2, … in the order of Ready boxes, before the range filter,
            // so an out-of-range box still uses up a number. Ready boxes at rectangles 2 and 0
            // give (1, 2) and (2, 0).
            var players = __instance.characterSelectBoxes
                .Where(box => box != null && box.menuState == CharSelectMenu.Ready)
                .Select((box, index) => (index + 1, box.RectangleIndex))
                .Where(item => item.Item2 >= 0 && item.Item2 < 4);
            // Inline picks are saved before Begin reads the preferences; the players query is lazy
            // and is enumerated only inside Begin.
            module.panel?.SaveInlinePicks();
            module.selection.Begin(players, module.preferences);
        });
        return true;
    }

    /// <summary>
    /// Paints the spawned slimes only when a session was recorded at start.
    /// </summary>
    static void AfterSpawn(GameSessionHandler __instance)
    {
        CosmeticsModule module = active;
        if (module == null || !CanUse || !module.selection.Active)
            return;
        module.Run(() => module.ApplyMatch(__instance));
    }

    static void OnTrailStart(SlimeTrailHandler __instance)
    {
        CosmeticsModule module = active;
        if (module == null || !CanUse || !module.selection.Active)
            return;
        module.Run(() => module.PaintTrails(__instance));
    }

    /// <summary>
    /// Null when there is no stock index, no captured color table, or an index past its end.
    /// </summary>
    Material VanillaSource(int? index) =>
        index.HasValue && localVanillaColors != null && index.Value < localVanillaColors.Length
            ? localVanillaColors[index.Value].playerMaterial : null;

    /// <summary>
    /// The replacement is static, takes Player and returns Material, so it uses the same stack as
    /// the instance getter; changing the opcode to Call turns a callvirt into a direct call.
    /// </summary>
    static IEnumerable<CodeInstruction> RoutePlayerMaterials(IEnumerable<CodeInstruction> source)
    {
        MethodInfo getter = typeof(Player).GetProperty(nameof(Player.Color)).GetMethod;
        MethodInfo replacement = typeof(CosmeticsModule).GetMethod(nameof(PlayerVisualMaterial), BindingFlags.Static | BindingFlags.NonPublic);
        foreach (CodeInstruction instruction in source)
        {
            if (instruction.Calls(getter))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }

    static Material PlayerVisualMaterial(Player player) => VisualMaterialFor(player.Id, player.Color);

    /// <summary>
    /// Returns the stock material when the module is inactive, the material lacks the color
    /// properties, or the player has no choice. A choice with a stock index also needs that stock
    /// material to support the properties.
    /// </summary>
    internal static Material VisualMaterialFor(int player, Material vanilla)
    {
        CosmeticsModule module = active;
        if (module == null || !Supports(vanilla) || !TryPlayerColor(player, out var choice))
            return vanilla;
        Material source = module.VanillaSource(choice.Source);
        if (choice.Source != null && !Supports(source))
            return vanilla;
        // For player 2 choosing 0x3366CC with no stock index, the key is (2, vanilla, 0x3366CC,
        // null): the first call clones and later calls reuse the clone.
        var key = (player, vanilla, choice.Color, choice.Source);
        // Also checks for null because a destroyed Unity material compares equal to null while its
        // key stays in the cache.
        if (module.playerVisualMaterials.TryGetValue(key, out Material material) && material != null)
            return material;
        // A clone, so the stock material shared with other objects is never changed.
        material = new(vanilla);
        var (main, shadow) = Shades(vanilla, choice.Color, source);
        material.SetColor(MainColor, main);
        material.SetColor(ShadowColor, shadow);
        module.playerVisualMaterials[key] = material;
        return material;
    }

    /// <summary>
    /// __0 is the original player. The same material coming back means no personal color applies,
    /// so the clone is left as is.
    /// </summary>
    static void OnCloneCreated(Player __0, SlimeController __result)
    {
        CosmeticsModule module = active;
        if (module == null || !CanUse || __result == null)
            return;
        Material vanilla = __0.Color;
        Material personal = VisualMaterialFor(__0.Id, vanilla);
        if (personal == vanilla)
            return;
        SpriteRenderer sprite = __result.GetPlayerSprite();
        if (sprite != null)
            sprite.sharedMaterial = personal;
        // Inactive children are included so a hidden trail is painted too.
        SlimeTrailHandler trail = __result.GetComponentInChildren<SlimeTrailHandler>(true);
        if (trail != null)
            module.PaintTrails(trail);
    }

    void PatchShiftMaterials()
    {
        // Runs only when the plugin with this id is loaded at exactly version 1.6.0. Each type or
        // method that cannot be found is skipped on its own.
        if (!Chainloader.PluginInfos.TryGetValue("local.boplarsenal.possession", out PluginInfo info) || info.Instance == null || info.Metadata.Version != new Version(1, 6, 0))
            return;
        Assembly assembly = info.Instance.GetType().Assembly;
        MethodInfo method = AccessTools.DeclaredMethod(assembly.GetType("BoplArsenal.ChameleonState"), "IsDisguised", new[] { typeof(SlimeController) });
        // Kept for SelectPlayerMaterial and SelectBeamColors, which leave a disguised slime's
        // stock look alone.
        if (method != null)
            shiftDisguised = (Func<SlimeController, bool>)method.CreateDelegate(typeof(Func<SlimeController, bool>));
        Type living = assembly.GetType("BoplArsenal.LivingStatus");
        if (living != null)
            PatchPlayerMaterial(living, "Awaken", typeof(GameObject), typeof(Fix), typeof(int));
        Type placed = assembly.GetType("BoplArsenal.PlacedGadget");
        if (placed != null)
        foreach (string name in new[] { "FireArea", "Duplicate" })
        {
            MethodInfo target = AccessTools.DeclaredMethod(placed, name);
            if (target is not null)
                harmony.Patch(target, transpiler: new HarmonyMethod(typeof(CosmeticsModule), nameof(RoutePlayerMaterials)));
        }
    }

    static bool TryPlayerColor(int player, out (uint Color, int? Source) choice)
    {
        choice = default;
        // False whenever the module is inactive, a replay plays, or the session has no choice for
        // this player.
        return active != null && CanUse && active.selection.TryChoice(player, false, false, out choice);
    }

    /// <summary>
    /// Returning false replaces GetPlayerMaterial's result. The stock method runs when there is no
    /// choice, the slime is disguised, the player is missing, or its material lacks the properties.
    /// </summary>
    static bool SelectPlayerMaterial(SlimeController __instance, ref Material __result)
    {
        if (!TryPlayerColor(__instance.playerNumber, out _) || (active?.shiftDisguised?.Invoke(__instance) ?? false))
            return true;
        Player player = PlayerHandler.Get()?.GetPlayer(__instance.playerNumber);
        if (player == null || !Supports(player.Color))
            return true;
        __result = PlayerVisualMaterial(player);
        return false;
    }

    static bool SelectBeamColors(PlayerInfo ___playerInfo,
        ref DetPhysics.BeamColors ___playerBeamColor,
        SpriteRenderer ___preGlowRen,
        SpriteRenderer ___preGlowRen_refl)
    {
        // Beams are recolored only for choices without a stock index; choices that reuse a stock
        // color keep the stock beam.
        if (!TryPlayerColor(___playerInfo.playerId, out var choice) || choice.Source != null ||
            (___playerInfo.slimeController != null && (active?.shiftDisguised?.Invoke(___playerInfo.slimeController) ?? false)))
            return true;
        ___playerBeamColor = OwnerBeamColors.For(choice.Color);
        // Both glow renderers take the red field of the computed beam colors.
        ___preGlowRen.color = ___playerBeamColor.red;
        ___preGlowRen_refl.color = ___playerBeamColor.red;
        return false;
    }

    /// <summary>
    /// Only child renderers tagged or named SlimeTrailBlob are painted. Each one's original block
    /// is stored once, before its first paint, for ReleaseMatch.
    /// </summary>
    void PaintTrails(SlimeTrailHandler trail)
    {
        var slime = trail.GetComponentInParent<SlimeController>();
        if (slime == null || !selection.TryChoice(slime.playerNumber, false, false, out var choice))
            return;
        Material source = VanillaSource(choice.Source);
        if (choice.Source != null && !Supports(source))
            return;
        foreach (var renderer in trail.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (renderer == null || renderer.sharedMaterial == null || !Supports(renderer.sharedMaterial))
                continue;
            if (!renderer.CompareTag("SlimeTrailBlob") && renderer.name != "SlimeTrailBlob")
                continue;
            if (!originalBlocks.TryGetValue(renderer, out MaterialPropertyBlock original))
            {
                original = new();
                renderer.GetPropertyBlock(original);
                originalBlocks.Add(renderer, original);
            }
            // The current block is read first so the two color writes keep the renderer's other
            // properties.
            renderer.GetPropertyBlock(paintBlock);
            Material material = renderer.sharedMaterial;
            if (material == null)
                continue;
            var (main, shadow) = Shades(material, choice.Color, source);
            paintBlock.SetColor(MainColor, main);
            paintBlock.SetColor(ShadowColor, shadow);
            renderer.SetPropertyBlock(paintBlock);
        }
    }

    static void BeforeLeave() => active?.Run(active.ReleaseMatch);

    /// <summary>
    /// The same per-renderer painting as PaintTrails, applied to every slime the handler holds.
    /// </summary>
    void ApplyMatch(GameSessionHandler handler)
    {
        // Unity objects destroyed with their scene compare equal to null and are removed before
        // new entries are added.
        foreach (var key in originalBlocks.Keys.Where(renderer => renderer == null).ToArray())
            originalBlocks.Remove(key);
        // The team legend goes with each level's scene, so it is built again here; ClassicDisplay hides it.
        if (hud == null && !classicTeamDisplay)
            hud = CosmeticHud.Show(preferences);
        if (slimes == null || handler == null)
            return;
        // The private slime array is read through the field ref captured in Initialize.
        SlimeController[] controllers = slimes(handler);
        if (controllers == null)
            return;
        foreach (var slime in controllers)
        {
            if (slime == null || !selection.TryChoice(slime.playerNumber, false, false, out var choice))
                continue;
            Material source = VanillaSource(choice.Source);
            if (choice.Source != null && !Supports(source))
                continue;
            foreach (var renderer in Targets(slime))
            {
                if (renderer == null || renderer.sharedMaterial == null || !Supports(renderer.sharedMaterial))
                    continue;
                if (!originalBlocks.TryGetValue(renderer, out MaterialPropertyBlock original))
                {
                    original = new();
                    renderer.GetPropertyBlock(original);
                    originalBlocks.Add(renderer, original);
                }
                renderer.GetPropertyBlock(paintBlock);
                Material material = renderer.sharedMaterial;
                if (material == null)
                    continue;
                var (main, shadow) = Shades(material, choice.Color, source);
                paintBlock.SetColor(MainColor, main);
                paintBlock.SetColor(ShadowColor, shadow);
                renderer.SetPropertyBlock(paintBlock);
            }
        }
    }

    /// <summary>
    /// The main sprite comes first, then every trail blob child, including inactive ones, with none
    /// listed twice.
    /// </summary>
    static IEnumerable<SpriteRenderer> Targets(SlimeController slime)
    {
        var targets = new List<SpriteRenderer>();
        if (slime == null)
            return targets;
        SpriteRenderer primary = slime.GetPlayerSprite();
        if (primary != null)
            targets.Add(primary);
        foreach (var renderer in slime.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (renderer == null || targets.Contains(renderer))
                continue;
            if (renderer.CompareTag("SlimeTrailBlob") || renderer.name == "SlimeTrailBlob")
                targets.Add(renderer);
        }
        return targets;
    }

    internal static bool Supports(Material material) =>
        material != null && material.HasProperty(MainColor) && material.HasProperty(ShadowColor);

    /// <summary>
    /// Without a source, shadow is the chosen color and main is that color moved 26% toward (0.36,
    /// 0.30, 0.32); with a source, both stock colors are copied. The alphas always come from the
    /// target material. For 0xFF0000, shadow is (1, 0, 0) and main is (0.8336, 0.078, 0.0832).
    /// </summary>
    static (Color Main, Color Shadow) Shades(Material material, uint rgb, Material source = null)
    {
        Color shadow = source == null ? ToColor(rgb) : source.GetColor(ShadowColor);
        Color main = source == null ? Color.Lerp(shadow, new(0.36f, 0.30f, 0.32f), 0.26f) : source.GetColor(MainColor);
        if (material.HasProperty(MainColor))
            main.a = material.GetColor(MainColor).a;
        if (material.HasProperty(ShadowColor))
            shadow.a = material.GetColor(ShadowColor).a;
        return (main, shadow);
    }

    /// <summary>
    /// Only the low 24 bits are used. For 0x3366CC the channels are bytes 0x33, 0x66 and 0xCC, with
    /// alpha 255, and higher bits are lost in the byte casts.
    /// </summary>
    internal static Color ToColor(uint rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

    /// <summary>
    /// Writes straight onto the given material rather than a clone, so every user of that material
    /// shows the preview.
    /// </summary>
    internal static void PaintPreview(Material material, uint rgb)
    {
        var (main, shadow) = Shades(material, rgb);
        material.SetColor(MainColor, main);
        material.SetColor(ShadowColor, shadow);
    }

    /// <summary>
    /// Preferences are replaced only after the store write succeeds. IO and access errors return
    /// false, and any other exception reaches the caller.
    /// </summary>
    internal bool Save(CosmeticPreferences value)
    {
        try
        {
            store.Save(value);
            preferences = value;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            report(Id, "preferences_write_failed", error);
            return false;
        }
    }

    /// <summary>
    /// Every exception is reported and not rethrown, so a failing cosmetic step does not abort the
    /// patched game method that called it.
    /// </summary>
    void Run(Action action)
    {
        try { action(); }
        catch (Exception error) { report(Id, "runtime_error", error); }
    }

    void ReleaseMatch()
    {
        // The session is cleared first, so later lookups find no choice while cloned materials are
        // being destroyed.
        selection.Clear();
        foreach (Material material in playerVisualMaterials.Values)
        {
            if (material != null)
                UnityEngine.Object.Destroy(material);
        }
        playerVisualMaterials.Clear();
        localVanillaColors = null;
        // Restores each live renderer's block as it was before the first paint.
        foreach (var (renderer, block) in originalBlocks)
        {
            if (renderer != null)
                renderer.SetPropertyBlock(block);
        }
        originalBlocks.Clear();
        if (hud != null)
        {
            // Destroy takes effect later in the frame, so the legend is disabled at once and the
            // field is cleared for ApplyMatch to rebuild.
            hud.enabled = false;
            UnityEngine.Object.Destroy(hud);
            hud = null;
        }
    }

    /// <summary>
    /// Clears online and match state only during a replay or on the main menu scene; in every other
    /// scene the state is kept.
    /// </summary>
    public void ClearSession()
    {
        if (!CanUse || SceneManager.GetActiveScene().name == "MainMenu")
        {
            onlinePalette.Clear();
            ReleaseMatch();
        }
    }

    public void Dispose()
    {
        // Cleared first so the static hooks stop acting on this instance while it is torn down.
        if (ReferenceEquals(active, this))
            active = null;
        try { harmony.UnpatchSelf(); }
        finally
        {
            onlinePalette.Clear();
            ReleaseMatch();
            if (panel != null)
            {
                panel.Remove();
                UnityEngine.Object.Destroy(panel);
            }
        }
    }
}
