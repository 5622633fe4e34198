/*
 * A per-body component tracks the swords a survivor has launched and planted, and mirrors their
 * counts into stacking buffs that clients and skill definitions read. Launch spawns a sword on the
 * server and adds it to the deployed set. Plant and Forget maintain the planted and deployed
 * lists, and Recall sends every planted sword toward a destination. A static list of enabled racks
 * lets the death hook and FindOwner search all planted swords. Recalls made for remote casters
 * bump a receipt counter buff, which the caster's FixedUpdate turns into stock deductions.
 */
namespace RiftSurvivor
{
  using EntityStates;
  using R2API;
  using RoR2;
  using RoR2.Skills;
  using System.Collections.Generic;
  using UnityEngine;
  using UnityEngine.AddressableAssets;
  using UnityEngine.Networking;

  [DisallowMultipleComponent]
  public sealed class JieSwords : MonoBehaviour
  {
    /// <summary>
    /// Capacity caps the planted list, sizes the icon table, and wraps the fan and dock indices.
    /// </summary>
    internal const int Capacity = 9;
    internal static GameObject Impact { get; private set; }
    internal static GameObject PierceTracer { get; private set; }
    private static BuffDef bladeCount, deployedCount, recallReceipt;
    private static GameObject swordPrefab;
    private static readonly List<JieSwords> owners = new List<JieSwords>();
    /// <summary>
    /// Holds one icon per planted count from 0 to Capacity, indexed by Count.
    /// </summary>
    private static readonly Sprite[] recallIcons = new Sprite[Capacity + 1];
    /// <summary>
    /// The list is ordered oldest first, so Plant evicts index 0 when full.
    /// </summary>
    private readonly List<JieAzureSword> planted = new List<JieAzureSword>(Capacity);
    private readonly HashSet<JieAzureSword> deployed = new HashSet<JieAzureSword>();
    private CharacterBody body;
    /// <summary>
    /// Paces launches requested by a caster without effective authority.
    /// </summary>
    private RemoteCadence remotePrimary;
    /// <summary>
    /// The authority client uses these fields to track the receipt counter while waiting for server
    /// recalls.
    /// </summary>
    private bool awaitingReceipts;
    private int lastReceipt, nextFan, nextDock;

    /// <summary>
    /// Creates the three counter buffs, loads the recall icons and the two effect prefabs, and
    /// hooks server-side deaths. The buff fields stay null until this runs, which Count and
    /// ReadyCount guard against.
    /// </summary>
    internal static void Register()
    {
      bladeCount = Counter("JiePlantedSwords");
      bladeCount.isHidden = false;
      bladeCount.iconSprite = GymIcons.Get("jie-draw");
      bladeCount.buffColor = new Color(.18f, .92f, .81f);
      deployedCount = Counter("JieDeployedSwords");
      recallReceipt = Counter("JieAcceptedRecall");
      for (int index = 0; index < recallIcons.Length; index++)
        recallIcons[index] = GymIcons.Get("jie-recall-" + index);
      swordPrefab = PrefabAPI.CreateEmptyPrefab("JieAzureSword", true);
      swordPrefab.AddComponent<JieAzureSword>();
      GlobalEventManager.onCharacterDeathServer += FreezeSockets;
      Impact = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/OmniImpactVFXSlashMerc.prefab").WaitForCompletion();
      PierceTracer = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Huntress/TracerHuntressSnipe.prefab").WaitForCompletion();
    }

    private static BuffDef Counter(string name)
    {
      BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
      buff.name = name;
      // Every counter stacks and starts hidden, and Register makes only the planted counter
      // visible.
      buff.isHidden = buff.canStack = buff.ignoreGrowthNectar = true;
      if (!ContentAddition.AddBuffDef(buff))
        throw new System.InvalidOperationException("Cannot register " + name);
      return buff;
    }

    internal static void Install(GameObject prefab)
    {
      prefab.AddComponent<JieSwords>();
      prefab.AddComponent<JieSwordRackVisual>();
    }

    private void Awake() =>
      body = GetComponent<CharacterBody>();

    private void OnEnable() =>
      owners.Add(this);

    private void OnDisable() =>
      owners.Remove(this);

    /// <summary>
    /// Clamping to 0..Capacity keeps the value a valid recallIcons index. Without a body or before
    /// registration, it returns 0.
    /// </summary>
    internal static int Count(GenericSkill slot) =>
      slot && slot.characterBody && bladeCount ?
        Mathf.Clamp(slot.characterBody.GetBuffCount(bladeCount), 0, Capacity) :
        0;

    internal static Sprite RecallIcon(GenericSkill slot) =>
      recallIcons[Count(slot)];

    /// <summary>
    /// Deployed swords are subtracted from Capacity, so 3 deployed leaves 6 ready.
    /// </summary>
    internal static int ReadyCount(CharacterBody owner) =>
      owner && deployedCount ?
        Capacity - Mathf.Clamp(owner.GetBuffCount(deployedCount), 0, Capacity) :
        Capacity;

    internal void Launch(Ray aim, float interval)
    {
      if (!NetworkServer.active)
        return;
      // Launches by the owning client pass. For a remote caster, TryAccept paces calls using the
      // swing interval.
      if (!body.hasEffectiveAuthority && !remotePrimary.TryAccept(Time.fixedTimeAsDouble, interval))
        return;
      HurtBox lockedTarget = FindTarget(body, aim, false);
      GameObject instance = Object.Instantiate(swordPrefab, aim.origin, Util.QuaternionSafeLookRotation(aim.direction));
      JieAzureSword sword = instance.GetComponent<JieAzureSword>();
      sword.Launch(this, body, lockedTarget);
      deployed.Add(sword);
      PublishDeployed();
      NetworkServer.Spawn(instance);
    }

    internal static HurtBox FindTarget(CharacterBody owner, Ray ray, bool retarget)
    {
      // Retargeting widens the cone to all directions and sorts by distance. Both modes reach 60 m
      // and require line of sight.
      BullseyeSearch search = new BullseyeSearch
      {
        viewer = owner,
        teamMaskFilter = TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex),
        searchOrigin = ray.origin,
        searchDirection = ray.direction,
        maxDistanceFilter = 60f,
        maxAngleFilter = retarget ? 180f : 90f,
        filterByLoS = true,
        sortMode = retarget ? BullseyeSearch.SortMode.Distance : BullseyeSearch.SortMode.Angle
      };
      search.RefreshCandidates();
      // The first candidate that JieStorm.CanSee also accepts wins, and null means none qualified.
      foreach (HurtBox candidate in search.GetResults())
        if (JieStorm.CanSee(owner, candidate))
          return candidate;
      return null;
    }

    /// <summary>
    /// On any server-side death, every planted sword in every enabled rack is told about the
    /// victim, skipping destroyed swords.
    /// </summary>
    private static void FreezeSockets(DamageReport report)
    {
      if (!report.victim)
        return;
      foreach (JieSwords rack in owners)
        foreach (JieAzureSword planted in rack.planted)
          if (planted)
            planted.FreezeAtDeath(report.victim);
    }

    internal int Plant(JieAzureSword sword)
    {
      // When the rack is full, the oldest sword is retired, so the list never exceeds Capacity.
      if (planted.Count == Capacity)
      {
        JieAzureSword oldest = planted[0];
        planted.RemoveAt(0);
        oldest.Retire();
      }
      planted.Add(sword);
      PublishCount();
      // Returns a fan slot that cycles 0..8 regardless of list position, so slots keep rotating
      // after evictions.
      int fan = nextFan;
      nextFan = (nextFan + 1) % Capacity;
      return fan;
    }

    internal void Forget(JieAzureSword sword)
    {
      // The sword may be in either collection. Each removal republishes its own counter, but only
      // on the server and while the body exists.
      if (planted.Remove(sword) && body && NetworkServer.active)
        PublishCount();
      if (deployed.Remove(sword) && body && NetworkServer.active)
        PublishDeployed();
    }

    internal int ClaimReturnSocket()
    {
      int socket = nextDock;
      // Return sockets cycle through 0..8 in the same way as the fan slots.
      nextDock = (nextDock + 1) % Capacity;
      return socket;
    }

    private void PublishCount() =>
      body.SetBuffCount(bladeCount.buffIndex, planted.Count);

    private void PublishDeployed() =>
      body.SetBuffCount(deployedCount.buffIndex, Mathf.Min(Capacity, deployed.Count));

    /// <summary>
    /// Without a matches list, the lowest netId among living same-team bodies with a sword on the
    /// victim wins, and racks whose netId is not lower than the current winner are skipped. With a
    /// list, every matching claimant is added once, and the lowest netId is still returned.
    /// </summary>
    internal static CharacterBody FindOwner(HealthComponent victim, TeamIndex team, List<CharacterBody> matches = null)
    {
      if (!NetworkServer.active || !victim)
        return null;
      CharacterBody owner = null;
      foreach (JieSwords rack in owners)
      {
        CharacterBody claimant = rack.body;
        if (!claimant || !claimant.healthComponent || !claimant.healthComponent.alive || claimant.teamComponent.teamIndex != team)
          continue;
        if (matches == null && owner && claimant.netId.Value >= owner.netId.Value)
          continue;
        foreach (JieAzureSword planted in rack.planted)
          if (planted && planted.AttachedHealth == victim)
          {
            matches?.Add(claimant);
            if (owner && claimant.netId.Value >= owner.netId.Value)
              break;
            owner = claimant;
            break;
          }
      }
      return owner;
    }

    internal void Recall(Vector3 destination)
    {
      // Nothing is spent when no swords are planted. The recall also stops if CuiServerCharges
      // refuses the charge.
      if (!NetworkServer.active || planted.Count == 0 ||
        !CuiServerCharges.TrySpend(body, body.skillLocator.secondary, false))
        return;
      // The list is copied and cleared before any sword is touched, so both loops below run over a
      // fixed snapshot.
      JieAzureSword[] recalled = planted.ToArray();
      planted.Clear();
      PublishCount();
      if (!body.hasEffectiveAuthority)
        body.SetBuffCount(recallReceipt.buffIndex, body.GetBuffCount(recallReceipt) % 127 + 1);
      // Every sword starts returning before any of them hits its attachment.
      foreach (JieAzureSword sword in recalled)
        if (sword)
          sword.BeginReturn(destination);
      foreach (JieAzureSword sword in recalled)
        if (sword)
          sword.HitAttachment();
    }

    internal void AwaitConfirmation()
    {
      if (awaitingReceipts)
        return;
      // Taking a snapshot here means only receipts issued after this point are counted.
      lastReceipt = body.GetBuffCount(recallReceipt);
      awaitingReceipts = true;
    }

    private void FixedUpdate()
    {
      if (NetworkServer.active || !awaitingReceipts || !body.hasEffectiveAuthority)
        return;
      int current = body.GetBuffCount(recallReceipt);
      // Counts new receipts modulo 127. Going from 126 to 1 gives (1 - 126 + 127) % 127 = 2. A
      // zero counter means no receipt has been issued yet.
      int accepted = current == 0 ? 0 : (current - lastReceipt + 127) % 127;
      lastReceipt = current;
      GenericSkill slot = body.skillLocator.secondary;
      // Deducts at most the current stock, and only while the secondary slot still holds a recall
      // skill.
      if (accepted > 0 && slot && slot.skillDef is JieRecallSkillDef)
        slot.DeductStock(Mathf.Min(accepted, slot.stock));
    }
  }

  /// <summary>
  /// Recall is ready and castable only while at least one sword is planted, and its icon follows
  /// the planted count.
  /// </summary>
  public sealed class JieRecallSkillDef : SkillDef
  {
    public override bool IsReady(GenericSkill slot) =>
      JieSwords.Count(slot) > 0 && base.IsReady(slot);
    public override bool CanExecute(GenericSkill slot) =>
      JieSwords.Count(slot) > 0 && base.CanExecute(slot);
    public override Sprite GetCurrentIcon(GenericSkill slot) =>
      JieSwords.RecallIcon(slot);

    public override EntityState InstantiateNextState(GenericSkill slot)
    {
      EntityState state = base.InstantiateNextState(slot);
      // Stamps the caster's core position at activation, and JieRecallSwords serializes it to the
      // server.
      if (state is JieRecallSwords recall && slot.characterBody)
        recall.castPosition = slot.characterBody.corePosition;
      return state;
    }
  }
}
