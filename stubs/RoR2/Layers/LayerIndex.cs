// Stand-in for RoR2 (not the game): the layer table; this stand-in's own layer numbers.
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;

        LayerIndex(int value) { intVal = value; }

        public static readonly LayerIndex defaultLayer = new LayerIndex(0), world = new LayerIndex(11),
            entityPrecise = new LayerIndex(22);
    }
}
