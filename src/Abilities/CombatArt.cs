/*
 * Loads embedded PNG sprites and builds synthesized audio clips for each combat ability, and
 * registers a destroy callback for every Unity object it creates with the caller's AbilityScope.
 * Create assembles the per-kind bundle of art and three phase sounds. During play, Cue and
 * StatusCue play a sound through a shared pool of six AudioSources. They then show a fading
 * CombatCue from one of two pools of twelve, reusing a slot once its component has disabled
 * itself. ClearCues tears all pools down, and CombatIndicator follows a FixTransform until that
 * transform is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BoplFixedMath;
using BoplReborn.Core;
using UnityEngine;

namespace BoplReborn.Abilities;

internal static class CombatArt
{
    /// <summary>
    /// Slots are filled lazily by ShowCue and count as free when null or when their CombatCue has
    /// disabled itself after fading. Visuals serves Cue and StatusCues serves StatusCue, so general
    /// cues cannot take the slots that status marks need.
    /// </summary>
    static readonly CombatCue[] Visuals = new CombatCue[12];
    static readonly CombatCue[] StatusCues = new CombatCue[12];
    /// <summary>
    /// A voice is reused once it stops playing; when all six are busy, PlaySound drops the new
    /// sound.
    /// </summary>
    static readonly AudioSource[] Voices = new AudioSource[6];

    internal static Sprite LoadTargetMarker(AbilityScope scope)
    {
        return Load("target-world", 170, scope);
    }

    internal static Sprite LoadMenuIcon(CombatKind kind, AbilityScope scope)
    {
        // Stripping the prefix turns an id such as "reborn.momentum_link" into "momentum_link",
        // which Load reads as resource "CombatArt.momentum_link.png".
        string name = CombatBalance.Id(kind)["reborn.".Length..];
        return Load(name, 100, scope);
    }

    internal static (
        Sprite Icon,
        Sprite HudIcon,
        Sprite World,
        Sprite Impact,
        Sprite Mark,
        Sprite Swing,
        AudioClip[] Sounds
    ) Create(CombatKind kind, AbilityScope scope)
    {
        string name = CombatBalance.Id(kind)["reborn.".Length..];
        // Pinball and Gyroscope break the name + "-world" pattern; Gyroscope loads "gyro-world"
        // rather than "gyroscope-world".
        string worldName = kind switch
        {
            CombatKind.Pinball => "pinball-world",
            CombatKind.Gyroscope => "gyro-world",
            _ => name + "-world"
        };
        // One clip per phase 0 to 2, each named "<id>.<phase>" by Sound.
        var sounds = new AudioClip[3];
        for (int phase = 0; phase < sounds.Length; phase++)
            sounds[phase] = Sound(kind, phase, scope);
        var icon = Load(name, 100, scope);
        var hud = Load(name + "-hud", 50, scope);
        var world = Load(worldName, WorldPixelsPerUnit(kind), scope);
        // Siphon and Hammer use their own impact art, the three status shots load "<name>-burst",
        // and every other kind gets null.
        var impact = kind switch
        {
            CombatKind.Siphon => Load("siphon-flow", 115, scope),
            CombatKind.Hammer => Load("impact-world", 100, scope),
            _ => CombatBalance.IsStatusShot(kind) ? Load(name + "-burst", 100, scope) : null
        };
        // Mark exists only for status shots and Swing only for Hammer; callers must accept null in
        // both.
        return (
            icon,
            hud,
            world,
            impact,
            CombatBalance.IsStatusShot(kind) ? Load(name + "-mark", 100, scope) : null,
            kind == CombatKind.Hammer ? Load("swing-world", 100, scope) : null,
            sounds
        );
    }

    // UnityEngine.Sprite's pixels-per-unit parameter is the inverse of the
    // world size: larger values make smaller sprites.
    static float WorldPixelsPerUnit(CombatKind kind) => kind switch
    {
        CombatKind.Pinball => 148,
        CombatKind.Bolas => 184,
        CombatKind.Ink => 155,
        CombatKind.Seal => 169,
        CombatKind.Boomerang => 154,
        CombatKind.Sawblade => 177,
        _ => 100
    };

    static Sprite Load(string name, float pixelsPerUnit, AbilityScope scope)
    {
        var assembly = typeof(CombatArt).Assembly;
        using Stream stream = assembly.GetManifestResourceStream("CombatArt." + name + ".png")
            ?? throw new InvalidOperationException("Missing combat sprite: " + name);
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            name = name
        };
        // Ownership is registered before decoding, so the scope still destroys the texture when
        // LoadImage fails and this method throws.
        scope.Own(() => UnityEngine.Object.Destroy(texture));
        // LoadImage replaces the 2x2 placeholder with the image's own size, and passing true marks
        // the texture non-readable after upload.
        if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true))
            throw new InvalidOperationException("Cannot decode combat sprite: " + name);
        // Only hourglass-world uses an inset rect: 182 by 182 starting at (5, 5). For this rect to
        // fit, its image must be at least 187 pixels on each side.
        var rect = name == "hourglass-world"
            ? new Rect(5, 5, 182, 182)
            : new Rect(0, 0, texture.width, texture.height);
        // The pivot is at the centre, so the sprite is drawn centred on the cue or indicator
        // position.
        var sprite = Sprite.Create(
            texture,
            rect,
            new Vector2(0.5f, 0.5f),
            pixelsPerUnit,
            0,
            SpriteMeshType.FullRect
        );
        sprite.name = name;
        scope.Own(() => UnityEngine.Object.Destroy(sprite));
        return sprite;
    }

    static AudioClip Sound(CombatKind kind, int phase, AbilityScope scope)
    {
        // The same rate goes to CombatSound and AudioClip.Create, so samples play at the intended
        // speed; for example, 11025 mono samples last half a second.
        const int rate = 22050;
        var samples = CombatSound.Create(kind, phase, rate);
        var clip = AudioClip.Create(CombatBalance.Id(kind) + "." + phase, samples.Length, 1, rate, false);
        clip.SetData(samples, 0);
        scope.Own(() => UnityEngine.Object.Destroy(clip));
        return clip;
    }

    internal static void Cue(
        Sprite sprite,
        AudioClip sound,
        Vec2 position,
        float size,
        bool ring = false
    )
    {
        // The sound plays even when the visual is dropped for lack of a free slot.
        if (sound != null) PlaySound(sound, position);
        var session = AbilitySession.PresentationSettings;
        // EffectsScale is a percentage: at 150, a size of 2 becomes 3, and with no settings the
        // size is unchanged.
        size *= (session?.EffectsScale.Value ?? 100) * 0.01f;
        // The limit is how many Visuals slots ShowCue may scan, so a limit of 4 allows at most
        // four general cues at once and 0 shows none.
        int limit = session?.EffectsLimit.Value ?? Visuals.Length;
        ShowCue(Visuals, limit, sprite, position, size, ring, 0.22f, 0, 80);
    }

    internal static void StatusCue(
        Sprite sprite,
        AudioClip sound,
        Vec2 position,
        SpriteRenderer target,
        float size,
        float duration
    )
    {
        if (sound != null) PlaySound(sound, position);
        // Status cues may use the whole pool, last for the caller's duration and draw three
        // sorting orders above the target. Without a target they draw on layer 0 at order 90.
        ShowCue(
            StatusCues,
            StatusCues.Length,
            sprite,
            position,
            size,
            false,
            duration,
            target != null ? target.sortingLayerID : 0,
            target != null ? target.sortingOrder + 3 : 90
        );
    }

    /// <summary>
    /// Scans the first budget slots, creating a CombatCue in an empty slot or skipping ones still
    /// enabled, and starts the first free one. When every slot within the budget is busy, nothing
    /// is shown. Exceptions are logged here and not rethrown, so a failing effect does not
    /// interrupt the caller.
    /// </summary>
    static void ShowCue(
        CombatCue[] pool,
        int budget,
        Sprite sprite,
        Vec2 position,
        float size,
        bool ring,
        float duration,
        int layer,
        int order
    )
    {
        try
        {
            for (int i = 0; i < budget; i++)
            {
                var cue = pool[i];
                if (cue == null)
                {
                    var owner = new GameObject("Reborn combat cue");
                    cue = pool[i] = owner.AddComponent<CombatCue>();
                }
                else if (cue.enabled)
                    continue;
                cue.Begin(sprite, (Vector3)position, size, ring, duration, layer, order);
                return;
            }
        }
        catch (Exception exception) { AbilitySession.LogFailure("combat_cue_failed", exception); }
    }

    internal static void PlaySound(AudioClip sound, Vec2 position, float volume = 0.4f)
    {
        // EffectsVolume is a percentage: the default 0.4 at 50 becomes 0.2. A result of zero or
        // less returns before any voice is created.
        volume *= (AbilitySession.PresentationSettings?.EffectsVolume.Value ?? 100) * 0.01f;
        if (volume <= 0) return;
        try
        {
            for (int i = 0; i < Voices.Length; i++)
            {
                var voice = Voices[i];
                if (voice == null)
                {
                    var owner = new GameObject("Reborn combat voice");
                    voice = Voices[i] = owner.AddComponent<AudioSource>();
                    voice.playOnAwake = false;
                    // The source is mostly 3D, fading with distance between 5 and 30 units from
                    // the listener.
                    voice.spatialBlend = 0.7f;
                    voice.minDistance = 5;
                    voice.maxDistance = 30;
                }
                else if (voice.isPlaying)
                    continue;
                voice.transform.position = (Vector3)position;
                voice.clip = sound;
                voice.volume = volume;
                voice.Play();
                return;
            }
        }
        catch (Exception exception) { AbilitySession.LogFailure("combat_audio_failed", exception); }
    }

    /// <summary>
    /// Destroys every pooled object and empties all three arrays. The next cue or sound then builds
    /// fresh objects instead of reusing ones already queued for destruction.
    /// </summary>
    internal static void ClearCues()
    {
        foreach (var cue in Visuals)
            if (cue != null) UnityEngine.Object.Destroy(cue.gameObject);
        foreach (var cue in StatusCues)
            if (cue != null) UnityEngine.Object.Destroy(cue.gameObject);
        foreach (var voice in Voices)
            if (voice != null)
            {
                voice.Stop();
                UnityEngine.Object.Destroy(voice.gameObject);
            }
        Array.Clear(Visuals, 0, Visuals.Length);
        Array.Clear(StatusCues, 0, StatusCues.Length);
        Array.Clear(Voices, 0, Voices.Length);
    }
}

/// <summary>
/// A pooled one-shot sprite effect: Begin enables it, and Update fades and enlarges it until the
/// duration runs out. Update then disables both the renderer and the component, which frees the
/// slot for ShowCue.
/// </summary>
public sealed class CombatCue : MonoBehaviour
{
    SpriteRenderer renderer;
    float age, size, duration;
    bool rotate;

    internal void Begin(
        Sprite sprite,
        Vector3 position,
        float scale,
        bool ring,
        float seconds,
        int layer,
        int order
    )
    {
        if (renderer == null)
            renderer = gameObject.AddComponent<SpriteRenderer>();
        renderer.sortingLayerID = layer;
        renderer.sortingOrder = order;
        renderer.sprite = sprite;
        renderer.color = Color.white;
        // Enabling the component marks the slot busy for ShowCue and restarts Update.
        renderer.enabled = enabled = true;
        transform.SetPositionAndRotation(position, Quaternion.identity);
        transform.localScale = Vector3.one * scale;
        size = scale;
        rotate = ring;
        duration = seconds;
        age = 0;
    }

    void Update()
    {
        age += Time.deltaTime;
        if (renderer == null) { enabled = false; return; }
        // With a duration of zero, any positive elapsed time gives infinity here, so the cue hides
        // on its first update.
        float progress = age / duration;
        if (progress >= 1) { renderer.enabled = enabled = false; return; }
        // Alpha stays at 1 for the first third, then falls linearly: progress 0.5 gives 0.75 and
        // 0.8 gives 0.3.
        float a = Mathf.Min(1, (1 - progress) * 1.5f);
        renderer.color = new Color(1, 1, 1, a);
        // Grows from the starting size to 1.27 times it by the end.
        transform.localScale = Vector3.one * (size * (1 + progress * 0.27f));
        if (rotate) transform.Rotate(0, 0, 260 * Time.deltaTime);
    }
}

/// <summary>
/// Keeps a sprite above a FixTransform, offset upward by height and spinning at spin degrees per
/// second. It destroys its own GameObject once the focus is null or destroyed.
/// </summary>
public sealed class CombatIndicator : MonoBehaviour
{
    FixTransform focus;
    SpriteRenderer sprite;
    float size, spin, height;

    internal static CombatIndicator Create(Sprite art, FixTransform focus, float size, float spin, float height = 0)
    {
        var owner = new GameObject("Reborn combat indicator");
        var renderer = owner.AddComponent<SpriteRenderer>();
        renderer.sprite = art;
        renderer.sortingOrder = 80;
        var indicator = owner.AddComponent<CombatIndicator>();
        indicator.focus = focus;
        indicator.sprite = renderer;
        indicator.size = size;
        indicator.spin = spin;
        indicator.height = height;
        // Running LateUpdate at once places and scales the sprite before its first frame; if the
        // focus is already gone, the indicator destroys itself straight away.
        indicator.LateUpdate();
        return indicator;
    }

    internal void SetCharge(float fraction)
    {
        // Replaces the size given to Create: fraction 0 gives 1.2, 0.5 gives 1.65 and 1 gives 2.1.
        // Alpha takes the unclamped fraction, so 0.5 gives 0.8.
        size = 1.2f + Mathf.Clamp01(fraction) * 0.9f;
        if (sprite != null)
            sprite.color = new Color(1, 1, 1, 0.6f + fraction * 0.4f);
    }

    void LateUpdate()
    {
        if (focus == null || focus.IsDestroyed) { Destroy(gameObject); return; }
        transform.position = (Vector3)focus.position + Vector3.up * height;
        transform.localScale = Vector3.one * size;
        transform.Rotate(0, 0, spin * Time.deltaTime);
    }
}
