// Stand-in for the game (not the game): effect catalog, effect data and the effect spawner.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public string prefabName => prefab ? prefab.name : null;
        public EffectDef() { }
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }

    public static class EffectCatalog
    {
        static readonly List<EffectDef> defs = new List<EffectDef>();
        public static int effectCount => defs.Count;
        public static EffectDef GetEffectDef(EffectIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab) =>
            defs.Find(d => d.prefab == prefab)?.index ?? EffectIndex.Invalid;

        public static bool Register(GameObject prefab)
        {
            if (!prefab || FindEffectIndexFromPrefab(prefab) != EffectIndex.Invalid) return false;
            var def = new EffectDef(prefab) { index = (EffectIndex)defs.Count };
            defs.Add(def);
            return true;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Vector3 start;
        public uint genericUInt;
        public float genericFloat;
        public bool genericBool;
        public GameObject rootObject;
        GameObject hurtBoxObject;

        // Host loop-back: references are kept as the objects themselves.
        public void SetNetworkedObjectReference(GameObject networkedObject) => rootObject = networkedObject;
        public GameObject ResolveNetworkedObjectReference() => rootObject;
        public void SetHurtBoxReference(HurtBox hurtBox)
        {
            hurtBoxObject = hurtBox ? hurtBox.gameObject : null;
            rootObject = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : null;
        }
        public GameObject ResolveHurtBoxReference() => hurtBoxObject ? hurtBoxObject : rootObject;
        public EffectData Clone() => (EffectData)MemberwiseClone();
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale;
        public string soundName;

        void Start()
        {
            if (effectData == null) return;
            if (applyScale) transform.localScale = new Vector3(effectData.scale, effectData.scale, effectData.scale);
            if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject);
        }
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, High, Always }
        public VFXPriority vfxPriority;
        public bool DoNotPool;
    }

    public static class EffectManager
    {
        /// <summary>
        /// The transmit argument is ignored and the effect is only made on this machine, whereas
        /// the game also sends a transmitted effect to the other players.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab) return;
            GameObject instance = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            var component = instance.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData.Clone();
            Vector3 p = effectData.origin;
            Engine.Log($"effect {effectPrefab.name} at ({p.x:0.##}, {p.y:0.##}, {p.z:0.##})");
        }

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) =>
            SpawnEffect(effectPrefab, new EffectData { origin = hitPos, rotation = normal == Vector3.zero ? Quaternion.identity : Util.QuaternionSafeLookRotation(normal) }, transmit);

        /// <summary>
        /// This stub plays nothing, because its body is empty; the game plays the sound event at
        /// the given position.
        /// </summary>
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 soundPosition, bool transmit) { }
    }
}
