/*
 * Holds the lobby rules editor's screen state and some small helpers. FitVisibleText places a
 * button's text viewport inside the part of its sprite that is actually drawn, and the two Verify
 * methods only log buttons or labels that spill outside their bounds. Keyboard text goes to either
 * the map search or the name being edited, depending on searchingMaps. SyncNativeGrids shows or
 * hides native ability grids by menu state, and OnDestroy unhooks input and destroys what the
 * editor created. ListenForName must be given null on teardown so the keyboard stops calling
 * TypeName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BoplReborn.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplReborn.Abilities;

/// <summary>
/// Mounts the rules editor inside the native character selection screen.
/// </summary>
public sealed partial class LobbyRulesEditor : MonoBehaviour
{
    private static readonly int[] MatchPages = { 0, 1, 2, 4 };
    /// <summary>
    /// Reads the non-public instance field originalHeights of AnimateInOutUI through reflection;
    /// GetField returns null if no such field exists.
    /// </summary>
    private static readonly FieldInfo AnimationPositions = typeof(AnimateInOutUI)
        .GetField("originalHeights", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Groups the UI parts of one arena card: its background, preview image, hover input and three
    /// text labels.
    /// </summary>
    private sealed class ArenaCard
    {
        internal readonly Image Surface, Preview;
        internal readonly CallOnHover Input;
        internal readonly TMPro.TextMeshProUGUI Title, Summary, PreviewStatus;
        internal ArenaCard(Image surface, Image preview, CallOnHover input,
            TMPro.TextMeshProUGUI title, TMPro.TextMeshProUGUI summary,
            TMPro.TextMeshProUGUI previewStatus)
        {
            Surface = surface; Preview = preview; Input = input;
            Title = title; Summary = summary; PreviewStatus = previewStatus;
        }
    }

    /// <summary>
    /// One navigable control; Activate is called with an int, and the bool flags and floats record
    /// its current look and behaviour.
    /// </summary>
    private sealed class Entry
    {
        internal Action<int> Activate;
        internal readonly Image Border;
        internal readonly TMPro.TextMeshProUGUI Title;
        internal Image Thumbnail;
        internal readonly RectTransform TextViewport;
        internal ArenaCard Arena;
        internal AbilityGridEntry AbilityTile;
        internal bool ShowAbilityTile;
        internal string Hint;
        internal string TextSource;
        internal bool Selected, Hovered, Marked, Disabled, Stepper, Inspectable;
        internal bool VariableName;
        internal Image LeftArrow, RightArrow;
        internal float Scale, Highlight;

        internal Entry(Action<int> activate, Image border,
            TMPro.TextMeshProUGUI title, RectTransform textViewport, string hint)
        {
            Activate = activate; Border = border; Title = title;
            TextViewport = textViewport; Hint = hint;
        }
    }

    /// <summary>
    /// Pairs a fixed label with a Source string that can be replaced later.
    /// </summary>
    private sealed class CaptionEntry
    {
        internal readonly TMPro.TextMeshProUGUI Label;
        internal string Source;
        internal CaptionEntry(TMPro.TextMeshProUGUI label) { Label = label; }
    }

    private CharacterSelectBox[] boxes = Array.Empty<CharacterSelectBox>();
    private readonly List<(CharacterSelectBox Box, CanvasGroup Blend)> gridVisibility = new();
    private string mapSearch = "";
    private readonly Queue<string> importQueue = new();
    /// <summary>
    /// Ordinal comparison, so map keys match only on exact characters.
    /// </summary>
    private readonly Dictionary<string, ArenaArchives.MapInfo> pendingMaps =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Start at -1 so the first real turn or second count, zero or more, always differs.
    /// </summary>
    private int shownDraftTurn = -1, shownDraftSeconds = -1;
    private readonly List<Entry> dockNavigation = new();
    private int dockFocus = -1;
    private int inputFrame = -1, lastLoggedStage = -1, lastLoggedPanel = -1;
    /// <summary>
    /// Reused buffer for GetWorldCorners, which fills four corners; index 0 is bottom-left and 2 is
    /// top-right.
    /// </summary>
    private readonly Vector3[] buttonCorners = new Vector3[4];
    private readonly List<RaycastResult> buttonHits = new();
    private int draftPlayer = -1, draftSeconds = -1;
    private readonly List<CaptionEntry> captions = new();
    private readonly Dictionary<char, bool> supportedGlyphs = new();
    private readonly List<Entry> navigation = new();
    private int page = 5;
    private int releaseTrainingOnFrame = -1, hintRevision = -1;
    private readonly List<(Player Player, bool Ignored)> trainingPlayers = new();
    private readonly List<ArenaCard> arenaCards = new();
    private readonly List<(int Level, bool Custom)> cardLevels = new();

    /// <summary>
    /// Starts from the image's pixel-adjusted rect and narrows it to the visible sprite area before
    /// insetting. Example with a 200x60 area: without arrows or VariableName, the insets are 15 and
    /// 11.4, giving a 170x37.2 viewport. With arrows showing, the horizontal inset is 47 per side,
    /// giving 106 wide.
    /// </summary>
    private void FitVisibleText(Entry entry)
    {
        var image = entry.Border; var cell = image.rectTransform.rect; var bounds = image.GetPixelAdjustedRect();
        var sprite = image.overrideSprite;
        if (sprite != null && sprite.rect.width > 0f && sprite.rect.height > 0f)
        {
            // Matches what preserveAspect draws; a 100x50 sprite in 200x200 bounds gets ratio
            // min(2,4)=2, so it is drawn at 200x100, centred in the cell.
            if (image.preserveAspect && image.type == Image.Type.Simple)
            { var ratio = Mathf.Min(bounds.width / sprite.rect.width, bounds.height / sprite.rect.height); bounds.size = sprite.rect.size * ratio; bounds.center = cell.center; }
            // Padding is the sprite's transparent border in sprite pixels (left, bottom, right,
            // top), scaled here into rect units.
            var border = UnityEngine.Sprites.DataUtility.GetPadding(sprite); var sx = bounds.width / sprite.rect.width; var sy = bounds.height / sprite.rect.height;
            bounds.xMin += border.x * sx; bounds.yMin += border.y * sy; bounds.xMax -= border.z * sx; bounds.yMax -= border.w * sy;
        }
        var showingArrows = entry.LeftArrow != null && entry.LeftArrow.gameObject.activeSelf;
        var horizontalInset = bounds.width * (showingArrows ? 0.235f : 0.075f);
        var verticalInset = bounds.height * (entry.VariableName && !showingArrows ? 0.08f : 0.19f);
        var offset = bounds.center - cell.min;
        var viewportW = Mathf.Max(1f, bounds.width - horizontalInset * 2f);
        var viewportH = Mathf.Max(1f, bounds.height - verticalInset * 2f);
        // Place takes fractions of the cell size, so a zero-sized cell is skipped before dividing.
        if (cell.width <= 0f || cell.height <= 0f) return;
        Place(entry.TextViewport, offset.x / cell.width, offset.y / cell.height, viewportW / cell.width, viewportH / cell.height);
        // Font size is capped by both originalFontSize and 78% of the viewport height.
        RebornTypography.FitControl(entry.Title,
            Mathf.Min(originalFontSize, viewportH * 0.78f),
            bounds.height * (entry.VariableName && !showingArrows ? 0.28f : 0.35f), !showingArrows, entry.VariableName);
    }

    /// <summary>
    /// Diagnostic only. It logs when the button is scaled non-uniformly, differs in aspect from
    /// nativeStart, or its parent cell extends past the canvas rect.
    /// </summary>
    private void VerifyButtonBounds(Entry entry)
    {
        var tr = entry.Border.rectTransform; var scale = tr.localScale;
        var nonUniform = !Mathf.Approximately(scale.x, scale.y);
        // Compares w*nativeH with h*nativeW rather than dividing, so a zero height cannot cause a
        // division by zero.
        var aspect = tr.rect.width * nativeStart.rect.height;
        var nativeAspect = tr.rect.height * nativeStart.rect.width;
        var aspectMismatch = !Mathf.Approximately(aspect, nativeAspect);
        var cell = (RectTransform)tr.parent; cell.GetWorldCorners(buttonCorners);
        var min = (Vector2)canvas.InverseTransformPoint(buttonCorners[0]);
        var max = (Vector2)canvas.InverseTransformPoint(buttonCorners[2]);
        var r = canvas.rect;
        if (nonUniform || aspectMismatch || min.x < r.xMin || min.y < r.yMin || max.x > r.xMax || max.y > r.yMax)
            AbilitySession.CombatLog("ui_button_bounds", $"text='{entry.Title.text}' aspect_ok={!aspectMismatch} uniform={!nonUniform} bounds={min}/{max}");
    }

    private static void VerifyTextBounds(TMPro.TextMeshProUGUI label)
    {
        // ForceMeshUpdate makes textBounds reflect the current text; overflow past the 1-unit
        // tolerance, or TMP's own overflow flag, is logged.
        label.ForceMeshUpdate(); var rect = label.rectTransform.rect; var b = label.textBounds;
        const float epsilon = 1f;
        if (b.min.x < rect.xMin - epsilon || b.max.x > rect.xMax + epsilon ||
            b.min.y < rect.yMin - epsilon || b.max.y > rect.yMax + epsilon || label.isTextOverflowing)
            AbilitySession.CombatLog("ui_text_fit", $"text='{label.text}' rect={rect.size} rendered={b.size} overflow={label.isTextOverflowing}");
    }

    private void ListenForName(Keyboard keyboard)
    {
        // Calling again with the same keyboard does nothing, so TypeName is never subscribed
        // twice.
        if (ReferenceEquals(nameKeyboard, keyboard)) return;
        // Detaches the old keyboard before attaching the new one; passing null just detaches.
        if (nameKeyboard != null) nameKeyboard.onTextInput -= TypeName;
        nameKeyboard = keyboard;
        if (nameKeyboard != null) nameKeyboard.onTextInput += TypeName;
    }

    private void TypeName(char character)
    {
        if (searchingMaps)
        {
            // Map search accepts any non-control character up to 32. offset and focus are reset to
            // 0 so results are shown from the top.
            if (mapSearch.Length >= 32 || char.IsControl(character)) return;
            mapSearch += character; offset = focus = 0; Redraw(); return;
        }
        // Since && binds tighter than ||, input is ignored when no name is being edited, when it
        // already has 18 characters, or when the character is not a letter, digit, space, '-' or
        // '_'.
        if (editName == null || editName.Length >= 18 ||
            !char.IsLetterOrDigit(character) && character != ' ' && character != '-' && character != '_') return;
        editName += character; Redraw();
    }

    /// <summary>Shows each native ability grid, and lets it take input, only while
    /// its box is on the ability menu.</summary>
    private void SyncNativeGrids()
    {
        foreach (var (box, blend) in gridVisibility)
        {
            // Skips boxes or blends that have already been destroyed.
            if (box == null || blend == null) continue;
            var visible = box.menuState == CharSelectMenu.AbilityGrid;
            var alpha = visible ? 1f : 0f;
            // Writes only when something changed.
            if (blend.alpha != alpha || blend.blocksRaycasts != visible || blend.interactable != visible)
            { blend.alpha = alpha; blend.blocksRaycasts = visible; blend.interactable = visible; }
        }
    }


    private void OnDestroy()
    {
        // Previews are stopped before arenaPreviews is disposed.
        StopArenaPreviews();
        arenaPreviews?.Dispose(); arenaPreviews = null;
        hostCrown?.Dispose();
        ListenForName(null);
        foreach (var (_, blend) in gridVisibility) if (blend != null) Destroy(blend);
        // After Clear, SyncNativeGrids has nothing left to touch.
        gridVisibility.Clear(); destroyed = true;
        if (panel != null) Destroy(panel);
        // dock is destroyed separately only when there is no lobbyLayer.
        if (lobbyLayer != null) Destroy(lobbyLayer.gameObject);
        else if (dock != null) Destroy(dock.gameObject);
        if (InTraining)
        {
            ReleaseTrainingPlayers();
            if (trainingHints != null) Destroy(trainingHints.transform.parent.gameObject);
        }
        // Clears the editor reference only if it still points to this instance, so a newer editor
        // that registered itself is kept.
        if (rules != null && ReferenceEquals(rules.Editor, this)) rules.Editor = null;
    }
}
