/*
 * Lets server code trigger client-side visuals with a small enum value. Emit sends one networked
 * relay effect that carries the kind, point, direction, scale and shake strength. NarutoFxRelay,
 * on each receiving client, turns that relay into a looked-up prefab and an optional camera shake.
 * Register must run first, because Emit does nothing while the relay prefab is missing. Resolve
 * maps a kind to a prefab name by its integer value, searches the effect catalog and then the
 * loaded asset bundles, and caches the result per name. The throttle state in Emit is static and
 * shared by all callers.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor
{
    /// <summary>Server-to-client view of selected ShippudenNaruto presentations.</summary>
    internal static class NarutoFx
    {
        /// <summary>
        /// Indexed by the integer value of NarutoEffect. Slot 0 is null, so kind 0 plays nothing,
        /// and a new kind needs its name at the matching index.
        /// </summary>
        static readonly string[] Names =
        {
            null, "ShippudenHitSpark", "ShippudenImpact", "ShippudenRasenganBlast",
            "SixBijuudamaBlast", "FourCrater", "SixSlam", "SixRoarBurst",
            "SasukeShippudenChidoriBurst", "SasukeShippudenKirinStrike", "SasukeShippudenBoltImpact",
            "SasukeShippudenHitSpark", "MinatoHitSpark", "MinatoSenkoSlash",
            "NarutoSixPathsHitSpark", "SasukeRinneganArrowBurst",
            "NarutoSixPathsGiantBurstGold", "HakuShatter", "ZabuzaCut", "SixClawHit",
            "SageRasenShurikenBurst",
        };
        /// <summary>
        /// Caches lookups by name, including failed ones stored as null, so a name that was not
        /// found is never searched again.
        /// </summary>
        static readonly Dictionary<string, GameObject> resolved = new();
        internal static void Register()
        {
            // Keep server-authored FX decisions compact. This wrapper only uses
            // concrete EffectData/EffectComponent/ShakeEmitter APIs.
            relay = CombatVisuals.EffectPrefab("NarutoFxRelay");
            // Scale travels as data and is applied by NarutoFxRelay to the spawned prefab, not to
            // the relay object itself.
            relay.AddComponent<EffectComponent>().applyScale = false;
            var attributes = relay.AddComponent<VFXAttributes>();
            // The relay is not pooled, so each spawn is a fresh object whose Start runs with the
            // new EffectData.
            attributes.DoNotPool = true;
            attributes.vfxPriority = VFXAttributes.VFXPriority.High;
            relay.AddComponent<NarutoFxRelay>();
            // Plugin.Awake calls Register outside its per-survivor try block, so this throw ends
            // the rest of Awake.
            if (!ContentAddition.AddEffect(relay)) throw new InvalidOperationException("Cannot register NarutoFxRelay");
        }
        /// <summary>
        /// Per source and kind, the earliest time the next throttled emit is allowed.
        /// </summary>
        static readonly Dictionary<(GameObject Source, NarutoEffect Kind), float> nextAllowed = new();
        /// <summary>
        /// Throttled emits share a global budget: at most LightBudget of them in each Window
        /// seconds.
        /// </summary>
        const float Window = .25f; const int LightBudget = 10;
        static GameObject relay;
        static float windowStart;
        static int windowCount;
        internal static void Emit(NarutoEffect kind, Vector3 point, Vector3 direction,
            float scale = 1f, float shake = 0f, GameObject source = null, float interval = 0f)
        {
            // Only the server emits, and clients see the effect through the networked spawn.
            if (!NetworkServer.active || !relay || kind == 0) return;
            // Throttling applies only when interval is positive. Calls with interval 0 skip both
            // the per-source cooldown and the shared budget.
            if (interval > 0f)
            {
                float now = Time.time;
                if (source)
                {
                    var key = (source, kind);
                    if (nextAllowed.TryGetValue(key, out float next) && now < next)
                        return;
                    // Once the table passes 256 entries it is wiped whole, which drops every
                    // pending cooldown.
                    if (nextAllowed.Count > 256) nextAllowed.Clear();
                    // The cooldown is recorded before the budget check, so an emit that the budget
                    // drops still starts this source's interval. For example, interval .5 at time
                    // 10 blocks that source and kind until 10.5.
                    nextAllowed[key] = now + interval;
                }
                // The window restarts at the first throttled emit more than .25 s after the last
                // start. The eleventh emit in one window, and any after it, are dropped.
                if (now - windowStart > Window) { windowStart = now; windowCount = 0; }
                if (++windowCount > LightBudget) return;
            }
            // The final true sends the effect to clients. Kind rides in genericUInt and shake
            // amplitude in genericFloat, which NarutoFxRelay reads back. A near-zero direction
            // falls back to identity rotation.
            EffectManager.SpawnEffect(relay, new EffectData
            {
                origin = point,
                scale = scale,
                genericUInt = (uint)kind,
                genericFloat = shake,
                rotation = direction.sqrMagnitude > 1e-4f
                    ? Util.QuaternionSafeLookRotation(direction) : Quaternion.identity,
            }, true);
        }
        internal static GameObject Resolve(NarutoEffect kind)
        {
            // Rejects 0, negatives and values past the end of the table.
            if ((int)kind <= 0 || (int)kind >= Names.Length) return null;
            string name = Names[(int)kind];
            if (resolved.TryGetValue(name, out var prefab)) return prefab;
            // Takes the first catalog entry whose prefab name matches, ignoring case.
            for (int i = 0; i < EffectCatalog.effectCount && !prefab; i++)
            {
                var def = EffectCatalog.GetEffectDef((EffectIndex)i);
                if (def != null && def.prefab && string.Equals(def.prefabName, name, StringComparison.OrdinalIgnoreCase))
                    prefab = def.prefab;
            }
            // Falls back to loaded non-scene bundles. A load error counts as not found, and the
            // search moves on to the next bundle.
            if (!prefab)
                foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
                    if (bundle && !bundle.isStreamedSceneAssetBundle)
                    {
                        try { prefab = bundle.LoadAsset<GameObject>(name); }
                        catch (Exception) { prefab = null; }
                        if (prefab) break;
                    }
            resolved[name] = prefab;
            return prefab;
        }
    }

    /// <summary>
    /// Runs on each client that receives the relay effect. It reads the EffectData, plays the named
    /// prefab and the optional shake, then removes itself.
    /// </summary>
    sealed class NarutoFxRelay : MonoBehaviour
    {
        void Start()
        {
            var data = GetComponent<EffectComponent>().effectData;
            // The relay object goes away 0.1 s after Start, whether or not anything played.
            Destroy(gameObject, 0.1f);
            if (data == null) return;
            // For example, a sent scale of 20 plays at 12, and 0.05 plays at 0.2.
            float scale = Mathf.Clamp(data.scale, 0.2f, 12f);
            var prefab = NarutoFx.Resolve((NarutoEffect)data.genericUInt);
            if (prefab)
            {
                var effect = Instantiate(prefab, data.origin, data.rotation);
                // Multiplies the prefab's own scale, so prefabs authored at a non-unit scale keep
                // their proportions.
                effect.transform.localScale = prefab.transform.localScale * scale;
                var effectComponent = effect.GetComponent<EffectComponent>();
                // The copy's EffectComponent gets fresh data with the clamped scale. Kind and
                // shake are not passed on.
                if (effectComponent)
                    effectComponent.effectData = new EffectData { origin = data.origin, rotation = data.rotation, scale = scale };
                Destroy(effect, 6f);
            }
            // Duration grows with amplitude from 0.12 s to 0.45 s and tops out at amplitude 3. For
            // example, amplitude 1.5 lasts about 0.285 s. The radius is 35.
            if (data.genericFloat > 0)
                ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave
                {
                    amplitude = data.genericFloat,
                    frequency = 25f,
                    cycleOffset = 0f,
                }, Mathf.Lerp(.12f, .45f, Mathf.Clamp01(data.genericFloat / 3f)), 35f, true);
        }
    }
}
