using System;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Audio;
using EntityStates;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;
using RoR2.ContentManagement;

namespace RiftSurvivor {
  enum RescueStep {
    Waiting,
    Rescued,
    BledOut
  }

  /// <summary>
  /// None is zero, the default of an unset field. Inserting a name shifts every later value.
  /// </summary>
  enum NarutoEffect : uint {
    None, HitSpark, Impact, Rasengan, TailedBeastBomb, Crater, Slam, Roar, Chidori, Kirin,
    BoltImpact, SasukeSpark, MinatoSpark, SenkoSlash, SixPathsSpark, IndraBurst, GoldBurst, Shatter,
    Cut, ClawHit, RasenShuriken, Boom
  }
}
