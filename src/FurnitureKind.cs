using EntityStates;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.EntityLogic;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
  /// <summary>
  /// Values follow declaration order from zero, so reordering changes the stored values.
  /// </summary>
  enum FurnitureKind : byte {
    Chair, Sofa, Table, Fridge, Lamp, Wardrobe
  }
}
