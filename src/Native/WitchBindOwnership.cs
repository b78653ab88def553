/*
 * Points a Witch Seal bind effect's hero and sprite-flash fields at one player, so the binding
 * flash plays on that player's sprite. Bind first checks that the session is active and the slot
 * is current. The effect must also sit under an ActorMarker matching that slot and handle. Assign
 * then writes both private fields by reflection.
 */

namespace Cyrorix.Silksong.Native;

/// <summary>
/// Transfers the Witch Seal binding flash to the exact slot still bound to the effect.
/// </summary>
internal static class WitchBindOwnership {
  private static readonly FieldAccess.InstanceField<WitchBindEffects, HeroController>
    Hero = FieldAccess.Instance<WitchBindEffects, HeroController>(
      "heroController");

  private static readonly FieldAccess.InstanceField<WitchBindEffects, SpriteFlash>
    Flash = FieldAccess.Instance<WitchBindEffects, SpriteFlash>(
      "heroSpriteFlash");

  internal static void Assign(
    WitchBindEffects effect, HeroController hero, SpriteFlash flash)
  {
    Hero.Set(effect, hero);
    Flash.Set(effect, flash);
  }

  internal static void Bind(LocalSession s, PlayerSlot p, WitchBindEffects effect) {
    if (LocalSession.Active != s || !s.IsCurrent(p) ||
        !effect || !p.Hero) return;
    var owner = effect.GetComponentInParent<ActorMarker>(true);
    if (!owner || owner.Slot != p || owner.Handle != p.Handle) return;
    var flash = p.Hero.GetComponent<SpriteFlash>();
    // A hero without a SpriteFlash leaves the effect's fields untouched.
    if (flash) Assign(effect, p.Hero, flash);
  }
}
