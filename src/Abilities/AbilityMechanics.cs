/*
 * Ability effects, deterministic physics calls and a HUD icon backdrop. AbilityPresentation checks
 * when it is built that its effects stay cosmetic, then plays particles and a one-shot sound.
 * BoplAbilityPhysics passes calls through to the fixed-point physics, timing, random and spawn
 * services. Its spawned objects and collision callbacks get a cleanup delegate registered with an
 * AbilityScope. AbilityHudBackdrop adds a sprite layer behind an icon renderer and copies the
 * icon's state to it each frame.
 */
using System;
using BoplFixedMath;
using Entwined;
using UnityEngine;

namespace BoplReborn.Abilities {
  internal sealed class AbilityPresentation {
    private readonly ParticleSystem visual;
    private readonly AudioSource source;
    private readonly AudioClip sound;

    internal Sprite Icon { get; }

    internal AbilityPresentation(
      Sprite icon,
      ParticleSystem visual = null,
      AudioSource source = null,
      AudioClip sound = null
    ) {
      if (icon == null) throw new ArgumentNullException("icon");
      // A clip with no source would have nothing to play through, so the pair is rejected up front
      // rather than ignored silently in Play.
      if (sound != null && source == null) {
        throw new ArgumentException("Playing a clip requires a local audio source.", "source");
      }
      if (visual != null) {
        // The search includes inactive children, so a disabled updatable or collider anywhere
        // under the visual still causes rejection.
        if (visual.GetComponentInChildren<MonoUpdatable>(true) != null ||
            visual.GetComponentInChildren<Collider2D>(true) != null) {
          throw new ArgumentException(
            "A presentation object cannot contain a simulation component or collider.", "visual");
        }
      }
      Icon = icon;
      this.visual = visual;
      this.source = source;
      this.sound = sound;
    }

    internal void Play() {
      if (visual != null) visual.Play();
      // The constructor forbids a sound without a source, so in practice this only skips when no
      // sound was supplied.
      if (source != null && sound != null) source.PlayOneShot(sound);
    }
  }

  internal static class BoplAbilityPhysics {
    internal static void Move(
      IPhysicsCollider collider,
      Vec2 position,
      Fix rotation
    ) {
      collider.position = position;
      collider.rotation = rotation;
      // Called after both pose fields are set, so the physics positions are synced to the new
      // position and rotation together.
      collider.UpdatePhysicsPositions();
    }

    internal static void Velocity(
      IPhysicsCollider collider,
      Vec2 linear,
      Fix angular
    ) {
      collider.velocity = linear;
      collider.angularVelocity = angular;
    }

    internal static void Mass(IPhysicsCollider collider, Fix inverseMass, Fix inverseInertia) {
      // Zero is allowed and only negative values throw.
      if (inverseMass < BoplFixedMath.Fix.Zero || inverseInertia < BoplFixedMath.Fix.Zero) {
        throw new ArgumentOutOfRangeException("inverseMass");
      }
      collider.inverseMass = inverseMass;
      collider.inverseMomentOfInertia = inverseInertia;
    }

    internal static void Impulse(
      IPhysicsCollider collider,
      Vec2 impulse,
      Vec2 worldPoint
    ) {
      collider.AddForceAtPosition(impulse, worldPoint, ForceMode2D.Impulse);
    }

    internal static int Circle(
      Vec2 center,
      Fix radius,
      LayerMask mask,
      ref PhysicsParent[] buffer
    ) {
      // The buffer is passed by ref, so the callee may hand back a different array; the int
      // returned is whatever CircleCastAll reports.
      return DetPhysics.Get().CircleCastAll(center, radius, mask, ref buffer);
    }

    internal static RaycastInformation Ray(
      Vec2 start,
      Vec2 direction,
      Fix distance,
      LayerMask mask
    ) {
      return DetPhysics.Get().RaycastToClosest(start, direction, distance, mask);
    }

    internal static RaycastInformation PlatformRay(Vec2 start, Vec2 direction, Fix distance) {
      return DetPhysics.Get().RaycastToClosestRoundedRect(start, direction, distance);
    }

    internal static Vec2 PlatformPosition(
      StickyRoundedRectangle platform,
      Fix localPosition,
      Fix offset
    ) {
      return platform.PositionFromLocalPlayerPos(localPosition, offset);
    }

    internal static Fix PlayerStep(PlayerInfo owner, Fix step) {
      // The step is scaled per player id, so two owners can get different deltas for the same
      // input step.
      return GameTime.FixedDeltaTime(owner.playerId, step);
    }

    internal static int Random(int minimum, int maximum) {
      return Updater.RandomInt(minimum, maximum);
    }

    internal static GameObject Spawn(
      GameObject nativePrefab,
      Vec2 position,
      Fix rotation,
      AbilityScope ownership
    ) {
      // Only prefabs carrying a FixTransform are accepted, since they are created through
      // InstantiateFixed.
      if (nativePrefab == null || nativePrefab.GetComponent<FixTransform>() == null) {
        throw new ArgumentException(
          "A native fixed-transform prefab is required.", "nativePrefab");
      }
      GameObject actor = FixTransform.InstantiateFixed(nativePrefab, position, rotation);
      try {
        ownership.Own(delegate() { Destroy(actor); });
      } catch {
        Destroy(actor);
        throw;
      }
      return actor;
    }

    internal static void Destroy(GameObject actor) {
      // Unity's null check also treats already-destroyed objects as null, so running the cleanup
      // twice does nothing the second time.
      if (actor != null) Updater.DestroyFix(actor);
    }

    internal static void Watch(
      IPhysicsCollider collider,
      ICollisionCallback callback,
      AbilityScope scope
    ) {
      collider.RegisterCollisionCallback(callback);
      try {
        scope.Own(delegate() {
          if (!collider.IsDestroyed) {
            collider.UnRegisterCollisionCallback(callback);
          }
        });
      } catch {
        // The same rollback applies here: the callback is unregistered before rethrowing, unless
        // the collider is already destroyed.
        if (!collider.IsDestroyed) collider.UnRegisterCollisionCallback(callback);
        throw;
      }
    }
  }

  public sealed class AbilityHudBackdrop : MonoBehaviour {
    private SpriteRenderer icon;
    private SpriteRenderer backdrop;

    internal void Show(SpriteRenderer source, Sprite background) {
      // A null background returns early, leaving the component's state and enabled flag unchanged.
      if (background == null) return;
      icon = source;
      // The backdrop layer is created only once, so a background passed in any later call is
      // ignored.
      if (backdrop == null) {
        GameObject layer = new GameObject("Native ability backdrop");
        layer.transform.SetParent(transform, false);
        backdrop = layer.AddComponent<SpriteRenderer>();
        backdrop.sprite = background;
      }
      enabled = true;
      // Runs one sync right away so the backdrop matches the icon in the same frame it is shown.
      LateUpdate();
    }

    internal void Hide() {
      enabled = false;
      if (backdrop != null) backdrop.enabled = false;
    }

    private void LateUpdate() {
      if (icon == null || backdrop == null) return;
      backdrop.enabled = icon.enabled;
      backdrop.flipX = icon.flipX;
      backdrop.flipY = icon.flipY;
      backdrop.sortingLayerID = icon.sortingLayerID;
      // The backdrop always draws just under the icon. For example, an icon at order 5 puts the
      // backdrop at 4.
      backdrop.sortingOrder = icon.sortingOrder - 1;
      // The tint stays white and only the icon's alpha is copied, so fades carry over without
      // recolouring the background.
      backdrop.color = new Color(1f, 1f, 1f, icon.color.a);
    }

    private void OnDisable() {
      // Also hides the backdrop when Unity disables the component directly, not only through Hide.
      if (backdrop != null) backdrop.enabled = false;
    }
  }
}
