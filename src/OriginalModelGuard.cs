/*
 * Prepares cloned character models so their original look stays hidden. Prepare removes the skin
 * controllers from a prefab, first giving their animators a controller and avatar. It then
 * attaches a guard to the model object, records the renderers whose names match gear keywords, and
 * forces every skinned mesh off. Each instance hides that gear again on Awake and in every
 * LateUpdate. Reveal turns one skinned mesh per guard back on. The animator assets are static and
 * shared by all prepared prefabs.
 */
namespace RiftSurvivor;

using System;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

/// <summary>
/// Prepare reuses an existing guard instead of adding a second one.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(31050)]
public sealed class OriginalModelGuard : MonoBehaviour
{
    /// <summary>
    /// Serialized so the list survives when the prepared prefab is cloned; the empty default makes
    /// HideGear a no-op until Prepare fills it.
    /// </summary>
    [SerializeField] Renderer[] borrowedGear = Array.Empty<Renderer>();
    /// <summary>
    /// Not serialized, so every instance starts false; Reveal sets it once.
    /// </summary>
    bool revealed;

    // Animator assets shared by every prepared model, loaded once on demand.
    static RuntimeAnimatorController gameplayAnimator;
    static Avatar gameplayAvatar;

    /// <summary>
    /// Uses the direct reference when it is set; otherwise it loads synchronously through
    /// Addressables, blocking until the load finishes, when the address has a valid runtime key;
    /// returns null when neither is available.
    /// </summary>
    static T LoadAnimatorAsset<T>(AssetOrDirectReference<T> reference) where T : UnityEngine.Object
    {
        if (reference.directRef)
        {
            return reference.directRef;
        }
        return reference.address != null && reference.address.RuntimeKeyIsValid()
            ? Addressables.LoadAssetAsync<T>(reference.address.RuntimeKey).WaitForCompletion()
            : null;
    }

    internal static void Prepare(GameObject prefab)
    {
        // Fill in any missing animator controller and avatar, then drop the skin controllers.
        foreach (ModelSkinController controller in prefab.GetComponentsInChildren<ModelSkinController>(true))
        {
            // The animator is looked up on the skin controller's own object; a controller without
            // one is still destroyed below.
            Animator animator = controller.GetComponent<Animator>();
            if (animator)
            {
                if (!animator.runtimeAnimatorController)
                {
                    // The cache is checked rather than a load flag, so a null first load is
                    // retried by the next controller that needs it.
                    if (!gameplayAnimator)
                    {
                        gameplayAnimator = LoadAnimatorAsset(controller.animatorControllerRef);
                    }
                    animator.runtimeAnimatorController = gameplayAnimator;
                }
                if (!animator.avatar)
                {
                    if (!gameplayAvatar)
                    {
                        gameplayAvatar = LoadAnimatorAsset(controller.avatarRef);
                    }
                    animator.avatar = gameplayAvatar;
                }
            }
            // Removed at once rather than at frame end, so the scans below and later clones of
            // this prefab no longer see it.
            UnityEngine.Object.DestroyImmediate(controller);
        }
        CharacterModel characterModel = prefab.GetComponentInChildren<CharacterModel>(true);
        // Reveal finds the guard by searching a renderer's parents, so the guard sits on the
        // CharacterModel object, or on the root when no CharacterModel exists.
        GameObject original = characterModel ? characterModel.gameObject : prefab;
        OriginalModelGuard guard = original.GetComponent<OriginalModelGuard>();
        if (!guard)
        {
            guard = original.AddComponent<OriginalModelGuard>();
        }

        Renderer[] renderers = original.GetComponentsInChildren<Renderer>(true);
        guard.borrowedGear = Array.FindAll(renderers, renderer =>
        {
            // Renderers under an ItemDisplay are item visuals and are never treated as gear.
            if (renderer.GetComponentInParent<ItemDisplay>())
            {
                return false;
            }
            // Matching ignores case, e.g. "PistolMesh" becomes "pistolmesh" and matches "pistol".
            string n = renderer.name.ToLowerInvariant();
            return n.Contains("gunmesh") || n.Contains("pistol") || n.Contains("jetpack");
        });
        // Hides the gear on the prefab itself, before any instance wakes.
        guard.HideGear();
        // Hide every original skinned mesh; Reveal turns a single one back on.
        foreach (SkinnedMeshRenderer renderer in original.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Leaves enabled untouched, so Reveal only has to clear this flag.
            renderer.forceRenderingOff = true;
        }
    }

    internal static void Reveal(SkinnedMeshRenderer renderer)
    {
        OriginalModelGuard guard = renderer.GetComponentInParent<OriginalModelGuard>();
        // Only the first call per guard reveals a mesh; later calls leave their renderers hidden.
        if (!guard || guard.revealed)
        {
            return;
        }
        guard.revealed = true;
        renderer.forceRenderingOff = false;
    }

    void Awake() => HideGear();

    /// <summary>
    /// Runs every frame, so gear re-enabled elsewhere during the frame is switched off again.
    /// </summary>
    void LateUpdate() => HideGear();

    void HideGear()
    {
        foreach (Renderer renderer in borrowedGear)
        {
            if (renderer)
            {
                // Both switches are set, so the renderer stays hidden if other code restores only
                // one of them.
                renderer.enabled = false;
                renderer.forceRenderingOff = true;
            }
        }
    }
}
