using System;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
  enum JieStormVisualKind {
    Fan,
    Bolt,
    Seal,
    Heaven
  }

  /// <summary>
  /// Powers of two, so both triggers can be combined in one value.
  /// </summary>
  [Flags]
  enum JieBondTrigger {
    HeavySlam = 1,
    Recall = 2
  }
}
