/*
 * Rescue outcomes, and a uint-backed list of cast effects where None is zero, so a default value
 * means no effect.
 */
namespace RiftSurvivor {
  enum RescueStep {
    Waiting,
    Rescued,
    BledOut
  }

  enum NarutoEffect : uint {
    None, HitSpark, Impact, Rasengan, TailedBeastBomb, Crater, Slam, Roar, Chidori, Kirin,
    BoltImpact, SasukeSpark, MinatoSpark, SenkoSlash, SixPathsSpark, IndraBurst, GoldBurst, Shatter,
    Cut, ClawHit, RasenShuriken, Boom
  }
}
