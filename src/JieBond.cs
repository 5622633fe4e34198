/*
 * Four storm visual kinds, plus two combinable bond trigger flags.
 */
using System;

namespace RiftSurvivor {
  enum JieStormVisualKind {
    Fan,
    Bolt,
    Seal,
    Heaven
  }

  [Flags]
  enum JieBondTrigger {
    HeavySlam = 1,
    Recall = 2
  }
}
