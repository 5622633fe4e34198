// Stand-in for RoR2 (not the game): the layer table; this stand-in's own layer numbers.
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public LayerMask collisionMask => Physics.AllLayers & ~(1 << noCollision.intVal);

        LayerIndex(int value) { intVal = value; }

        public static readonly LayerIndex defaultLayer = new LayerIndex(0), transparentFX = new LayerIndex(1),
            ignoreRaycast = new LayerIndex(2), water = new LayerIndex(4), ui = new LayerIndex(5), world = new LayerIndex(11),
            ragdoll = new LayerIndex(12), debris = new LayerIndex(13), projectile = new LayerIndex(14),
            pickups = new LayerIndex(15), noCollision = new LayerIndex(16), fakeActor = new LayerIndex(17),
            playerBody = new LayerIndex(18), enemyBody = new LayerIndex(19), collideWithCharacterHullOnly = new LayerIndex(20),
            triggerZone = new LayerIndex(21), entityPrecise = new LayerIndex(22);
    }
}
