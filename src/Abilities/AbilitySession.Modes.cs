/*
 * Keeps the per-round state of the Training, Survival and Chaos modes for the session in the
 * static `current`. It clears that state between rounds and runs the per-frame training input and
 * arena diagnostics. It moves the survival water art and draws a danger band, shows a countdown
 * HUD, and reloads training arenas. Several static methods follow the HarmonyLib
 * `__instance`/`__state` convention. A prefix changes player data around a game call and stashes
 * the old values, and the matching postfix restores them from that state. BeginModeRound records
 * the round handler, UpdateTraining runs every frame, and ResetModeRound tears everything down for
 * the next round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BoplReborn.Core;
using BoplFixedMath;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace BoplReborn.Abilities;

internal sealed partial class AbilitySession : IDisposable
{
    /// <summary>
    /// Returns every mode-specific field to its starting value so nothing from the previous round
    /// leaks into the next one. The round timer is reset with the frozen mode's interval, falling
    /// back to the live mode's interval when no mode is frozen.
    /// </summary>
    private void ResetModeRound()
    {
        swaps.Clear();
        chaosOrder.Clear();
        // Props can already be gone by the time the round resets, so only live ones are destroyed;
        // the list is then cleared either way.
        foreach (DynamicAbilityPickup prop in trainingProps)
        {
            if (prop != null && !prop.IsDestroyed)
            {
                Updater.DestroyFix(prop.gameObject);
            }
        }

        trainingProps.Clear();
        trainingSlot = 0;
        trainingStarts.Clear();
        lastSafeTraining = null;
        trainingAction = null;
        trainingChoice = null;
        if (trainingEditor != null)
        {
            trainingEditor.CloseTraining();
            UnityEngine.Object.Destroy(trainingEditor.gameObject);
            trainingEditor = null;
        }
        // UpdateSurvivalWater may have displaced the water art, so each renderer goes back to the
        // local position recorded when it was found. Transforms destroyed with the old scene are
        // skipped.
        foreach (var (rendererTransform, originalLocal) in survivalWater)
        {
            if (rendererTransform != null)
            {
                rendererTransform.localPosition = originalLocal;
            }
        }
        survivalWater.Clear();
        if (survivalBoundary != null)
        {
            UnityEngine.Object.Destroy(survivalBoundary.gameObject);
        }
        // The sprite comes from Sprite.Create and belongs to no GameObject, so destroying the
        // boundary object does not free it; it is destroyed on its own.
        if (survivalBoundarySprite != null)
        {
            UnityEngine.Object.Destroy(survivalBoundarySprite);
        }
        survivalBoundary = null;
        survivalBoundarySprite = null;
        if (warningCanvas != null)
        {
            UnityEngine.Object.Destroy(warningCanvas);
        }
        warningCanvas = null;
        modeWarning = null;
        // Zeroing the display caches makes the next UpdateModeWarning treat any countdown as a
        // change. Clearing checkedWaterArt lets FindSurvivalWater search the new scene. A
        // visibleWaterRise of zero matches the restored art positions.
        displayedWarning = 0;
        displayedWarningCycle = 0;
        retryWarningHudAt = 0;
        checkedWaterArt = false;
        visibleWaterRise = Fix.Zero;
        trainingUiUnavailable = false;
        roundHandler = null;
        rules.Round.Reset(rules.FrozenMode?.Interval ?? rules.Mode.Interval);
    }

    /// <summary>
    /// Prefix for PlayerCollision. It acts only in local Training with casting allowed, and only
    /// for a real slime, not an abilityless clone, whose player is alive and has not used an extra
    /// life. It moves that player's spawn to the training spawn and marks the extra life as used
    /// for the duration of the original call.
    /// </summary>
    private static void BeginTrainingRevive(PlayerCollision __instance, out (Player player, Vec2 spawn)? __state)
    {
        __state = null;
        if (!SafeLocal || !CanCast || current?.rules.FrozenMode?.Mode != GameMode.Training ||
            !__instance.TryGetComponent(out SlimeController slime) || slime.isAbilitylessClone)
        {
            return;
        }
        Player player = PlayerHandler.Get()?.GetPlayer(slime.playerNumber);
        if (player == null || !player.IsAlive || player.ExtraLife != ReviveStatus.NotActivated)
        {
            return;
        }
        // The original spawn is stashed before anything changes, so EndTrainingRevive can restore
        // it whether or not a PlayerPhysics was found.
        __state = (player, player.SpawnPosition);
        if (slime.TryGetComponent(out PlayerPhysics physics))
        {
            player.SpawnPosition = current.TrainingSpawn(player, physics);
        }
        player.ExtraLife = ReviveStatus.ExtraLifeUsed;
    }

    /// <summary>
    /// Postfix paired with BeginTrainingRevive; a null state means the prefix did nothing. The
    /// spawn is always put back. ExtraLife is reset only while it still reads ExtraLifeUsed, so any
    /// other status set during the call is kept.
    /// </summary>
    private static void EndTrainingRevive((Player player, Vec2 spawn)? __state)
    {
        if (!__state.HasValue)
        {
            return;
        }
        Player player = __state.Value.player;
        player.SpawnPosition = __state.Value.spawn;
        if (player.ExtraLife == ReviveStatus.ExtraLifeUsed)
        {
            player.ExtraLife = ReviveStatus.NotActivated;
        }
    }

    /// <summary>
    /// Per-frame driver. Arena performance is sampled only while diagnostics are on, the training
    /// editor is closed, and the game is neither paused nor ended. Otherwise an active sampler is
    /// reset.
    /// </summary>
    private static void UpdateTraining()
    {
        AbilitySession session = current;
        if (session == null)
        {
            return;
        }
        ModeSettings frozen = session.rules.FrozenMode;
        if (session.arenaDiagnostics.Value && session.trainingEditor?.Opened != true &&
            !GameSessionHandler.GameIsPaused && !GameSessionHandler.HasGameEnded())
        {
            Scene scene = SceneManager.GetActiveScene();
            // Scenes with a build index below 6 are never sampled.
            if (scene.buildIndex >= 6)
            {
                session.arenaPerformance.Frame(
                    session.rules.CurrentArena ?? scene.name,
                    frozen?.Id ?? "classic",
                    session.CurrentActorCount());
            }
        }
        else if (session.arenaPerformance.Active)
        {
            session.arenaPerformance.Reset();
        }
        // Everything below needs casting enabled and a frozen mode. Survival moves water and shows
        // the countdown, while Chaos only shows the countdown.
        if (!CanCast || frozen == null)
        {
            return;
        }
        if (frozen.Mode == GameMode.Survival)
        {
            session.UpdateSurvivalWater(frozen);
            session.UpdateModeWarning(frozen);
        }
        else if (frozen.Mode == GameMode.Chaos)
        {
            session.UpdateModeWarning(frozen);
        }
        // changingTrainingArena stays set while ReloadTraining is loading a scene, and all
        // training input is ignored until then.
        if (frozen.Mode != GameMode.Training || session.changingTrainingArena)
        {
            return;
        }
        session.AttachTrainingUi();
        Keyboard keyboard = Keyboard.current;
        if (session.trainingEditor != null && session.trainingInput.Pressed(TrainingAction.Hints, keyboard))
        {
            session.trainingInput.ShowHints = !session.trainingInput.ShowHints;
        }
        // Toggling the menu uses up the frame, and while the editor is open no other training key
        // is read.
        if (session.trainingInput.MenuPressed(keyboard))
        {
            session.trainingEditor?.ToggleTraining();
            return;
        }
        if (session.trainingEditor?.Opened == true)
        {
            return;
        }
        // A restart happens on the key, or automatically once the game has ended after some round
        // time with no player alive. All() on an empty player list is true, so an ended round with
        // no players also restarts.
        if (session.trainingInput.Pressed(TrainingAction.Restart, keyboard) ||
            (GameSessionHandler.HasGameEnded() && session.rules.Round.Elapsed > 0 &&
             PlayerHandler.Get()?.PlayerList()?.All(player => !player.IsAlive) == true))
        {
            session.ReloadTraining(null);
            return;
        }
        // Pause blocks the queued actions below but not the menu, hints or restart handled above.
        if (GameSessionHandler.GameIsPaused)
        {
            return;
        }
        // Several keys can be pressed in one frame. Slot applies at once, but each later
        // QueueTraining overwrites trainingAction, so the last in this order wins. For example,
        // Next plus Respawn queues only Respawn.
        if (session.trainingInput.Pressed(TrainingAction.Slot, keyboard))
        {
            session.QueueTraining(TrainingAction.Slot);
        }
        if (session.trainingInput.Pressed(TrainingAction.Next, keyboard))
        {
            session.QueueTraining(TrainingAction.Next);
        }
        if (session.trainingInput.Pressed(TrainingAction.Previous, keyboard))
        {
            session.QueueTraining(TrainingAction.Previous);
        }
        if (session.trainingInput.Pressed(TrainingAction.Pickup, keyboard))
        {
            session.QueueTraining(TrainingAction.Pickup);
        }
        if (session.trainingInput.Pressed(TrainingAction.Respawn, keyboard))
        {
            session.QueueTraining(TrainingAction.Respawn);
        }
        if (session.trainingInput.Pressed(TrainingAction.ResetCooldowns, keyboard))
        {
            session.QueueTraining(TrainingAction.ResetCooldowns);
        }
    }

    /// <summary>
    /// With no session, or with no editor (the nullable reads false), the game's own pause input is
    /// allowed. It is blocked only while the editor reports that it captures lobby input.
    /// </summary>
    private static bool AllowNativePauseInput()
    {
        AbilitySession session = current;
        return session == null || !(session.trainingEditor?.CapturesLobbyInput).GetValueOrDefault();
    }

    /// <summary>
    /// Keeps the round handler only when the session protects the arena. Local training records the
    /// start positions, and the online simulation looks for survival water art up front.
    /// </summary>
    private static void BeginModeRound(GameSessionHandler __instance)
    {
        if (current == null || !current.ProtectArena)
        {
            return;
        }
        current.roundHandler = __instance;
        if (SafeLocal && current.rules.FrozenMode?.Mode == GameMode.Training)
        {
            current.RememberTrainingStarts(__instance);
        }
        if (OnlineSimulation && current.rules.FrozenMode?.Mode == GameMode.Survival)
        {
            current.FindSurvivalWater();
        }
    }

    /// <summary>
    /// The water is visible while flooding is enabled and it has either started to rise or the
    /// warning countdown is running. Nothing is touched when neither the rise nor the boundary's
    /// visibility has changed since the last frame.
    /// </summary>
    private void UpdateSurvivalWater(ModeSettings mode)
    {
        Fix rise = LocalMatchRules.SurvivalRise;
        FindSurvivalWater();
        bool visible = mode.Flood && (rise > Fix.Zero || rules.Round.WarningCountdown(mode) > 0);
        if (rise == visibleWaterRise && visible == (survivalBoundary != null && survivalBoundary.gameObject.activeSelf))
        {
            return;
        }
        if (rise != visibleWaterRise)
        {
            visibleWaterRise = rise;
            foreach (var (transform, original) in survivalWater)
            {
                if (transform != null && transform.parent != null)
                {
                    // The world-space rise is turned into the parent's local space before being
                    // added to the recorded position. For example, a parent scaled 2 on y with a
                    // rise of 1 gets a local offset of 0.5, so the art moves exactly one world
                    // unit.
                    transform.localPosition = original + transform.parent.InverseTransformVector(Vector3.up * (float)rise);
                }
            }
        }
        UpdateSurvivalBoundary(visible);
    }

    /// <summary>
    /// Runs at most once per round and never on space levels. Art counts only if it is in the
    /// active scene, has a SpriteRenderer and sits under a parent named "Water" or "LevelWater".
    /// Its original local position is stored for later restores.
    /// </summary>
    private void FindSurvivalWater()
    {
        if (checkedWaterArt || Constants.isSpaceLevel)
        {
            return;
        }
        checkedWaterArt = true;
        foreach (string name in new[] { "WaterGradient", "Water2D PlayerMask", "WaterTextureMask" })
        {
            GameObject art = GameObject.Find(name);
            if (art != null && art.scene == SceneManager.GetActiveScene() &&
                art.TryGetComponent(out SpriteRenderer _))
            {
                Transform parent = art.transform.parent;
                if (parent != null && (parent.name == "Water" || parent.name == "LevelWater"))
                {
                    survivalWater.Add((art.transform, art.transform.localPosition));
                }
            }
        }
        // With flooding on but no matching art, only the drawn boundary will show the danger line,
        // and this is logged.
        if (survivalWater.Count == 0 && rules.FrozenMode?.Flood == true)
        {
            Log("survival_boundary_only arena=" + (rules.CurrentArena ?? SceneManager.GetActiveScene().name) +
                " reason=no_native_water_art");
        }
    }

    // Draw an authored gameplay threshold. These sprites have no collider and
    // deliberately do not replace the native water renderers or their blur.
    private void UpdateSurvivalBoundary(bool visible)
    {
        if (!visible)
        {
            // Hidden bands are deactivated rather than destroyed, so later frames reuse them.
            if (survivalBoundary != null)
            {
                survivalBoundary.gameObject.SetActive(false);
            }
            return;
        }
        bool space = Constants.isSpaceLevel;
        if (survivalBoundary == null)
        {
            survivalBoundary = new GameObject("Survival danger threshold").transform;
            // A 1x1 white sprite with its pivot at top-center and one pixel per unit. Scaling its
            // y by a height gives a stripe of exactly that many world units hanging below the
            // boundary position.
            survivalBoundarySprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 1, 1),
                new Vector2(.5f, 1), 1);
            // Starts from sorting layer id 0 and keeps whichever layer has the greatest value, so
            // both stripes draw on the topmost sorting layer.
            int layer = 0;
            int value = SortingLayer.GetLayerValueFromID(layer);
            foreach (SortingLayer candidate in SortingLayer.layers)
            {
                if (candidate.value > value)
                {
                    layer = candidate.id;
                    value = candidate.value;
                }
            }
            void Stripe(string name, float height, Color32 color, int order)
            {
                SpriteRenderer stripe = new GameObject(name, typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
                stripe.transform.SetParent(survivalBoundary, false);
                // Each stripe spans the full width of the blast zone.
                stripe.transform.localScale = new Vector3(
                    (float)(SceneBounds.BlastZone_XMax - SceneBounds.BlastZone_XMin), height, 1);
                stripe.sprite = survivalBoundarySprite;
                stripe.color = color;
                stripe.sortingLayerID = layer;
                stripe.sortingOrder = order;
            }
            // The alternate palette is used on space levels or when no water art was found, since
            // there is then no native water to contrast with.
            bool readableSpace = space || survivalWater.Count == 0;
            Stripe("Danger band", .78f, readableSpace
                ? new Color32(55, 20, 66, 216) : new Color32(10, 42, 83, 216), 32000);
            // Order 32001 keeps the thin threshold line drawn over the wider band at 32000.
            Stripe("Death threshold", .29f, readableSpace
                ? new Color32(255, 203, 110, 255) : new Color32(189, 246, 255, 255), 32001);
        }
        survivalBoundary.gameObject.SetActive(true);
        // Centred on the blast zone; for example, XMin -10 and XMax 30 give x = 10. The y is the
        // raised floor on space levels and the water height elsewhere.
        survivalBoundary.position = new Vector3(
            (float)((SceneBounds.BlastZone_XMin + SceneBounds.BlastZone_XMax) * (Fix).5f),
            (float)(space ? LocalMatchRules.RaisedSpaceFloor() : SceneBounds.WaterHeight), 0);
    }

    private void UpdateModeWarning(ModeSettings mode)
    {
        bool ended = GameSessionHandler.HasGameEnded();
        // The countdown is forced to zero once the game has ended.
        int seconds = ended ? 0 : rules.Round.WarningCountdown(mode);
        if (seconds == 0 && mode.Mode == GameMode.Chaos && mode.Warning && !ended && HasLocalPendingSwap())
        {
            // -1 marks a local Chaos swap that is still pending. The label then shows the "after
            // this cast" text without a number, because the ternary binds the " · seconds" suffix
            // only to its false branch.
            seconds = -1;
        }
        if (seconds == 0)
        {
            if (modeWarning != null && modeWarning.enabled)
            {
                modeWarning.enabled = false;
            }
            displayedWarning = 0;
            return;
        }
        int warningCycle = rules.Round.WarningCycle(mode);
        bool cycleChanged = displayedWarningCycle != warningCycle;
        bool visibleChanged = displayedWarning != seconds || cycleChanged;
        // The sound plays only for a positive countdown that changed and only with the option on.
        // It needs a new cycle, a return from hidden or pending, or the last three seconds. For
        // example, 9 to 8 is silent, but 4 to 3 plays.
        if (visibleChanged && seconds > 0 && ModeWarningSound.Value && (cycleChanged ||
            displayedWarning <= 0 || seconds <= 3))
        {
            AudioManager.Get()?.Play("navigateMenu2");
        }
        displayedWarning = seconds;
        displayedWarningCycle = warningCycle;
        // An unchanged countdown skips the text rebuild, but a missing label is still created
        // below.
        if (!visibleChanged && modeWarning != null)
        {
            return;
        }
        // CreateModeWarning returns null while throttled or after a failed build, so the label is
        // tried again on a later frame.
        TextMeshProUGUI label = modeWarning ?? CreateModeWarning();
        if (label == null)
        {
            return;
        }
        label.text = seconds < 0 ? LobbyText("Abilities change after this cast", "Смена после текущей способности") :
            (mode.Mode == GameMode.Chaos ? LobbyText("Ability change", "Смена способностей") :
            Constants.isSpaceLevel || survivalWater.Count == 0
                ? LobbyText("Safe zone shrinking", "Безопасная зона сокращается")
                : LobbyText("Rising water", "Подъём воды")) +
            " · " + seconds + LobbyText(" s", " с");
        label.enabled = true;
    }

    private TextMeshProUGUI CreateModeWarning()
    {
        // Build attempts are throttled to one every 0.25 s of unscaled time, so a failing HUD is
        // not rebuilt on every frame.
        if (Time.unscaledTime < retryWarningHudAt)
        {
            return null;
        }
        retryWarningHudAt = Time.unscaledTime + .25f;
        // Host its own top-middle Overlay canvas.
        var canvasHost = new GameObject("Reborn mode warning", typeof(RectTransform));
        // The host stays inactive while being configured and is activated only once the label is
        // fully set up.
        canvasHost.SetActive(false);
        Canvas canvas = canvasHost.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;
        CanvasScaler scaler = canvasHost.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = .5f;

        TextMeshProUGUI label = MainMenuBranding.Slot(canvasHost.transform, "Round countdown",
            new Vector2(.18f, .875f), new Vector2(.82f, .951f)).gameObject.AddComponent<TextMeshProUGUI>();
        label.enabled = false;
        Material material = LocalizedText.localizationTable?.GetFont(Settings.Get().Language, true)?.material;
        // Do not let a missing native material override Unity's own TMP default.
        if (!RebornTypography.TryApplyHud(label, material))
        {
            UnityEngine.Object.Destroy(canvasHost);
            return null;
        }
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        label.richText = false;
        label.enableAutoSizing = true;
        label.enableWordWrapping = true;
        label.color = new Color32(255, 234, 161, 255);
        label.fontSizeMin = 25;
        label.fontSizeMax = 45;
        warningCanvas = canvasHost;
        modeWarning = label;
        canvasHost.SetActive(true);
        Log(string.Format("mode_warning_hud_ready arena={0} tick={1}", rules.CurrentArena ?? SceneManager.GetActiveScene().name,
            Updater.SimulationTicks));
        return label;
    }

    // Preserve Boppl's button, title text, arrows and menu sprite as one
    // detached template. Its inactive root stays alive across restarted HUDs.
    private void CaptureTrainingArtwork(LobbyRulesEditor editor)
    {
        // Any earlier template is destroyed first.
        ClearTrainingArtwork();
        GameObject owner = new GameObject("Reborn Training artwork", typeof(RectTransform));
        owner.SetActive(false);
        // DontDestroyOnLoad keeps the template across scene loads. On failure trainingArtwork
        // stays null from the clear above, and AttachTrainingUi will then refuse to build.
        UnityEngine.Object.DontDestroyOnLoad(owner);
        try
        {
            var captured = editor.CopyTrainingArtwork((RectTransform)owner.transform);
            trainingArtwork = (owner, captured.Item1, captured.Item2, captured.Item3);
        }
        catch (Exception error)
        {
            UnityEngine.Object.Destroy(owner);
            LogFailure("training_artwork_unavailable", error);
        }
    }

    private void ClearTrainingArtwork()
    {
        if (trainingArtwork.HasValue && trainingArtwork.Value.owner != null)
        {
            UnityEngine.Object.Destroy(trainingArtwork.Value.owner);
        }
        trainingArtwork = null;
    }

    /// <summary>
    /// Builds the training HUD at most once per round. A failed attempt sets trainingUiUnavailable,
    /// which only ResetModeRound clears, so a broken HUD is not retried every frame.
    /// </summary>
    private void AttachTrainingUi()
    {
        if (trainingEditor != null || trainingUiUnavailable || WinnerTriangleCanvas.instance == null)
        {
            return;
        }
        WinnerTriangleCanvas winner = WinnerTriangleCanvas.instance;
        GameObject ownerObject = null;
        try
        {
            Canvas source = winner.GetComponent<Canvas>();
            CanvasScaler sourceScaler = winner.GetComponent<CanvasScaler>();
            // A missing template or arena canvas is raised as an exception so that the catch below
            // handles it like any other failure.
            if (trainingArtwork == null || source == null || sourceScaler == null)
            {
                throw new InvalidOperationException("Training requires the lobby artwork and arena Canvas.");
            }
            var artwork = trainingArtwork.Value;
            CallOnHover button = artwork.button;
            TextMeshProUGUI label = artwork.label;
            Image backdrop = artwork.backdrop;
            ownerObject = new GameObject("Reborn Training HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas canvas = ownerObject.GetComponent<Canvas>();
            canvas.renderMode = source.renderMode;
            canvas.worldCamera = source.worldCamera;
            canvas.sortingLayerID = source.sortingLayerID;
            // The new canvas copies the winner canvas's render and scaling setup and sorts one
            // above it, so it draws just on top of the arena UI.
            canvas.sortingOrder = source.sortingOrder + 1;
            canvas.pixelPerfect = source.pixelPerfect;
            canvas.additionalShaderChannels = source.additionalShaderChannels;
            CanvasScaler scaler = ownerObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = sourceScaler.uiScaleMode;
            scaler.referenceResolution = sourceScaler.referenceResolution;
            scaler.screenMatchMode = sourceScaler.screenMatchMode;
            scaler.matchWidthOrHeight = sourceScaler.matchWidthOrHeight;
            scaler.referencePixelsPerUnit = sourceScaler.referencePixelsPerUnit;
            scaler.scaleFactor = sourceScaler.scaleFactor;
            trainingEditor = ownerObject.AddComponent<LobbyRulesEditor>();
            trainingEditor.AttachTraining(canvas, button, label, backdrop, rules, trainingInput, this);
            Log($"training_ui_attached active={canvas.isActiveAndEnabled} hints={trainingInput.ShowHints} " +
                $"sprite={button.GetComponent<Image>().overrideSprite.name} font={label.font.name} size={label.fontSize}");
        }
        catch (Exception error)
        {
            if (ownerObject != null)
            {
                UnityEngine.Object.Destroy(ownerObject);
            }
            trainingEditor = null;
            trainingUiUnavailable = true;
            LogFailure("training_ui_unavailable", error);
        }
    }

    /// <summary>
    /// Slot cycles the selected ability at once, wrapping modulo the ability count; for example,
    /// slot 2 of 3 becomes 0. With no abilities the slot is left as it is. Any other action, with
    /// its optional choice, replaces whatever was queued before.
    /// </summary>
    internal void QueueTraining(TrainingAction action, NamedSprite? choice = null)
    {
        if (action == TrainingAction.Slot)
        {
            int count = TrainingPlayer?.CurrentAbilities?.Count ?? 0;
            if (count > 0)
            {
                trainingSlot = (trainingSlot + 1) % count;
            }
            return;
        }
        trainingChoice = choice;
        trainingAction = action;
    }

    internal void ExitTraining()
    {
        // Leaving is allowed only during training with casting enabled; the editor is closed
        // before the game is left.
        if (!CanCast || rules.FrozenMode?.Mode != GameMode.Training)
        {
            return;
        }
        trainingEditor?.CloseTraining();
        GameSessionHandler.LeaveGame(false, true);
    }

    internal void ReloadTraining(string arena, MatchRules physics = null)
    {
        // Re-entry is refused while a reload is in flight. The previous arena, training arena,
        // level and physics are saved first so the catch can roll back.
        if (!CanCast || rules.FrozenMode?.Mode != GameMode.Training || changingTrainingArena)
        {
            return;
        }
        string previous = rules.CurrentArena;
        string previousTraining = rules.TrainingArena;
        byte previousLevel = GameSession.CurrentLevel();
        MatchRules previousPhysics = rules.Frozen;
        string selected = previous;
        // An arena name is first resolved to the arena to load, then stored as the training arena;
        // either step failing ends the call with nothing changed.
        if (arena != null && !rules.TryTrainingArena(arena, out selected, previous))
        {
            return;
        }
        if (arena != null && !rules.SelectTrainingArena(arena))
        {
            return;
        }
        // Within this method only the failure path clears this flag again.
        changingTrainingArena = true;
        trainingEditor?.CloseTraining();
        try
        {
            // Loadouts are saved before the scene load so RestoreTrainingLoadout can put them back
            // on the new players.
            CaptureTrainingLoadout();
            if (physics != null)
            {
                rules.SetTrainingPhysics(physics);
                // The settings hash is refreshed after every physics change, including the
                // rollback below.
                RefreshSettingsHash();
            }
            if (selected != null)
            {
                rules.SetRoundArena(selected);
            }
            GameSessionHandler.LoadNextLevelScene();
        }
        catch (Exception error)
        {
            changingTrainingArena = false;
            trainingLoadout.Clear();
            if (arena != null)
            {
                rules.SelectTrainingArena(previousTraining);
            }
            if (physics != null)
            {
                rules.SetTrainingPhysics(previousPhysics);
                RefreshSettingsHash();
            }
            // Restores the round arena when one was set before, otherwise the raw level index
            // recorded earlier.
            if (previous != null)
            {
                rules.SetRoundArena(previous);
            }
            else
            {
                GameSession.SetCurrentLevel(previousLevel);
            }
            LogFailure("training_reload_failed", error);
        }
    }

    /// <summary>
    /// Saves copies of each player's ability objects and icons, keyed by player id. Players are
    /// skipped when their lists are missing, empty, or disagree in length.
    /// </summary>
    private void CaptureTrainingLoadout()
    {
        trainingLoadout.Clear();
        List<Player> players = PlayerHandler.Get()?.PlayerList();
        if (players == null || catalog == null)
        {
            return;
        }
        foreach (Player player in players)
        {
            // This local shadows the static session field inside the loop and holds the player's
            // current abilities.
            var current = player.CurrentAbilities;
            if (current == null || player.Abilities == null || player.AbilityIcons == null ||
                current.Count == 0 || current.Count != player.Abilities.Count ||
                current.Count != player.AbilityIcons.Count)
            {
                continue;
            }
            List<GameObject> abilities = new List<GameObject>(player.Abilities);
            List<Sprite> icons = new List<Sprite>(player.AbilityIcons);
            for (int i = 0; i < current.Count; i++)
            {
                // Entries found in the catalog take the catalog's object and sprite; the rest keep
                // the player's present values.
                int catalogIndex = PoolIndex(catalog.sprites, current[i]);
                if (catalogIndex >= 0)
                {
                    abilities[i] = catalog.sprites[catalogIndex].associatedGameObject;
                    icons[i] = catalog.sprites[catalogIndex].sprite;
                }
            }
            trainingLoadout.Add(player.Id, (abilities, icons));
        }
    }

    /// <summary>
    /// Prefix that swaps each saved loadout into its player and stashes the old lists. The saved
    /// loadouts are cleared, so each is applied at most once.
    /// </summary>
    private static void RestoreTrainingLoadout(
        out List<(Player player, List<GameObject> abilities, List<Sprite> icons)> __state)
    {
        __state = null;
        AbilitySession session = current;
        if (!CanCast || session == null || session.rules.FrozenMode?.Mode != GameMode.Training ||
            session.trainingLoadout.Count == 0)
        {
            return;
        }
        List<Player> players = PlayerHandler.Get()?.PlayerList();
        if (players == null)
        {
            return;
        }
        __state = new List<(Player, List<GameObject>, List<Sprite>)>();
        foreach (Player player in players)
        {
            if (!session.trainingLoadout.TryGetValue(player.Id, out var owned))
            {
                continue;
            }
            __state.Add((player, player.Abilities, player.AbilityIcons));
            player.Abilities = owned.Item1;
            player.AbilityIcons = owned.Item2;
        }
        session.trainingLoadout.Clear();
    }

    /// <summary>
    /// Postfix paired with RestoreTrainingLoadout. It puts back the lists stashed by the prefix, so
    /// the saved loadout is in place only during the original call.
    /// </summary>
    private static void ReleaseTrainingLoadout(
        List<(Player player, List<GameObject> abilities, List<Sprite> icons)> __state)
    {
        if (__state == null)
        {
            return;
        }
        foreach (var (player, abilities, icons) in __state)
        {
            player.Abilities = abilities;
            player.AbilityIcons = icons;
        }
    }
}
