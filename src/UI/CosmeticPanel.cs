using System.Collections.Generic;
using System.Linq;
using BoplReborn.Cosmetics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplReborn.UI;

/// <summary>
/// The inline colour choice on each lobby seat's colour selector. Left and right go through the
/// game's colours and then the presets; [ and ] turn the seat that last moved to a custom colour one
/// hue step along. A pick shows on the seat's portraits and is kept in the preferences.
/// </summary>
internal sealed class CosmeticPanel : MonoBehaviour
{
    // 24 steps go once round the hue circle.
    const float HueStep = 1f / 24;
    CosmeticsModule module;
    string[] picks = new string[4];
    readonly Dictionary<int, SelectColor> seats = new();
    readonly Dictionary<Image, (Material Original, Material Painted)> painted = new();
    SelectColor focus;

    internal void Setup(CosmeticsModule owner)
    {
        module = owner;
        picks = owner.Preferences.Personal.ToArray();
    }

    int Seat(SelectColor selector) =>
        module != null && selector != null && selector.csb != null && selector.csb.RectangleIndex >= 0 && selector.csb.RectangleIndex < picks.Length
            ? selector.csb.RectangleIndex : -1;

    /// <summary>
    /// Handled unless the seat is unknown, the game has no colours, or Classic keeps the game's own
    /// cycling. A vanilla pick is also selected on the game's selector, so the game's state agrees.
    /// </summary>
    internal bool MoveColor(SelectColor selector, bool forward)
    {
        int seat = Seat(selector);
        if (seat < 0 || selector.playerColors == null || module.Preferences.Classic)
            return false;
        int vanilla = Mathf.Min(selector.playerColors.Length, Palette.Vanilla.Count);
        int preset = PresetIndex(picks[seat]);
        int current = preset >= 0 ? vanilla + preset : Palette.TryVanillaIndex(picks[seat], out int slot) ? slot : selector.selectedIndex;
        int next = Palette.MoveIndex(current, vanilla, forward, index => Free(index, seat));
        if (next < 0)
            return false;
        focus = selector;
        picks[seat] = next < vanilla ? Palette.VanillaId(next) : Palette.Presets[next - vanilla].Id;
        if (next < vanilla)
            selector.Select(next);
        RefreshInline(selector);
        return true;
    }

    static int PresetIndex(string id) => Palette.Presets.Select(preset => preset.Id).ToList().IndexOf(id);

    // A vanilla colour is taken while another joined seat shows it as its own.
    bool Free(int index, int seat) => !seats.Any(other => other.Key != seat && other.Value != null && other.Value.csb != null &&
        other.Value.csb.menuState is CharSelectMenu.Select or CharSelectMenu.AbilityGrid or CharSelectMenu.Ready &&
        other.Value.selectedIndex == index && (picks[other.Key] == null || Palette.TryVanillaIndex(picks[other.Key], out _)));

    /// <summary>
    /// Shows the seat's pick: a vanilla pick through the game's own selection, a preset or custom
    /// colour on a painted copy of the selected material.
    /// </summary>
    internal void RefreshInline(SelectColor selector)
    {
        int seat = Seat(selector);
        if (seat < 0)
            return;
        seats[seat] = selector;
        string id = picks[seat];
        PlayerColors colors = selector.playerColors;
        if (Palette.TryVanillaIndex(id, out int slot) && colors != null && slot < colors.Length && slot != selector.selectedIndex)
            selector.Select(slot);
        uint color = 0;
        bool rgb = !module.Preferences.Classic && !Palette.TryVanillaIndex(id, out _) && Palette.TryResolve(id, out color);
        Material original = colors != null && selector.selectedIndex >= 0 && selector.selectedIndex < colors.Length
            ? colors[selector.selectedIndex].playerMaterial : null;
        foreach (Image image in new[] { selector.character, selector.readyCharacter, selector.wobbleCharacter })
        {
            if (image == null)
                continue;
            Release(image);
            if (!rgb || !CosmeticsModule.Supports(original))
                continue;
            Material copy = new(original);
            CosmeticsModule.PaintPreview(copy, color);
            painted[image] = (image.material, copy);
            image.material = copy;
        }
    }

    void Release(Image image)
    {
        if (!painted.Remove(image, out var entry))
            return;
        // The image is reset only while it still shows the copy; the game may have replaced it.
        if (image != null && image.material == entry.Painted)
            image.material = entry.Original;
        if (entry.Painted != null)
            Destroy(entry.Painted);
    }

    /// <summary>
    /// Saves the picks when they differ from the preferences. A copy is saved, so a failed write
    /// leaves the module's preferences as they were, and the next save tries again.
    /// </summary>
    internal void SaveInlinePicks()
    {
        if (module == null || module.Preferences.Personal.SequenceEqual(picks))
            return;
        CosmeticPreferences next = module.Preferences.Copy();
        next.Personal = picks.ToArray();
        module.Save(next);
    }

    void Update()
    {
        int seat = Seat(focus);
        Keyboard keyboard = Keyboard.current;
        if (seat < 0 || keyboard == null || module.Preferences.Classic)
            return;
        int step = keyboard[Key.RightBracket].wasPressedThisFrame ? 1 : keyboard[Key.LeftBracket].wasPressedThisFrame ? -1 : 0;
        if (step == 0 || !Palette.TryResolve(picks[seat], out uint color))
            return;
        var (hue, saturation, value) = ColorValue.ToHsv(color);
        // Steps on past colours that round to the same RGB or are too dark to read; a grey has no
        // hue to turn, so it stays.
        for (int turn = 1; turn < 24; turn++)
        {
            uint next = ColorValue.FromHsv(hue + step * turn * HueStep, saturation, value);
            if (next == color || !ColorValue.Visible(next))
                continue;
            picks[seat] = Palette.CustomId(next);
            RefreshInline(focus);
            SaveInlinePicks();
            module.PublishOnlineColor();
            return;
        }
    }

    internal void Remove()
    {
        foreach (Image image in painted.Keys.ToArray())
            Release(image);
    }

    void OnDestroy() => Remove();
}
