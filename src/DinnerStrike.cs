/*
 * Bit flags for three strike kinds; All (1|2|4 = 7) combines them.
 */
using System;

namespace RiftSurvivor {
  [Flags]
  enum DinnerStrike {
    Sword = 1,
    Cui = 2,
    Throw = 4,
    All = 7
  }
}
