using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;

namespace RiftSurvivor {
  /// <summary>
  /// All must stay the union of every flag, so a new flag needs adding to it.
  /// </summary>
  [Flags]
  enum DinnerStrike {
    Sword = 1,
    Cui = 2,
    Throw = 4,
    All = 7
  }
}
