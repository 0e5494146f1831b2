using System.Linq;
using BoplReborn.Core;
using BoplReborn.Cosmetics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BoplReborn.UI;

/// <summary>
/// The in-match team legend of a team game: one row per team in play, in team order, with its
/// swatch, its name and its players. AccessibleSymbols adds the team's emblem and draws white text
/// on a dark band.
/// </summary>
internal sealed class CosmeticHud : MonoBehaviour
{
    /// <summary>
    /// Null outside a team game or with no players on teams 1 to 4. The legend lives in the active
    /// scene, so it goes with the level.
    /// </summary>
    internal static CosmeticHud Show(CosmeticPreferences preferences)
    {
        if (Settings.Get().GameMode != GameModeSelection.Teams)
            return null;
        var teams = PlayerHandler.Get().PlayerList()
            .Where(player => player != null && player.Team >= 0 && player.Team < preferences.TeamSwatches.Length)
            .GroupBy(player => player.Team).OrderBy(team => team.Key).ToArray();
        if (teams.Length == 0)
            return null;
        var root = new GameObject("Reborn team legend", typeof(RectTransform));
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 90;
        CanvasScaler scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = .5f;
        for (int row = 0; row < teams.Length; row++)
        {
            var (name, emblem, pigment) = Palette.Teams[preferences.TeamSwatches[teams[row].Key]];
            float top = .98f - row * .05f;
            RectTransform band = MainMenuBranding.Slot(root.transform, "Team " + (teams[row].Key + 1), new Vector2(.01f, top - .045f), new Vector2(.26f, top));
            if (preferences.Accessible)
                band.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .8f);
            Image swatch = MainMenuBranding.Slot(band, "Swatch", new Vector2(.02f, .15f), new Vector2(.12f, .85f)).gameObject.AddComponent<Image>();
            swatch.color = CosmeticsModule.ToColor(pigment);
            swatch.raycastTarget = false;
            TextMeshProUGUI label = MainMenuBranding.Slot(band, "Label", new Vector2(.15f, 0), new Vector2(1, 1)).gameObject.AddComponent<TextMeshProUGUI>();
            RebornTypography.Apply(label);
            label.text = (preferences.Accessible ? emblem + " " : "") + name + "  " + string.Join(" ", teams[row].Select(player => "P" + player.Id));
            label.color = preferences.Accessible ? Color.white : CosmeticsModule.ToColor(pigment);
            label.alignment = TextAlignmentOptions.Left;
            label.enableAutoSizing = true;
            label.raycastTarget = false;
        }
        return root.AddComponent<CosmeticHud>();
    }

    // The module destroys only this component, so the legend's objects go with it.
    void OnDestroy() => Destroy(gameObject);
}
