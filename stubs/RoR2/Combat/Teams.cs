// Stand-in for the game (not the game): teams, team masks, hurt boxes and references to them.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's team indices and bit mask of teams, a registry of enabled team members
    /// and hurt boxes, hurt-box groups that number their boxes, and a network reference that names
    /// a hurt box by its root object and index plus one, where zero means none.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player, Monster, Lunar, Void, Count }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public struct TeamMask
    {
        public byte a;

        public static readonly TeamMask all = new TeamMask { a = (1 << (int)TeamIndex.Count) - 1 };

        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;
        public void RemoveTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team); }

        public static TeamMask GetEnemyTeams(TeamIndex team) { var mask = all; mask.RemoveTeam(team); return mask; }
    }

    public class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent> enabled = new List<TeamComponent>();

        public TeamIndex teamIndex = TeamIndex.None;
        public CharacterBody body => GetComponent<CharacterBody>();

        void OnEnable() { if (!enabled.Contains(this)) enabled.Add(this); }
        void OnDisable() => enabled.Remove(this);

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) =>
            enabled.Where(t => t && t.teamIndex == team).ToList().AsReadOnly();
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak }

        static readonly List<HurtBox> enabledList = new List<HurtBox>();
        internal static List<HurtBox> live { get { enabledList.RemoveAll(h => !h); return enabledList; } }
        public static IReadOnlyList<HurtBox> readOnlyBullseyesList => live.Where(h => h.isBullseye).ToList();

        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public short indexInGroup = -1;
        TeamIndex ownTeam = TeamIndex.None;
        Collider ownCollider;

        public Collider collider => ownCollider ? ownCollider : ownCollider = GetComponent<Collider>();
        public TeamIndex teamIndex
        {
            get
            {
                var body = healthComponent ? healthComponent.body : null;
                return body && body.teamComponent ? body.teamComponent.teamIndex : ownTeam;
            }
            set => ownTeam = value;
        }

        void Awake() { if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>(); }
        void OnEnable() { if (!enabledList.Contains(this)) enabledList.Add(this); }
        void OnDisable() => enabledList.Remove(this);

        // The point of this hurt box nearest to a position.
        internal Vector3 ClosestPoint(Vector3 position) => collider ? collider.ClosestPoint(position) : transform.position;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes;
        public HurtBox mainHurtBox;

        void Awake()
        {
            if (hurtBoxes == null || hurtBoxes.Length == 0) hurtBoxes = GetComponentsInChildren<HurtBox>();
            for (short i = 0; i < hurtBoxes.Length; i++)
            {
                hurtBoxes[i].hurtBoxGroup = this;
                hurtBoxes[i].indexInGroup = i;
            }
            if (!mainHurtBox && hurtBoxes.Length > 0) mainHurtBox = hurtBoxes[0];
        }
    }

    public struct HurtBoxReference
    {
        public GameObject rootObject;
        public byte hurtBoxIndexPlusOne;

        public static HurtBoxReference FromHurtBox(HurtBox hurtBox) => !hurtBox ? default : new HurtBoxReference
        {
            rootObject = hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : null,
            hurtBoxIndexPlusOne = (byte)(IndexIn(hurtBox) + 1),
        };

        static HurtBox[] BoxesOf(GameObject root)
        {
            var body = root.GetComponent<CharacterBody>();
            var group = body && body.hurtBoxGroup ? body.hurtBoxGroup : root.GetComponentInChildren<HurtBoxGroup>();
            return group && group.hurtBoxes != null ? group.hurtBoxes : root.GetComponentsInChildren<HurtBox>();
        }

        static int IndexIn(HurtBox hurtBox) =>
            hurtBox.healthComponent ? System.Array.IndexOf(BoxesOf(hurtBox.healthComponent.gameObject), hurtBox) : -1;

        public HurtBox ResolveHurtBox()
        {
            if (!rootObject || hurtBoxIndexPlusOne == 0) return null;
            var boxes = BoxesOf(rootObject);
            int index = hurtBoxIndexPlusOne - 1;
            return index < boxes.Length ? boxes[index] : null;
        }

        public void Write(NetworkWriter writer)
        {
            writer.Write(rootObject);
            writer.Write(hurtBoxIndexPlusOne);
        }

        public void Read(NetworkReader reader)
        {
            rootObject = reader.ReadGameObject();
            hurtBoxIndexPlusOne = reader.ReadByte();
        }
    }
}
