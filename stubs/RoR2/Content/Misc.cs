// Stand-in for the game (not the game): utilities, chat, camera shake, UI state flags and model components.
using System.Linq;
using StandIn;
using UnityEngine;

namespace RoR2
{
    public static class Util
    {
        /// <summary>
        /// Plays nothing and always returns 0 in this stub, whereas the game posts the sound event
        /// on the object and returns that event's playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;

        // The nearest hit that is not part of bodyObject.
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance,
            LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance))
            {
                Collider collider = hit.collider;
                if (bodyObject && collider)
                {
                    if (collider.transform == bodyObject.transform || collider.transform.IsChildOf(bodyObject.transform)) continue;
                    var hurtBox = collider.GetComponent<HurtBox>();
                    if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.gameObject == bodyObject) continue;
                }
                hitInfo = hit;
                found = true;
                break;
            }
            return found;
        }
    }

    public static class Chat
    {
        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;
            public override string ConstructChatString()
            {
                string text = Language.GetString(baseToken);
                return paramTokens == null || paramTokens.Length == 0 ? text
                    : string.Format(text, paramTokens.Select(p => (object)p).ToArray());
            }
        }

        /// <summary>
        /// Chat lines only go to the log here, whereas the game adds them to the chat log that its
        /// UI shows.
        /// </summary>
        public static void AddMessage(string message) => Engine.Log("chat: " + message);
        public static void AddMessage(ChatMessageBase message) => AddMessage(message.ConstructChatString());
        /// <summary>
        /// A broadcast stays local here, unlike the game, where the server sends it to every
        /// client.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message) => AddMessage(message);
    }

    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration;
        public float radius;
        public bool scaleShakeRadiusWithLocalScale;

        /// <summary>
        /// The emitter only stores its settings and destroys itself after duration. No camera is
        /// shaken, whereas the game's emitter shakes cameras within its radius.
        /// </summary>
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius,
            bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var emitter = go.AddComponent<ShakeEmitter>();
            emitter.wave = wave; emitter.duration = duration; emitter.radius = radius;
            emitter.scaleShakeRadiusWithLocalScale = scaleShakeRadiusWithLocalScale;
            Object.Destroy(go, duration);
            return emitter;
        }
    }

    public static class PauseManager
    {
        public static bool isPaused;
        public static bool PauseScreenIsOpen() => false;
    }

    public class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
        public bool isControlAllowed = true;
        public bool isCutscene;
        public GameObject target;

        // Follows its target as the game's camera does: at the body's eyes, looking along its aim.
        void LateUpdate()
        {
            CharacterBody body = target ? target.GetComponent<CharacterBody>() : null;
            if (!body) return;
            transform.position = body.aimOrigin;
            if (body.inputBank) transform.rotation = Quaternion.LookRotation(body.inputBank.aimDirection);
        }
    }

    public class CameraTargetParams : MonoBehaviour
    {
    }

    // Turns its object to face the main camera each frame.
    public class Billboard : MonoBehaviour
    {
        void LateUpdate()
        {
            Camera camera = FindObjectOfType<Camera>();
            if (camera) transform.rotation = camera.transform.rotation;
        }
    }

    public class ItemDisplay : MonoBehaviour { }

    public class ModelSkinController : MonoBehaviour
    {
        public ContentManagement.AssetOrDirectReference<RuntimeAnimatorController> animatorControllerRef;
        public ContentManagement.AssetOrDirectReference<Avatar> avatarRef;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    // Applies each listed renderer's default material and shadow mode when the materials are marked dirty.
    public class CharacterModel : MonoBehaviour
    {
        [System.Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        public CharacterBody body;
        public SkinnedMeshRenderer mainSkinnedMeshRenderer;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public int invisibilityCount;
        public bool materialsDirty { get; set; } = true;

        void Awake()
        {
            if (!body) body = GetComponentInParent<CharacterBody>();
        }

        /// <summary>
        /// Only default materials and shadow modes are applied here. ignoreOverlays, hideOnDeath
        /// and invisibilityCount are never read, whereas the game's model also uses them for
        /// overlays, hiding and cloaking.
        /// </summary>
        void LateUpdate()
        {
            if (!materialsDirty) return;
            materialsDirty = false;
            foreach (RendererInfo info in baseRendererInfos)
            {
                if (!info.renderer) continue;
                if (info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
                info.renderer.shadowCastingMode = info.defaultShadowCastingMode;
            }
        }
    }
}

namespace RoR2.UI
{
    public static class ChatBox { public static bool IsActive => false; }
    public static class ConsoleWindow { public static bool IsShown() => false; }
    public class MPEventSystem : MonoBehaviour { public bool isCursorVisible; }
}

// Namespaces that src/ imports without using a type from them.
namespace RoR2.Audio { public class LoopSoundDef : UnityEngine.ScriptableObject { } }
namespace RoR2.EntityLogic { public class DelayedEvent : UnityEngine.MonoBehaviour { } }
namespace RoR2.ConVar { public abstract class BaseConVar { } }
namespace RoR2.HudOverlay { public static class HudOverlayManager { } }
namespace RoR2.Items { public abstract class BaseItemBodyBehavior : UnityEngine.MonoBehaviour { } }
namespace RoR2.WwiseUtils { public static class SoundbankLoader { } }
