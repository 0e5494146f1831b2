/*
 * Runs the Draft mode's turn-based bans and picks in the character-select lobby, tears down
 * per-round and per-session ability state on scene changes and on disposal, turns environmental
 * deaths into forced blast-zone deaths while the arena is protected, and exposes helpers for
 * training mode. AllowDraftStart holds the first start and builds a DraftTurn in the shared draft
 * field. UpdateDraft then runs each frame: it plays bot turns and counts down human turns, while
 * AcceptDraftPick and FinishDraftPick gate a human's grid choice before AdvanceDraft moves the
 * turn on. Once the draft is complete, UpdateDraft calls TryStartGame again. ClearDraft drops the
 * turn whenever a seat changes or a step fails, and bot picks are frozen and later applied once to
 * the players appended for bots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BoplReborn.Abilities;
using BoplReborn.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BoplReborn.Abilities {
sealed partial class AbilitySession : IDisposable {
    /// <summary>
    /// Disposes, retires or ends every tracked actor and empties each collection, so nothing from
    /// the last round survives into the next one.
    /// </summary>
    private void ClearActors() {
        CombatArt.ClearCues();
        foreach(var conveyor in conveyors) conveyor.Dispose();
        conveyors.Clear();
        foreach(var mirror in mirrors) mirror.Dispose();
        mirrors.Clear();
        mirrorReflections.Clear();
        expiredReflections.Clear();
        // Decoys, effects and balls are walked over array copies, so the loop still completes if
        // Retire or End changes the list it came from.
        foreach(var decoy in decoys.ToArray())
            if(decoy != null) decoy.Retire();
        decoys.Clear();
        // Each form is taken off the end of the list before EndRound runs, so EndRound never sees
        // the form still listed.
        while(forms.Count > 0) {
            var index = forms.Count - 1;
            var form = forms[index];
            forms.RemoveAt(index);
            if(form != null) form.EndRound();
        }
        ballastLeased.Clear();
        foreach(var status in statuses)
            status.Dispose();
        statuses.Clear();
        foreach(var siphon in siphons)
            siphon.Dispose();
        siphons.Clear();
        foreach(var debt in debts)
            debt.Dispose();
        debts.Clear();
        foreach(var hinge in hinges)
            hinge.Dispose();
        hinges.Clear();
        brakeConfirmations.Clear();
        ballastProof.Clear();
        foreach(var tether in momentum)
            tether.Dispose();
        momentum.Clear();
        foreach(var tether in springs)
            tether.Dispose();
        springs.Clear();
        foreach(var effect in effects.ToArray())
            if(effect != null) effect.End(false, "released_or_interrupted");
        effects.Clear();
        foreach(var ball in balls.ToArray())
            if(ball != null) ball.Retire("round_cleanup");
        balls.Clear();
    }

    /// <summary>
    /// Null keys are dropped first because a destroyed Unity object compares equal to null, and
    /// selectors or grids from the unloaded scene would otherwise linger as dead entries.
    /// </summary>
    void SceneChanged(Scene previous, Scene next) {
        arenaPerformance.Reset();
        onlineRoom.TraceScene(next.name, next.buildIndex);
        changingTrainingArena = false;
        foreach(var item in selectors.Keys.Where(key => key == null).ToArray())
            selectors.Remove(item);
        foreach(var item in grids.Where(pair => pair.Key == null).ToArray())
            grids.Remove(item.Key);
        ClearDraft();
        if(next.name == LocalScene) {
            ClearTrainingArtwork();
            trainingLoadout.Clear();
            match = false;
            candidates = null;
            rules.Clear();
            // A match's end loads no level after it, so its round state is cleared here.
            ResetModeRound();
            return;
        }
        // && binds tighter than ||, so a full Reset happens when none of SafeLocal,
        // OnlineSimulation or OwnsCommittedArena holds, and also on any return to the main menu or
        // the online character select.
        if(!SafeLocal && !OnlineSimulation && !OwnsCommittedArena || next.name == "MainMenu" || next.name == "ChSelect_online")
            Reset();
    }

    /// <summary>
    /// Returns the game to its vanilla state: it gives each selector back its original icons, swaps
    /// reborn abilities held by players for the native Random tile, then drops the catalog,
    /// sprites, hashes and lifetime.
    /// </summary>
    void Reset() {
        botDraftLoadouts = null;
        trainingLoadout.Clear();
        rules.Clear();
        ClearDraft();
        ResetModeRound();
        ClearTrainingArtwork();
        match = false;
        candidates = null;
        ClearActors();
        foreach(var item in selectors)
            if(item.Key != null) {
                // A selection beyond the original sprite list would point past the vanilla icons,
                // so it falls back to index 1, the native Random tile.
                if(item.Key.SelectedIndex >= item.Value.sprites.Count)
                    item.Key.Select(1);
                item.Key.abilityIcons = item.Value;
            }
        selectors.Clear();
        grids.Clear();
        if(catalog != null) {
            var players = PlayerHandler.Get();
            if(players != null) {
                // Both the chosen and the current ability lists are rewritten, and the matching
                // HUD icon is rewritten only where that index exists, so no player keeps an object
                // from the catalog that is about to be cleared.
                var vanilla = catalog.sprites[1];
                foreach(var player in players.PlayerList()) foreach(var owned in new[]{player.Abilities, player.CurrentAbilities})
                    if(owned != null) for(var index = 0; index < owned.Count; index++) if(IsReborn(owned[index])) {
                        owned[index] = vanilla.associatedGameObject;
                        if(player.AbilityIcons != null && index < player.AbilityIcons.Count) player.AbilityIcons[index] = vanilla.sprite;
                    }
            }
        }
        catalog = null;
        definitions.Clear();
        hudSprites.Clear();
        menuSprites.Clear();
        settingsHash = balanceHash = "";
        lifetime?.Dispose();
        lifetime = null;
    }

    /// <summary>
    /// The nested finally blocks make sure a failed unpatch still disposes the room, resets and
    /// clears current. current is cleared only while it still points at this instance, so a newer
    /// session stays in place.
    /// </summary>
    public void Dispose() {
        SceneManager.activeSceneChanged -= SceneChanged;
        try { ArenaPreviewLibrary.UninstallCustomFraming(); harmony.UnpatchSelf(); }
        finally {
            try { onlineRoom.Dispose(); botl?.Dispose(); Reset(); rules.Dispose(); }
            finally { if(ReferenceEquals(current, this)) current = null; }
        }
    }

    /// <summary>
    /// True only while a draft has been built and is not yet complete.
    /// </summary>
    internal static bool DraftInProgress => current?.draft is { Complete: false };

    void ClearDraft() {
        if(draft != null) foreach(var cross in draft.Crosses.Values)
            if(cross != null) {
                // The object is deactivated before Destroy because Unity destroys it only at the
                // end of the frame, and the cross would otherwise stay visible until then.
                cross.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(cross.gameObject);
            }
        draft = null;
        // The arguments -1, -1 and Complete tell the editor that no turn is active.
        if(rules.Editor != null) rules.Editor.ShowDraftTurn(-1, -1, DraftPhase.Complete, 0);
    }

    /// <summary>
    /// In Draft mode the first start builds the turn and is held; the start goes through once the
    /// draft is complete (UpdateDraft then calls TryStartGame again). Ready seats and wanted bots
    /// take part in seat order, shuffled when the mode asks for it.
    /// </summary>
    bool AllowDraftStart(CharacterSelectHandler lobby) {
        if(rules.Mode.Mode != GameMode.Draft) return true;
        // A draft already built for this same lobby decides on its own: the start is allowed only
        // once it is complete. A draft left from another lobby is discarded and rebuilt.
        if(draft != null && draft.Lobby == lobby) return draft.Complete;
        ClearDraft();
        var mode = rules.Mode;
        // Bots are boxes still in Join whose seat index LobbyBots has selected. Every other
        // participant must be Ready, and seat order is the box order unless the mode shuffles it.
        var bots = new HashSet<CharacterSelectBox>(lobby.characterSelectBoxes.Where(box => box != null && WantsDraftBot(lobby, box)));
        var players = lobby.characterSelectBoxes.Where(box => box != null && (box.menuState == CharSelectMenu.Ready || bots.Contains(box))).ToArray();
        if(mode.ShuffleDraft) ModeSettings.Shuffle(players, count => Updater.RandomInt(0, count));
        // Catalog index 1 is the native Random tile; index 0 is never a choice.
        var indices = new Dictionary<string, int>(StringComparer.Ordinal);
        var icons = new Dictionary<Sprite, string>();
        // The loop stops at the shorter of the layout names and the catalog sprites. TryAdd keeps
        // the first tile index for a repeated id, and icons maps each tile sprite back to its id
        // so the grid can mark blocked tiles.
        for(var index = 1; index < layout.Names.Count && index < catalog.sprites.Count; index++) {
            var id = index == 1 ? DraftSequence.RandomId : LocalMatchRules.AbilityId(layout.Names[index]);
            indices.TryAdd(id, index);
            if(catalog.sprites[index].sprite != null) icons.TryAdd(catalog.sprites[index].sprite, id);
        }
        // The pool is the effective draft list, or the rule abilities when that list is null,
        // keeping only ids that have a tile.
        var pool = (rules.EffectiveDraft.Abilities ?? rules.Abilities).Where(indices.ContainsKey).ToArray();
        try {
            // The ban count passed in is 0 when the mode has bans turned off.
            draft = new DraftTurn { Lobby = lobby, Players = players, Bots = bots, Indices = indices, IconIds = icons,
                Sequence = new DraftSequence(pool, players.Length, Settings.Get().NumberOfAbilities, mode.DraftBans ? mode.BansPerPlayer : 0, true) };
        } catch(ArgumentException) {
            // Too few abilities (or seats) for the bans and picks asked for.
            rules.Editor?.ShowError("draft_pool");
            return false;
        }
        Log($"draft_start players={players.Length} bots={bots.Count} pool={pool.Length} phase={draft.Sequence.Phase}");
        // The start is held even after the draft is built; UpdateDraft starts the game once every
        // turn is done.
        return false;
    }

    // The UI font has no CJK glyphs and its fallback would draw them as Han, so the editor leaves
    // out abilities and maps whose shown name holds one.
    internal static bool IsChineseAbility(string id) => HasHan(current?.rules.AbilityLabel(id) ?? id);
    internal static bool IsChineseMap(string id) => HasHan(current?.rules.MapLabel(id) ?? id);
    /// <summary>
    /// The two ranges cover the CJK radicals through the unified ideographs, which also take in
    /// kana, plus the compatibility ideographs. Any one such character flags the name.
    /// </summary>
    static bool HasHan(string text) => text.Any(c => c is >= '\u2E80' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF');

    /// <summary>
    /// A null LobbyBots counts as no bot wanted for that seat.
    /// </summary>
    static bool WantsDraftBot(CharacterSelectHandler lobby, CharacterSelectBox box) =>
        box.menuState == CharSelectMenu.Join &&
        (LobbyBots?.Selected(Array.IndexOf(lobby.characterSelectBoxes, box)) ?? false);

    /// <summary>
    /// Runs only in safe local play. It discards the draft and any frozen bot loadouts, then sets
    /// the static member behind LobbyReady to false, so the lobby has to be readied again.
    /// </summary>
    internal static void BotRosterChanged() {
        if(!SafeLocal || current == null) return;
        current.ClearDraft();
        current.botDraftLoadouts = null;
        LobbyReady?.SetValue(null, false);
    }

    /// <summary>
    /// Bot picks are ordered by lobby box index and copied to arrays; the result is null unless the
    /// draft is complete.
    /// </summary>
    void FreezeBotDraft() => botDraftLoadouts = draft is { Complete: true } turn
        ? turn.BotPicks.OrderBy(entry => Array.IndexOf(turn.Lobby.characterSelectBoxes, entry.Key))
            .Select(entry => entry.Value.ToArray()).ToArray()
        : null;

    /// <summary>
    /// The loadouts are used up before the roster check, so they apply at most once. The players
    /// added since previousCount must match the loadouts in count and are taken in that order. For
    /// example, previousCount 2, 4 players and 2 loadouts give loadout 0 to players[2] and loadout
    /// 1 to players[3].
    /// </summary>
    internal static void ApplyBotDraft(List<Player> players, int previousCount) {
        var session = current;
        var loadouts = session?.botDraftLoadouts;
        if(session == null || session.rules.FrozenMode?.Mode != GameMode.Draft || loadouts == null) return;
        session.botDraftLoadouts = null;
        if(players.Count - previousCount != loadouts.Length) {
            Log("draft_bot_loadout_rejected reason=roster");
            return;
        }
        for(var bot = 0; bot < loadouts.Length; bot++) {
            var choices = loadouts[bot];
            var added = players[previousCount + bot];
            added.Abilities = choices.Select(choice => choice.associatedGameObject).ToList();
            added.AbilityIcons = choices.Select(choice => choice.sprite).ToList();
        }
    }

    /// <summary>
    /// Returns the slot-th SelectAbility that is not marked Skip, or null when there are fewer.
    /// </summary>
    static SelectAbility DraftSlot(CharacterSelectBox player, int slot) =>
        player.selectables.OfType<SelectAbility>().Where(item => !item.Skip).ElementAtOrDefault(slot);

    /// <summary>
    /// Lets input through outside a live local draft. During one, only the human whose turn it is
    /// gets input, and bot boxes never do.
    /// </summary>
    static bool DraftInput(CharacterSelectBox __instance) {
        var turn = current?.draft;
        return !SafeLocal || turn == null || turn.Complete ||
            !turn.Bots.Contains(__instance) && turn.Players[turn.Sequence.Player] == __instance;
    }

    /// <summary>
    /// While a draft is running, a box may turn Ready only inside the OnEnterReady call made by
    /// FinishDraftPick.
    /// </summary>
    static bool DraftReady() {
        var turn = current?.draft;
        return !SafeLocal || turn == null || turn.Complete || turn.ReturningToReady;
    }

    static void UpdateDraft(CharacterSelectHandler __instance) {
        var session = current;
        var turn = session?.draft;
        // Nothing advances while the rules editor is open, so the countdown pauses with it.
        if(!SafeLocal || turn == null || turn.Lobby != __instance ||
            (session.rules.Editor?.Opened ?? false)) return;
        if(turn.Complete) {
            // StartPending is cleared before TryStartGame, so a completed draft triggers exactly
            // one start attempt, which AllowDraftStart then lets through.
            if(turn.StartPending && CharacterSelectHandler.startButtonAvailable &&
                LobbyReady?.GetValue(null) is bool ready && ready) {
                turn.StartPending = false;
                CharacterSelectHandler.TryStartGame();
            }
            return;
        }
        // If any seat is gone, a bot is no longer wanted, or a human has dropped back to Join, the
        // draft is abandoned.
        if(turn.Players.Any(box => box == null ||
            (turn.Bots.Contains(box) ? !WantsDraftBot(__instance, box) : box.menuState == CharSelectMenu.Join))) {
            session.ClearDraft();
            return;
        }
        var player = turn.Players[turn.Sequence.Player];
        if(turn.Bots.Contains(player)) {
            // Bots use the same random choice as a timeout. The phase is read before Choose, since
            // Choose can move the sequence on to the next phase.
            var picked = turn.Sequence.TimeoutChoice(count => Updater.RandomInt(0, count));
            var pick = turn.Sequence.Phase == DraftPhase.Picks;
            if(picked == null || !turn.Indices.TryGetValue(picked, out var iconIndex) ||
                !turn.Sequence.Choose(picked)) {
                session.ClearDraft();
                session.rules.Editor?.ShowError("draft_pool");
                return;
            }
            if(pick) {
                if(!turn.BotPicks.TryGetValue(player, out var picks))
                    turn.BotPicks.Add(player, picks = new List<NamedSprite>());
                // A bot pick is recorded as the catalog entry at the tile index for that id, for
                // FreezeBotDraft to collect later.
                picks.Add(session.catalog.sprites[iconIndex]);
            }
            Log($"draft_bot action={(pick ? "pick" : "ban")} slot={player.RectangleIndex + 1} id={picked}");
            session.AdvanceDraft(turn);
            return;
        }
        if(player.menuState != CharSelectMenu.Ready && player.menuState != CharSelectMenu.Select &&
            player.menuState != CharSelectMenu.AbilityGrid) { session.ClearDraft(); return; }
        // The grid is reopened at the start of each turn, or when the player has left it. The
        // timer is reset only on a new turn, so leaving and reopening the grid does not restart
        // the countdown.
        if(turn.OpenPending || player.menuState != CharSelectMenu.AbilityGrid) {
            if(player.menuState == CharSelectMenu.Ready) player.OnEnterSelect();
            var slot = DraftSlot(player, turn.Sequence.Slot);
            if(slot == null) { session.ClearDraft(); return; }
            player.SetSelected(player.selectables.IndexOf(slot));
            player.EnterAbilityGrid();
            if(player.menuState != CharSelectMenu.AbilityGrid) { session.ClearDraft(); return; }
            if(turn.OpenPending) turn.Remaining = session.rules.Mode.DraftSeconds(turn.Sequence.Phase);
            turn.OpenPending = false;
        }
        // Unscaled time keeps the countdown running at real speed whatever the game's time scale
        // is.
        turn.Remaining -= UnityEngine.Time.unscaledDeltaTime;
        session.rules.Editor?.ShowDraftTurn(player.RectangleIndex + 1,
            Mathf.Max(0, Mathf.CeilToInt(turn.Remaining)), turn.Sequence.Phase,
            turn.Sequence.RemainingBans);
        if(turn.Remaining > 0) return;
        // On timeout a random allowed id is chosen and the grid is closed on its tile.
        var id = turn.Sequence.TimeoutChoice(count => Updater.RandomInt(0, count));
        if(id == null || !turn.Indices.TryGetValue(id, out var index)) {
            session.ClearDraft();
            session.rules.Editor?.ShowError("draft_pool");
            return;
        }
        var playerIndex = turn.Sequence.Player;
        var phase = turn.Sequence.Phase;
        var slotIndex = turn.Sequence.Slot;
        var remaining = turn.Sequence.RemainingBans;
        player.CloseAbilityGrid(index);
        // A recorded choice changes the sequence position or sets OpenPending. If neither moved,
        // the turn did not advance, and the draft is dropped rather than left stuck.
        if(turn.Sequence.Player != playerIndex || turn.Sequence.Phase != phase ||
            turn.Sequence.Slot != slotIndex || turn.Sequence.RemainingBans != remaining ||
            turn.OpenPending) return;
        session.ClearDraft();
        session.rules.Editor?.ShowError("draft_pool");
    }

    /// <summary>
    /// Returns false to refuse a grid choice. It accepts only the current player, in the grid,
    /// choosing a tile that is not blocked and that is the first tile for its id, so a repeated
    /// tile is refused.
    /// </summary>
    bool AcceptDraftPick(CharacterSelectBox player, ref int index) {
        var turn = draft;
        if(turn == null || turn.Complete) return true;
        turn.Accepted = null;
        if(player != turn.Players[turn.Sequence.Player] || player.menuState != CharSelectMenu.AbilityGrid ||
            index < 1 || layout == null || index >= layout.Names.Count) return false;
        var id = index == 1 ? DraftSequence.RandomId : LocalMatchRules.AbilityId(layout.Names[index]);
        if(turn.Sequence.Block(id) != DraftBlock.None ||
            !turn.Indices.TryGetValue(id, out var expected) || expected != index) return false;
        var slot = DraftSlot(player, turn.Sequence.Slot);
        if(slot == null) return false;
        turn.Accepted = id;
        // During picks the committed index becomes the slot's current selection; a ban leaves the
        // slot as it was. FinishDraftPick later requires the slot to show this same index.
        if(turn.Sequence.Phase == DraftPhase.Bans) index = slot.SelectedIndex;
        turn.CommittedIndex = index;
        return true;
    }

    /// <summary>
    /// Completes a choice accepted by AcceptDraftPick once the player is back in Select with the
    /// slot showing the committed index. Accepted is cleared before Choose, so each acceptance
    /// counts at most once.
    /// </summary>
    void FinishDraftPick(CharacterSelectBox player, int index) {
        var turn = draft;
        if(turn == null || turn.Complete || turn.Players[turn.Sequence.Player] != player ||
            turn.Accepted == null || turn.CommittedIndex != index ||
            player.menuState != CharSelectMenu.Select) return;
        var slot = DraftSlot(player, turn.Sequence.Slot);
        if(slot == null || slot.SelectedIndex != index) return;
        var phase = turn.Sequence.Phase;
        var id = turn.Accepted; turn.Accepted = null;
        if(!turn.Sequence.Choose(id)) return;
        if(phase == DraftPhase.Picks) {
            turn.Picks.Add((slot, index));
            Log($"draft_pick id={id} player={player.RectangleIndex + 1}");
        } else Log($"draft_ban id={id} player={player.RectangleIndex + 1}");
        // ReturningToReady opens DraftReady only for the duration of OnEnterReady, and finally
        // closes it again even if that call throws.
        turn.ReturningToReady = true;
        try { player.OnEnterReady(); } finally { turn.ReturningToReady = false; }
        AdvanceDraft(turn);
    }

    void AdvanceDraft(DraftTurn turn) {
        // OpenPending makes the next UpdateDraft open the grid for whoever is next and restart the
        // timer.
        turn.OpenPending = true;
        if(turn.Complete) {
            turn.StartPending = true;
            rules.Editor?.ShowDraftTurn(-1, -1, DraftPhase.Complete, 0);
            // Seats are reported as 1-based rectangle numbers.
            var result = turn.Sequence.Capture(turn.Players.Select(box => box.RectangleIndex + 1), 0);
            Log($"draft_complete seats={string.Join(",", result.Order)} actions={result.Actions.Count}");
        }
    }

    /// <summary>
    /// Acts only on the grid of the player whose turn it is. Red X overlays are created the first
    /// time a tile is blocked, then kept in Crosses and toggled; the grid's label is replaced with
    /// the reason the selected tile is blocked.
    /// </summary>
    static void UpdateDraftGrid(AbilityGrid __instance) {
        var turn = current?.draft;
        if(!SafeLocal || turn is not { Complete: false } ||
            turn.Players[turn.Sequence.Player]?.abilityGrid != __instance ||
            __instance.text == null || !__instance.gameObject.activeInHierarchy) return;
        var entries = DraftGridEntries(__instance);
        if(entries == null) return;
        foreach(var entry in entries) {
            if(entry == null || !entry.gameObject.activeInHierarchy) continue;
            var icon = DraftTileIcon(entry);
            var block = icon != null && icon.sprite != null && turn.IconIds.TryGetValue(icon.sprite, out var id)
                ? turn.Sequence.Block(id) : default;
            if(!turn.Crosses.TryGetValue(entry, out var cross)) {
                if(block == DraftBlock.None) continue;
                var root = new GameObject("Draft restriction", typeof(RectTransform), typeof(TextMeshProUGUI));
                root.transform.SetParent(entry.transform, false);
                var rootT = (RectTransform)root.transform;
                rootT.anchorMin = Vector2.zero; rootT.anchorMax = Vector2.one; rootT.offsetMin = rootT.offsetMax = Vector2.zero;
                cross = root.GetComponent<TextMeshProUGUI>();
                cross.font = __instance.text.font; cross.fontSharedMaterial = __instance.text.fontSharedMaterial;
                RebornTypography.Apply(cross);
                cross.alignment = TextAlignmentOptions.Center;
                cross.enableAutoSizing = true; cross.fontSizeMin = 10; cross.fontSizeMax = 120;
                cross.color = new Color32(255, 70, 80, 255); cross.text = "X"; cross.raycastTarget = false;
                turn.Crosses.Add(entry, cross);
            }
            if(cross.gameObject.activeSelf != (block != DraftBlock.None))
                cross.gameObject.SetActive(block != DraftBlock.None);
        }
        var selected = __instance.SelectedIcon;
        if(selected < 0 || selected >= entries.Length || entries[selected] == null) return;
        var selectedIcon = DraftTileIcon(entries[selected]);
        if(selectedIcon == null || selectedIcon.sprite == null || !turn.IconIds.TryGetValue(selectedIcon.sprite, out var selectedId)) return;
        string reason = turn.Sequence.Block(selectedId) switch {
            DraftBlock.Banned => LobbyText("Banned", "Забанирована"),
            DraftBlock.AlreadyPicked => LobbyText("Already picked", "Уже выбрана"),
            DraftBlock.RandomDuringBans => LobbyText("Random cannot be banned", "Случайный выбор вне банов"),
            DraftBlock.Unavailable => LobbyText("Outside the pool", "Исключена из пула"),
            _ => null
        };
        if(reason == null) return;
        // When the sequence knows which seat caused the block, the label gets a suffix such as "
        // (P2)".
        if(turn.Sequence.BlockedBy(selectedId) is { } blockedBy)
            reason += $" ({LobbyText("P", "И")}{turn.Players[blockedBy].RectangleIndex + 1})";
        // The text is assigned only when it differs, so it isn't set again every frame.
        if(__instance.text.text != reason) __instance.text.text = reason;
    }

    /// <summary>
    /// True in safe local play, or in a live online game that is not a replay and whose room has a
    /// frozen setup.
    /// </summary>
    bool ProtectArena => SafeLocal || GameLobby.isOnlineGame && !GameLobby.isPlayingAReplay &&
        onlineRoom.Frozen != null;

    /// <summary>
    /// Replaces each call to PlayerCollision.killPlayer with the static FinishAbilityDeath. The
    /// instance already on the stack becomes its first argument, and the opcode is forced to Call
    /// because the original may be a callvirt.
    /// </summary>
    static IEnumerable<CodeInstruction> RouteAbilityDeath(IEnumerable<CodeInstruction> source) {
        var kill = typeof(PlayerCollision).GetMethod("killPlayer");
        var replacement = typeof(AbilitySession).GetMethod("FinishAbilityDeath",
            BindingFlags.Static | BindingFlags.NonPublic);
        foreach(var instruction in source) {
            if(instruction.Calls(kill)) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// While the arena is protected, environmental kills with cause None or BlastZone become forced
    /// BlastZone kills. For example, (environment, clone, false, None) becomes (environment, clone,
    /// true, BlastZone); every other kill passes through unchanged.
    /// </summary>
    static bool FinishAbilityDeath(PlayerCollision collision, int killer, bool clone,
        bool forced, CauseOfDeath cause) {
        if(current?.ProtectArena == true && killer == Constants.ENVIRONMENTAL_PLAYER_ID &&
            cause is CauseOfDeath.None or CauseOfDeath.BlastZone)
            return collision.killPlayer(killer, clone, true, CauseOfDeath.BlastZone);
        return collision.killPlayer(killer, clone, forced, cause);
    }

    /// <summary>
    /// Skips paused, ended or time-stopped games. Each spawned, active slime that is not an
    /// abilityless clone, belongs to a living player and is not casting is killed as a forced
    /// blast-zone death when ArenaEscape.Outside reports it outside the blast-zone sides, the top
    /// or the water height.
    /// </summary>
    void CheckArenaEscape() {
        if(!ProtectArena || roundHandler == null || GameSessionHandler.GameIsPaused ||
            GameSessionHandler.HasGameEnded() || GameTime.IsTimeStopped()) return;
        var slimes = RoundSlimes(roundHandler);
        var players = PlayerHandler.Get();
        if(slimes == null || players == null) return;
        var water = SceneBounds.WaterHeight;
        foreach(var slime in slimes) {
            if(slime == null || !slime.isActiveAndEnabled || !slime.HasSpawned || slime.isAbilitylessClone) continue;
            if(players.GetPlayer(slime.playerNumber)?.IsAlive != true || Casting(slime) ||
                !ArenaEscape.Outside(slime.GetPos(), SceneBounds.BlastZone_XMin,
                    SceneBounds.BlastZone_XMax, SceneBounds.BlastZone_YMax, water) ||
                !slime.TryGetComponent<PlayerCollision>(out var collision)) continue;
            collision.killPlayer(Constants.ENVIRONMENTAL_PLAYER_ID, false, true, CauseOfDeath.BlastZone);
        }
    }

    internal AbilityGridEntry TrainingGridTile { get; private set; }
    internal int TrainingSlot {
        get => trainingSlot;
        set => trainingSlot = value;
    }
    internal Player TrainingPlayer => PlayerHandler.Get()?.PlayerList()
        .FirstOrDefault(player => player.IsLocalPlayer && player.IsAlive);
    /// <summary>
    /// Skips catalog entries 0 and 1, the native Random tile. It leaves out the test projectile and
    /// entries without an object, and when the frozen rules list abilities, it keeps only those.
    /// </summary>
    internal IReadOnlyList<NamedSprite> TrainingChoices => catalog == null || layout == null
        ? Array.Empty<NamedSprite>()
        : catalog.sprites.Skip(2).Where(choice => choice.name != TestProjectileId &&
            choice.associatedGameObject != null && (rules.Frozen?.Abilities == null ||
            rules.Frozen.Abilities.Contains(LocalMatchRules.AbilityId(choice.name)))).ToArray();
    internal int TrainingTargetCount => decoys.Count(item => item != null && item.IsTrainingTarget);
    /// <summary>
    /// Placing a target needs a living local player, fewer targets than MaxTrainingTargets and a
    /// decoy projectile to spawn.
    /// </summary>
    internal bool CanPlaceTrainingTarget => TrainingPlayer != null &&
        TrainingTargetCount < MaxTrainingTargets && TrainingTargetPrefab != null;
    internal bool HasTrainingPickups => trainingProps.Any(pickup => pickup != null && !pickup.IsDestroyed);

    /// <summary>
    /// The target prefab is the projectile of the CombatAbility on the Decoy ability's object.
    /// </summary>
    GameObject TrainingTargetPrefab => catalog?.sprites.FirstOrDefault(item => item.name == CombatBalance.Id(CombatKind.Decoy))
        .associatedGameObject?.GetComponent<CombatAbility>()?.Projectile;
}
}
