/*
 * Byte-backed enumeration of six furniture kinds, numbered 0 through 5.
 */
namespace RiftSurvivor {
  enum FurnitureKind : byte {
    Chair, Sofa, Table, Fridge, Lamp, Wardrobe
  }
}
