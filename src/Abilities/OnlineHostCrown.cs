/*
 * Holds three separate helpers for the online lobby. OnlineHostCrown polls the Steam lobby owner
 * and places a tinted crown above that player's visible portrait. OnlineProviderGuards patches
 * other plugins' entry points with Harmony prefixes, so their networking or local-only code is
 * skipped online, and swaps team colour arrays between local and online menus.
 * StockArenaPreviewCapture hooks another plugin's preview generator so one capture runs at a time,
 * drops the sprite it would install, and raises that plugin's ready callback afterwards. Both
 * disposable helpers undo their own objects or patches in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BoplReborn.Cosmetics;
using BoplReborn.Core;
using HarmonyLib;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BoplReborn.Abilities;

/// <summary>Tracks the character-select portrait of the visible live host.</summary>
internal sealed class OnlineHostCrown : IDisposable
{
    private readonly CharacterSelectHandler_online menu;
    private readonly RectTransform layer;
    private Image image;
    private Sprite artwork;
    private Texture2D ownTexture;
    private readonly SelectColor local;
    /// <summary>
    /// Unscaled time before which Refresh skips its work, so the crown is repositioned at most
    /// about eight times per second.
    /// </summary>
    private float refreshAt;

    internal OnlineHostCrown(CharacterSelectHandler_online menu, RectTransform layer)
    {
        this.menu = menu;
        this.layer = layer;
        // First SelectColor among the local box's selectables, or null when there is no box or no
        // such selectable; LocalPortrait then always returns null.
        local = menu.characterSelectBox?.selectables.OfType<SelectColor>().FirstOrDefault();
    }

    /// <summary>
    /// Meant to be called repeatedly. The hide checks come before the throttle, so hiding takes
    /// effect on the first call, while repositioning waits out the 0.12 s interval.
    /// </summary>
    internal void Refresh(bool visible)
    {
        if (!visible || !GameLobby.isOnlineGame || GameLobby.isPlayingAReplay
            || !Steamworks.SteamClient.IsValid || SteamManager.instance == null)
        {
            if (image != null && image.enabled) image.enabled = false;
            return;
        }
        if (Time.unscaledTime < refreshAt) return;
        refreshAt = Time.unscaledTime + 0.12f;
        var lobby = SteamManager.instance.currentLobby;
        // A lobby id of 0 gives host 0, which yields no source, so the crown is hidden.
        ulong host = lobby.Id == 0 ? 0 : lobby.Owner.Id;
        // The local player uses LocalPortrait. Anyone else uses the first visible network box
        // whose connected player id equals the owner id, and then that box's first character image
        // that passes Shown.
        Image source = host == 0 ? null : host == Steamworks.SteamClient.SteamId.Value
            ? LocalPortrait()
            : menu.networkPlayerBoxes.FirstOrDefault(box =>
                box != null && box.isVisible && box.connectedPlayer != null
                && box.connectedPlayer.id == host)?.characters.FirstOrDefault(Shown);
        if (source == null)
        {
            if (image != null) image.enabled = false;
            return;
        }
        if (image == null)
        {
            // The sprite is looked up or generated only once and kept for later images;
            // CreateArtwork is the fallback when no loaded sprite has that name.
            if (artwork == null)
                artwork = Resources.FindObjectsOfTypeAll<Sprite>()
                    .FirstOrDefault(sprite => sprite.name == "AbilitySelector_Components_12")
                    ?? CreateArtwork();
            var crown = new GameObject("Reborn host crown", typeof(RectTransform),
                typeof(CanvasRenderer), typeof(Image));
            image = crown.GetComponent<Image>();
            image.sprite = artwork;
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.rectTransform.SetParent(layer, false);
            // Both anchors sit on the layer pivot, which is the origin of the layer's local space,
            // so anchoredPosition equals the local point from InverseTransformPoint below.
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = layer.pivot;
            // Bottom-centre pivot makes the crown rest on the point it is placed at.
            image.rectTransform.pivot = new Vector2(0.5f, 0f);
        }
        RectTransform target = image.rectTransform;
        RectTransform head = source.rectTransform;
        Rect area = head.rect;
        // Top-centre of the portrait rect, in world space.
        Vector3 site = head.TransformPoint(new Vector3(area.center.x, area.yMax, 0));
        // The portrait width is converted into layer units and scaled by 0.27. For example, a
        // portrait 200 units wide gives a crown 54 wide; with the 40x32 generated sprite it is
        // 43.2 high and lifted 5.4 units above the portrait.
        float width = layer.InverseTransformVector(
            head.TransformVector(Vector3.right * area.width)).magnitude * 0.27f;
        target.sizeDelta = new Vector2(width, width * artwork.rect.height / artwork.rect.width);
        target.anchoredPosition = (Vector2)layer.InverseTransformPoint(site)
            + Vector2.up * (width * 0.10f);
        var outline = CosmeticsModule.LobbyPortraitColor(host, source);
        // Alpha is forced to 1, so only the hue of the outline colour is taken.
        image.color = new Color(outline.r, outline.g, outline.b, 1f);
        image.enabled = true;
    }

    private Image LocalPortrait()
    {
        if (local == null || menu.characterSelectBox.menuState == CharSelectMenu.Disable)
            return null;
        // Only Select and Ready prefer readyCharacter; every state, including those two when the
        // ready portrait is hidden, falls back to wobble and then base.
        var state = menu.characterSelectBox.menuState;
        // In Select and Ready the ready portrait wins; otherwise wobble, then the base
        // portrait.
        if (state == CharSelectMenu.Select || state == CharSelectMenu.Ready)
        {
            if (Shown(local.readyCharacter)) return local.readyCharacter;
        }
        return Shown(local.wobbleCharacter) ? local.wobbleCharacter
            : Shown(local.character) ? local.character : null;
    }

    /// <summary>
    /// A portrait counts only when it is active, has non-zero alpha of its own and inherited from
    /// parent canvas groups, and is not culled, so faded or hidden copies are skipped.
    /// </summary>
    private static bool Shown(Image portrait)
        => portrait != null && portrait.isActiveAndEnabled && portrait.color.a > 0
            && portrait.canvasRenderer.GetInheritedAlpha() > 0 && !portrait.canvasRenderer.cull;

    /// <summary>
    /// Rasterises a seven-point crown polygon into a 40x32 grayscale texture with 2x2 supersampling
    /// for antialiased edges.
    /// </summary>
    private Sprite CreateArtwork()
    {
        var points = new Vector2[]
        {
            new Vector2(6, 8), new Vector2(2, 23), new Vector2(12, 18), new Vector2(20, 28),
            new Vector2(28, 18), new Vector2(38, 23), new Vector2(34, 8)
        };
        // Even-odd point-in-polygon test: a ray going right from z toggles inside once for each
        // edge it crosses.
        bool Contains(Vector2 z)
        {
            bool inside = false;
            for (int a = 0, b = points.Length - 1; a < points.Length; b = a++)
            {
                var p = points[a];
                var q = points[b];
                // The first condition excludes edges that do not straddle z.y, including
                // horizontal ones, so the division never has q.y equal to p.y.
                if (p.y > z.y != q.y > z.y && z.x < (q.x - p.x) * (z.y - p.y) / (q.y - p.y) + p.x)
                    inside = !inside;
            }
            return inside;
        }
        var pixels = new Color32[40 * 32];
        var bead = new Vector2(20, 18);
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 40; x++)
            {
                int hits = 0, dark = 0;
                for (int sy = 0; sy < 2; sy++)
                    for (int sx = 0; sx < 2; sx++)
                    {
                        // Four samples at the quarter offsets inside pixel (x, y).
                        var p = new Vector2(x + (sx + 0.5f) / 2, y + (sy + 0.5f) / 2);
                        if (!Contains(p)) continue;
                        hits++;
                        // Counts samples that also lie in the polygon shrunk by 0.76 about (20,
                        // 18), tested by scaling the sample outward instead.
                        if (Contains(bead + (p - bead) / 0.76f)) dark++;
                    }
                // Pixels with no hits keep the default transparent black.
                if (hits == 0) continue;
                // Inner samples push the value to 255 and rim-only samples leave it at 18. For
                // example, 4 hits with 2 inner give 18 + 474/4 = 136, and alpha is hits*255/4, so
                // 1 hit gives 63.
                byte value = (byte)(18 + dark * 237 / hits);
                pixels[y * 40 + x] = new Color32(value, value, value, (byte)(hits * 255 / 4));
            }
        ownTexture = new Texture2D(40, 32, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear
        };
        ownTexture.SetPixels32(pixels);
        // No mipmaps are built, and the CPU-side copy is released after upload.
        ownTexture.Apply(false, true);
        return Sprite.Create(ownTexture, new Rect(0, 0, 40, 32), new Vector2(.5f, .5f));
    }

    /// <summary>
    /// The sprite and texture are destroyed only when CreateArtwork made them; a sprite found among
    /// loaded resources is left alone.
    /// </summary>
    public void Dispose()
    {
        if (image != null) Object.Destroy(image.gameObject);
        if (ownTexture != null)
        {
            Object.Destroy(artwork);
            Object.Destroy(ownTexture);
        }
    }
}

/// <summary>Keeps independently distributed Bopl+ providers inside their current netcode.</summary>
internal sealed class OnlineProviderGuards : IDisposable
{
    /// <summary>
    /// These ids serve both as keys into the loaded plugin table and as Harmony owner ids when
    /// patches are matched.
    /// </summary>
    internal const string Shift = "local.boplarsenal.possession";
    internal const string Botl = "com.Shayos.BoplBotl";
    internal const string FixedLocal = "com.geddesworks.fixedmorebopl";
    internal const string MoreTeams = "com.geddesworks.boplmorecolors";
    private readonly OnlineRulesLobby room;
    private readonly Harmony harmony = new Harmony("boplreborn.online.providers");
    /// <summary>
    /// First teamColors array seen per TeamColors asset, kept so expanded arrays can be replaced by
    /// the stock ones.
    /// </summary>
    private readonly Dictionary<TeamColors, TeamColor[]> nativeTeamColors = new();
    /// <summary>
    /// Read by the static patch callbacks. It is set only after every patch succeeded.
    /// </summary>
    private static OnlineProviderGuards active;

    internal OnlineProviderGuards(OnlineRulesLobby room)
    {
        this.room = room;
        // If any lookup or patch throws, Dispose removes the patches already installed under this
        // Harmony id, and the exception is rethrown.
        try
        {
            if (Chainloader.PluginInfos.ContainsKey(Shift))
            {
                var shift = ArenaMapNetwork.Verify(Shift,
                    "f9b26f45f6ccc51007f42059a5eee786b9b7707d006f233579a542a0436067a0");
                // These prefixes go on the other plugin's own postfixes, so its round-pool read
                // and write is skipped whenever AllowProviderNetwork returns false.
                GuardPatch(typeof(NetworkTools), nameof(NetworkTools.EncodeStartRequest),
                    Shift, "WriteRoundPool");
                GuardPatch(typeof(NetworkTools), nameof(NetworkTools.ReadStartRequest),
                    Shift, "ReadRoundPool");
                Guard(shift.GetType("BoplArsenal.RandomLobbySettings", true),
                    "Update", nameof(AllowProviderNetwork));
            }
            if (Chainloader.PluginInfos.ContainsKey(Botl))
            {
                var botl = ArenaMapNetwork.Verify(Botl,
                    "a52c609fe21821e87d12e5b9bf85fed3d6a7e3725601fb00b52f7abe9e3142ec");
                var bots = botl.GetType("BoplBotl.OnlineBots", true);
                // A prefixed count getter makes the bot count read as 0 while provider networking
                // is disallowed.
                Guard(bots, "get_Count", nameof(AllowBotCount));
                Guard(bots, "SetCount", nameof(AllowProviderNetwork));
                harmony.Patch(
                    AccessTools.DeclaredMethod(botl.GetType("BoplBotl.OnlineBotButton", true),
                        "LateUpdate"),
                    postfix: new HarmonyMethod(typeof(OnlineProviderGuards),
                        nameof(PlaceBotIndicator)));
            }
            // Exact patch counts are required, so a changed patch set makes the constructor throw.
            GuardLocalPatches(FixedLocal,
                "9b7085eb89bff3f7d9b8a9fb2aaec4cbe2a07b30743241e648bee6751341b215", 12);
            GuardLocalPatches(MoreTeams,
                "fde99840384e560e8f79712ca9dc122244ceca4bb3b114cf5ee7b92869c877e1", 2);
            if (Chainloader.PluginInfos.TryGetValue(MoreTeams, out var moreTeams))
            {
                var expansion = moreTeams.Instance.GetType().Assembly.GetType(
                    "BoplMoreColors.Patches.ColorExpansionPatch", true);
                Guard(expansion, "ExpandTeamColors", nameof(PrepareLocalTeamAsset));
                // Priority First makes the stock colours go back before other prefixes on the
                // online Awake run.
                harmony.Patch(AccessTools.DeclaredMethod(
                    typeof(CharacterSelectHandler_online), "Awake"),
                    prefix: new HarmonyMethod(typeof(OnlineProviderGuards),
                        nameof(RestoreOnlineTeamAssets)) { priority = Priority.First });
            }
            active = this;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Finds the only postfix on the native method owned by owner and declared in a type named
    /// patchType. SingleOrDefault throws if two match, and no match makes Apply throw.
    /// </summary>
    private void GuardPatch(Type native, string method, string owner, string patchType)
    {
        var patch = Harmony.GetPatchInfo(AccessTools.DeclaredMethod(native, method))
            ?.Postfixes.SingleOrDefault(candidate => candidate.owner == owner
                && candidate.PatchMethod.DeclaringType?.Name == patchType);
        Apply(patch?.PatchMethod, nameof(AllowProviderNetwork));
    }

    private void Guard(Type type, string method, string guard)
        => Apply(AccessTools.DeclaredMethod(type, method), guard);

    private void Apply(MethodInfo target, string guard)
    {
        if (target == null) throw new MissingMethodException("An optional provider changed its online entry point.");
        harmony.Patch(target, prefix: new HarmonyMethod(
            typeof(OnlineProviderGuards), guard));
    }

    /// <summary>
    /// Blocks only when a guard is active and its room reports OwnsExpanded true; with no active
    /// guard, everything is allowed.
    /// </summary>
    private static bool AllowProviderNetwork() => active?.room.OwnsExpanded != true;

    private void GuardLocalPatches(string owner, string digest, int expected)
    {
        if (!Chainloader.PluginInfos.ContainsKey(owner)) return;
        ArenaMapNetwork.Verify(owner, digest);
        // Every method patched under the owner's Harmony id. Each owned prefix or postfix handler
        // is then itself prefixed so it runs only offline.
        var methods = new Harmony(owner).GetPatchedMethods().ToArray();
        if (methods.Length != expected) throw new InvalidOperationException(
            "Unexpected patch set for " + owner + ".");
        foreach (var method in methods)
        {
            var info = Harmony.GetPatchInfo(method);
            // Transpilers and finalizers cannot be skipped by a prefix on a handler, so their
            // presence is rejected outright.
            if (info.Transpilers.Concat(info.Finalizers).Any(patch => patch.owner == owner))
                throw new InvalidOperationException("Unsupported online patch type for "
                    + owner + " on " + method.Name + ".");
            foreach (var patch in info.Prefixes.Concat(info.Postfixes).Where(patch => patch.owner == owner))
            {
                var handler = patch.PatchMethod;
                if (handler.ReturnType != typeof(void) && handler.ReturnType != typeof(bool))
                    throw new InvalidOperationException("Unsupported online patch return for "
                        + owner + " on " + method.Name + ".");
                // Bool handlers are prefixes that can cancel the original. When such a handler is
                // skipped, AllowLocalPrefix reports true for it, so the original still runs.
                Apply(handler, handler.ReturnType == typeof(bool)
                    ? nameof(AllowLocalPrefix) : nameof(AllowLocalPatch));
            }
        }
    }

    private static bool AllowLocalPatch() => !GameLobby.isOnlineGame;
    private static bool AllowLocalPrefix(ref bool __result)
    {
        if (AllowLocalPatch()) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// __0 is the first argument of the expansion method. Online, the expansion is skipped.
    /// Offline, the first box with a usable selector either records its stock array or has it put
    /// back, so each expansion starts from stock colours.
    /// </summary>
    private static bool PrepareLocalTeamAsset(CharacterSelectHandler __0)
    {
        if (!AllowLocalPatch()) return false;
        if (active == null || __0.characterSelectBoxes == null) return true;
        foreach (var box in __0.characterSelectBoxes)
        {
            if (box == null) continue;
            var selector = box.GetComponentInChildren<TeamSelector>(true);
            if (selector == null || selector.teams == null || selector.teams.teamColors == null)
                continue;
            var teams = selector.teams;
            if (active.nativeTeamColors.TryGetValue(teams, out var native))
                teams.teamColors = native;
            else
                active.nativeTeamColors.Add(teams, teams.teamColors);
            break;
        }
        return true;
    }

    /// <summary>
    /// Runs before the online select handler's Awake, so the online menu sees the recorded stock
    /// arrays instead of expanded ones.
    /// </summary>
    private static void RestoreOnlineTeamAssets()
    {
        if (active == null) return;
        foreach (var saved in active.nativeTeamColors)
            if (saved.Key != null) saved.Key.teamColors = saved.Value;
    }

    /// <summary>
    /// The triple-underscore parameters receive the private fields _rect and _label. Online only,
    /// the indicator is pinned near the bottom-right corner at 0.66 scale.
    /// </summary>
    private static void PlaceBotIndicator(RectTransform ____rect,
        TextMeshProUGUI ____label)
    {
        if (____rect == null || !GameLobby.isOnlineGame) return;
        var anchor = new Vector2(0.98f, 0.04f);
        ____rect.anchorMin = ____rect.anchorMax = ____rect.pivot = anchor;
        ____rect.anchoredPosition = Vector2.zero;
        ____rect.localScale = Vector3.one * 0.66f;
        if (____label != null) RebornTypography.Apply(____label, null);
    }
    private static bool AllowBotCount(ref int __result)
    {
        if (AllowProviderNetwork()) return true;
        __result = 0;
        return false;
    }

    /// <summary>
    /// Restoring comes first because it needs active still set; active is cleared only if it is
    /// still this guard.
    /// </summary>
    public void Dispose()
    {
        if (active == this) RestoreOnlineTeamAssets();
        harmony.UnpatchSelf();
        if (active == this) active = null;
    }
}

/// <summary>Adapts attributed catalogue captures to the stock one-shot driver.</summary>
internal sealed class StockArenaPreviewCapture
{
    /// <summary>
    /// Set only after Install found every type and applied every patch; until then Available is
    /// false and TryStart refuses.
    /// </summary>
    private static StockArenaPreviewCapture instance;
    /// <summary>
    /// The generator's static busy flag; holding it true keeps the generator's own scheduling from
    /// starting another capture.
    /// </summary>
    private readonly AccessTools.FieldRef<bool> running;
    private readonly System.Reflection.FieldInfo driverHost;
    private readonly Func<int, IEnumerator> capture;
    private readonly Func<int, IEnumerator> customCapture;
    private readonly Action<int> ready;
    /// <summary>
    /// Id being captured for stock arenas; activeCustom holds the custom-domain id.
    /// </summary>
    private int? active;
    private int? activeCustom;
    private Sprite captured;
    private StockArenaPreviewCapture(Type generator, Type driver, Type library)
    {
        running = AccessTools.StaticFieldRefAccess<bool>(
            AccessTools.DeclaredField(generator, "_running"));
        driverHost = AccessTools.DeclaredField(driver, "Host");
        capture = (Func<int, IEnumerator>)AccessTools.DeclaredMethod(
            generator, "CaptureRoutine").CreateDelegate(typeof(Func<int, IEnumerator>));
        customCapture = (Func<int, IEnumerator>)AccessTools.DeclaredMethod(
            generator, "CustomCaptureRoutine").CreateDelegate(typeof(Func<int, IEnumerator>));
        ready = (Action<int>)AccessTools.DeclaredMethod(library, "RaisePreviewReady")
            .CreateDelegate(typeof(Action<int>));
    }

    /// <summary>
    /// Returns silently when the plugin is absent or its assembly hash differs. GetType with true
    /// throws when an expected type is missing.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.TryGetValue(ArenaMapNetwork.Preview, out var info)
            || info.Instance == null) return;
        var assembly = info.Instance.GetType().Assembly;
        // Unknown harness versions keep the bridge absent.
        using var file = System.IO.File.OpenRead(assembly.Location);
        using var sha = System.Security.Cryptography.SHA256.Create();
        if (CanonicalData.Hex(sha.ComputeHash(file))
            != "24852b502356f14b84c8766c4317713cd17a8b24c5c5994620439e0c801bb8d8") return;
        var generator = assembly.GetType("PMod.MapPreviewGenerator.PreviewGenerator", true);
        var bridge = new StockArenaPreviewCapture(generator,
            assembly.GetType("PMod.MapPreviewGenerator.MapPreviewGeneratorPlugin+Driver", true),
            assembly.GetType("PMod.MapPreviewGenerator.PreviewLibrary", true));
        var manager = assembly.GetType("PMod.MapPreviewGenerator.MapPreviewManager", true);
        harmony.Patch(AccessTools.DeclaredMethod(manager, "InstallRealPreview"),
            prefix: new HarmonyMethod(typeof(StockArenaPreviewCapture), nameof(UseStockCacheOnly)));
        // In both named nested iterators, MoveNext has its List<int>.Add calls rerouted to
        // Requeue.
        foreach (var name in new[] { "<CaptureRoutine>d__20", "<CaptureCore>d__21" })
        {
            var iterator = generator.GetNestedType(name,
                System.Reflection.BindingFlags.NonPublic);
            harmony.Patch(AccessTools.DeclaredMethod(iterator, "MoveNext"), transpiler: new HarmonyMethod(
                typeof(StockArenaPreviewCapture), nameof(KeepQueueDomainsSeparate)));
        }
        instance = bridge;
    }

    internal static bool IsCapturingCustom => instance?.activeCustom != null;

    internal static bool Available => instance != null;

    /// <summary>
    /// True when scene equals the active stock id plus 6; for example, id 3 matches scene 9.
    /// </summary>
    internal static bool IsCapturingScene(int scene)
        => instance?.active is { } id && scene == id + 6;

    /// <summary>
    /// Refuses online, when the bridge is not installed, when any capture is in flight (including
    /// the generator's own), or when the static driver host is missing or inactive.
    /// </summary>
    internal static bool TryStart(int id, bool custom = false)
    {
        var bridge = instance;
        var host = bridge?.driverHost.GetValue(null) as MonoBehaviour;
        if (GameLobby.isOnlineGame || bridge == null || bridge.active != null
            || bridge.activeCustom != null || bridge.running() || host == null
            || !host.isActiveAndEnabled) return false;
        host.StartCoroutine(bridge.Capture(id, custom));
        return true;
    }

    /// <summary>
    /// For the stock id being captured, the sprite is kept for cleanup and the real install is
    /// skipped; other ids install normally.
    /// </summary>
    private static bool UseStockCacheOnly(int __0, Sprite __1)
    {
        if (instance == null || instance.active != __0) return true;
        instance.captured = __1;
        return false;
    }

    /// <summary>
    /// The receiver and id are already on the stack in the order Requeue takes them. The opcode
    /// becomes a plain call because Requeue is static.
    /// </summary>
    private static IEnumerable<HarmonyLib.CodeInstruction> KeepQueueDomainsSeparate(
        IEnumerable<HarmonyLib.CodeInstruction> source)
    {
        var add = typeof(List<int>).GetMethod(nameof(List<int>.Add));
        var requeue = typeof(StockArenaPreviewCapture).GetMethod(nameof(Requeue),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        foreach (var instruction in source)
        {
            if (instruction.Calls(add))
            {
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = requeue;
            }
            yield return instruction;
        }
    }

    private static void Requeue(List<int> queue, int id)
    {
        // Drops the id this bridge is capturing so the generator does not queue it again.
        if (instance?.active != id) queue.Add(id);
    }

    /// <summary>
    /// Marks the domain and the generator's busy flag, then forwards the stock routine's yields one
    /// by one.
    /// </summary>
    private IEnumerator Capture(int id, bool custom)
    {
        if (custom) activeCustom = id;
        else active = id;
        running() = true;
        AbilitySession.Log("arena_preview_requested domain=" +
            (custom ? "custom" : "stock") + " id=" + id);
        try
        {
            var stock = custom ? customCapture(id) : capture(id);
            try
            {
                while (stock.MoveNext()) yield return stock.Current;
            }
            finally
            {
                (stock as IDisposable)?.Dispose();
            }
        }
        finally
        {
            // Runs however the iteration ends. Both ids are cleared, the intercepted sprite and
            // its texture are destroyed since their install was skipped, and the busy flag is
            // released.
            active = null;
            activeCustom = null;
            if (captured != null)
            {
                UnityEngine.Object.Destroy(captured.texture);
                UnityEngine.Object.Destroy(captured);
                captured = null;
            }
            running() = false;
        }
        // Reached only when the routine completed without throwing.
        ready(id);
    }
}
