/*
 * Runs a gun-based character's combat on the server and clients: skill states, bullet and seeker
 * fire, a timed replay volley, and bond marks kept on targets. A skill state checks its skill and
 * charges when it enters, settles the aim direction, then calls its Cast. The primary fires one
 * bullet, and the secondary either sends a homing orb at a lockable enemy or falls back to a
 * bullet. Each result is reported back to XiaoheiCombat. Marks stored on a victim record bond
 * triggers from allied attacks, and when a set of triggers is complete they fire bonus effects.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor;

/// <summary>
/// Holds the live marks on one target, at most one per shooter when Refresh keeps older marks; each
/// mark expires 5 seconds of fixed time after it is set.
/// </summary>
internal sealed class XiaoheiMarks : MonoBehaviour
{
    private sealed class Mark
    {
        internal CharacterBody shooter;
        /// <summary>
        /// Captured when the mark is set; DinnerHit compares against this and does not check
        /// whether the shooter is still alive.
        /// </summary>
        internal TeamIndex markingTeam;
        internal float ends;
        /// <summary>
        /// Set by Cover, so each mark grants at most one cover shot.
        /// </summary>
        internal bool used;
        /// <summary>
        /// Bit flags of sword triggers already counted; a trigger already present is skipped, so
        /// each one acts once per mark.
        /// </summary>
        internal JieBondTrigger swordBonds;
        internal DinnerStrike dinnerHits;
        /// <summary>
        /// Filled only when a Throw strike lands; the drop is credited to that source.
        /// </summary>
        internal DinnerCredit dinnerCredit;
    }

    private readonly List<Mark> marks = [];

    /// <summary>
    /// With a previous debuff, the shooter's older mark and all expired marks are removed and other
    /// live marks stay; otherwise every stored mark is dropped. Either way a fresh mark is added,
    /// e.g. at fixedTime 10 it ends at 15.
    /// </summary>
    internal void Refresh(CharacterBody shooter, bool hasPreviousDebuff)
    {
        if (hasPreviousDebuff)
        {
            marks.RemoveAll(m => m.shooter == shooter || m.ends <= Time.fixedTime);
        }
        else
        {
            marks.Clear();
        }
        marks.Add(new Mark { shooter = shooter, markingTeam = shooter.teamComponent.teamIndex, ends = Time.fixedTime + 5f });
    }

    /// <summary>
    /// Records the trigger on each live mark whose shooter is up and on jie's team. Example:
    /// HeavySlam arrives first and only sets its flag; a later Recall adds a highlight and pierce,
    /// then completes the pair and calls FinishReplay. Repeats of either trigger are skipped, so
    /// FinishReplay runs once per mark.
    /// </summary>
    internal void SwordBond(CharacterBody jie, JieBondTrigger trigger, Vector3 contact, Vector3 framePosition)
    {
        for (var i = 0; i < marks.Count; i++)
        {
            var mark = marks[i];
            var shooter = mark.shooter;
            if (mark.ends <= Time.fixedTime || !DownedRescue.IsUp(shooter) ||
                shooter.teamComponent.teamIndex != jie.teamComponent.teamIndex ||
                (mark.swordBonds & trigger) != 0)
            {
                continue;
            }
            mark.swordBonds |= trigger;
            // Checked after the new flag is added; equality means exactly HeavySlam and Recall
            // with no other bits.
            var complete = mark.swordBonds == (JieBondTrigger.HeavySlam | JieBondTrigger.Recall);
            if (trigger == JieBondTrigger.Recall)
            {
                shooter.GetComponent<XiaoheiCombat>().AddHighlight();
                JieBonds.Pierce(shooter, contact);
            }
            if (complete)
            {
                JieBonds.FinishReplay(jie, contact, framePosition);
            }
        }
    }

    /// <summary>
    /// Each unused live mark whose shooter is up and on cui's team fires one cover shot, so marks
    /// from several shooters give several shots and several barriers. Example: cui with 500 full
    /// health gains a 60 barrier per cover.
    /// </summary>
    internal void Cover(CharacterBody cui, HealthComponent victim)
    {
        for (var i = 0; i < marks.Count; i++)
        {
            var mark = marks[i];
            var shooter = mark.shooter;
            if (mark.used || mark.ends <= Time.fixedTime || !DownedRescue.IsUp(shooter) ||
                shooter.teamComponent.teamIndex != cui.teamComponent.teamIndex)
            {
                continue;
            }
            mark.used = true;
            var muzzle = XiaoheiModel.Muzzle(shooter);
            // The tracer starts at the model muzzle, or at the shooter's core position when the
            // model has no muzzle.
            XiaoheiBallistics.Trace(XiaoheiCombat.PistolTracer, muzzle ? muzzle.position : shooter.corePosition,
                victim.body.corePosition);
            // Damage, 6.5× the shooter's damage, is dealt only to a living victim; the tracer,
            // barrier and voice line happen either way.
            if (victim.alive)
            {
                XiaoheiBallistics.HitTarget(shooter, victim, victim.body.mainHurtBox, shooter.damage * 6.5f,
                    shooter.RollCrit(), DamageTypeCombo.Generic, false);
            }
            cui.healthComponent.AddBarrier(cui.healthComponent.fullHealth * 0.12f);
            XiaoheiCombat.Speak("XIAOHEI_BOND_COVER");
        }
    }

    /// <summary>
    /// Marks match by the team that set them. Each strike kind counts once per mark, so the
    /// reservation and drop are tried only on the strike that makes the set equal DinnerStrike.All.
    /// </summary>
    internal void DinnerHit(CharacterBody source, DinnerStrike strike, Vector3 point)
    {
        foreach (var mark in marks)
        {
            if (mark.ends <= Time.fixedTime || mark.markingTeam != source.teamComponent.teamIndex ||
                (mark.dinnerHits & strike) != 0)
            {
                continue;
            }
            if (strike == DinnerStrike.Throw)
            {
                mark.dinnerCredit = new DinnerCredit(source);
            }
            mark.dinnerHits |= strike;
            if (mark.dinnerHits == DinnerStrike.All &&
                WeiBanquet.TryReserve(mark.dinnerCredit.Team))
            {
                WeiBanquet.Drop(mark.dinnerCredit, point);
            }
        }
    }
}

internal sealed class XiaoheiMarkNotice : MonoBehaviour
{
    /// <summary>
    /// Only carries the mark event to each client, then removes itself at once. Missing effect data
    /// or an unresolved target shows nothing.
    /// </summary>
    private void Start()
    {
        var data = GetComponent<EffectComponent>().effectData;
        var target = data?.ResolveNetworkedObjectReference();
        if (target)
        {
            XiaoheiCombat.ShowMark(target.GetComponent<CharacterBody>(),
                data.origin);
        }
        Destroy(gameObject);
    }
}

/// <summary>
/// Static fire helpers; Range (300) caps bullets, the seek search and the replay raycast.
/// </summary>
internal static class XiaoheiBallistics
{
    internal const float Range = 300f;

    /// <summary>
    /// Falls back to aimOrigin when the model has no muzzle transform.
    /// </summary>
    internal static Vector3 Muzzle(CharacterBody body)
    {
        var muzzle = XiaoheiModel.Muzzle(body);
        return muzzle ? muzzle.position : body.aimOrigin;
    }

    /// <summary>
    /// The effect's start is the muzzle and its origin is the end point, and it is sent to clients;
    /// with no tracer prefab, nothing is drawn.
    /// </summary>
    internal static void Trace(GameObject tracer, Vector3 start, Vector3 end)
    {
        if (tracer)
        {
            EffectManager.SpawnEffect(tracer, new EffectData { start = start, origin = end }, true);
        }
    }

    /// <summary>
    /// True only for an active hurt box with a living health component that has a body, is not the
    /// shooter's own, and is on an enemy team of the shooter; None and Neutral teams never count.
    /// </summary>
    internal static bool IsLiveEnemy(CharacterBody shooter, HurtBox hurt) => hurt &&
        hurt.isActiveAndEnabled && hurt.healthComponent && hurt.healthComponent.alive &&
        hurt.healthComponent.body &&
        hurt.healthComponent != shooter.healthComponent &&
        hurt.teamIndex != TeamIndex.None && hurt.teamIndex != TeamIndex.Neutral &&
        TeamMask.GetEnemyTeams(shooter.teamComponent.teamIndex).HasTeam(hurt.teamIndex);

    /// <summary>
    /// Adds a visibility test, so Seek never locks onto a target the shooter sees neither as
    /// Revealed nor as Visible.
    /// </summary>
    private static bool CanLock(CharacterBody shooter, HurtBox hurt) =>
        IsLiveEnemy(shooter, hurt) &&
        hurt.healthComponent.body.GetVisibilityLevel(shooter) is
            VisibilityLevel.Revealed or VisibilityLevel.Visible;

    /// <summary>
    /// Casts the aim ray against world and precise entity layers and aims from origin at the hit,
    /// or at the 300 m point on a miss. Example: hit at (0,0,20) from origin (1,0,0) gives the
    /// normalized (-1,0,20). When origin sits within 1 cm of the target point, the raw aim
    /// direction is used instead.
    /// </summary>
    internal static Vector3 ReplayDirection(CharacterBody body, Ray aim, Vector3 origin) =>
        ((Util.CharacterRaycast(body.gameObject, aim, out var hit, Range,
            LayerIndex.world.mask | LayerIndex.entityPrecise.mask,
            QueryTriggerInteraction.Collide)
            ? hit.point : aim.GetPoint(Range)) - origin) is var delta &&
        delta.sqrMagnitude >= 0.0001f ? delta.normalized : aim.direction;

    /// <summary>
    /// Fires one bullet for body.damage × coefficient and wraps its hit callback to see hits while
    /// the native handling still runs. It returns whether an enemy was struck, with the last
    /// enemy's health and hit point, and plays the effect at that point.
    /// </summary>
    internal static (bool enemy, HealthComponent victim, Vector3 hitPoint) Fire(
        CharacterBody body, Ray ray, Vector3 muzzle, float coefficient,
        DamageTypeCombo type, GameObject tracer, bool personalShot = false,
        bool resetSecondary = false, NarutoEffect fx = NarutoEffect.None,
        float fxScale = 1f, float fxShake = 0f, float fxInterval = 0f)
    {
        DamageInfo directHit = null;
        var bullet = new BulletAttack
        {
            owner = body.gameObject,
            weapon = body.gameObject,
            origin = ray.origin,
            aimVector = ray.direction,
            maxDistance = Range,
            radius = 0.12f,
            bulletCount = 1,
            damage = body.damage * coefficient,
            damageType = type,
            isCrit = body.RollCrit(),
            procCoefficient = 1f,
            force = 75f,
            falloffModel = BulletAttack.FalloffModel.None,
            smartCollision = true,
            queryTriggerInteraction = QueryTriggerInteraction.Collide,
            hitEffectPrefab = XiaoheiCombat.Impact
        };
        if (resetSecondary)
        {
            // This callback runs during the native hit handling; the finally below forgets the
            // tracked info once that returns, so tracking covers one hit even if it throws.
            bullet.modifyOutgoingDamageCallback = (BulletAttack _, ref BulletAttack.BulletHit _, DamageInfo info) =>
            {
                directHit = info;
                DirectSkillKillReset.Track(info, body);
            };
        }

        HealthComponent victim = null;
        var hitPoint = default(Vector3);
        var hitEnemy = false;
        var end = ray.GetPoint(Range);
        // The native callback is kept so normal damage and impacts still happen; the wrapper only
        // observes.
        var native = bullet.hitCallback ?? BulletAttack.defaultHitCallback;
        bullet.hitCallback = (BulletAttack shot, ref BulletAttack.BulletHit hit) =>
        {
            var hurtBox = hit.hitHurtBox ? hit.hitHurtBox : hit.hurtBox;
            var health = hurtBox ? hurtBox.healthComponent : null;
            // Read before native damage runs, since a kill would make the alive check fail
            // afterwards.
            var enemy = IsLiveEnemy(body, hurtBox);
            bool proceed;
            try { proceed = native(shot, ref hit); }
            finally { DirectSkillKillReset.Forget(directHit); directHit = null; }
            // The tracer end moves to an enemy hit, or to where the native callback returns false;
            // otherwise it stays at the Range point.
            if (enemy || !proceed)
            {
                end = hit.point;
            }
            if (enemy)
            {
                hitEnemy = true;
                victim = health;
                hitPoint = hit.point;
                // Only personal shots may trigger WeiBonds.TryCatch.
                if (personalShot) WeiBonds.TryCatch(body, health, hit.point);
            }
            return proceed;
        };
        bullet.Fire();
        Trace(tracer, muzzle, end);
        if (hitEnemy)
        {
            NarutoFx.Emit(fx, hitPoint, -ray.direction, fxScale, fxShake, body.gameObject, fxInterval);
        }
        return (hitEnemy, victim, hitPoint);
    }

    /// <summary>
    /// Deals damage straight to a health component without a bullet, placed at the hurt box or the
    /// body core. The hurt box's damage modifier is applied when one is given. Global on-hit events
    /// run afterwards unless the damage was rejected.
    /// </summary>
    internal static void HitTarget(CharacterBody shooter, HealthComponent health,
        HurtBox hurt, float damage, bool crit, DamageTypeCombo type,
        bool resetSecondary = false)
    {
        var info = new DamageInfo
        {
            attacker = shooter.gameObject,
            inflictor = shooter.gameObject,
            damage = damage,
            crit = crit,
            position = hurt ? hurt.transform.position : health.body.corePosition,
            inflictedHurtbox = hurt,
            procCoefficient = 1f,
            damageType = type
        };
        if (hurt)
        {
            info.ModifyDamageInfo(hurt.damageModifier);
        }
        // Taken before TakeDamage, which may kill the victim.
        var victim = health.gameObject;
        if (resetSecondary)
        {
            DirectSkillKillReset.Track(info, shooter);
        }
        try
        {
            health.TakeDamage(info);
        }
        finally
        {
            DirectSkillKillReset.Forget(info);
        }
        if (info.rejected)
        {
            return;
        }
        GlobalEventManager.instance.OnHitEnemy(info, victim);
        GlobalEventManager.instance.OnHitAll(info, victim);
    }

    /// <summary>
    /// The cup line is consumed and the pending miss read once per cast, on either path. The search
    /// covers a 15° cone within Range, needs line of sight and is sorted by angle. The first
    /// lockable candidate gets an orb worth 5.5× damage, and the method returns.
    /// </summary>
    internal static void Seek(CharacterBody body, XiaoheiCombat combat, Ray aim, Vector3 muzzle)
    {
        var cupLine = combat.ConsumeCupLine();
        var miss = combat.PendingMiss;
        var search = new BullseyeSearch
        {
            viewer = body,
            searchOrigin = aim.origin,
            searchDirection = aim.direction,
            teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
            maxDistanceFilter = Range,
            maxAngleFilter = 15f,
            filterByLoS = true,
            sortMode = BullseyeSearch.SortMode.Angle
        };
        search.RefreshCandidates();
        foreach (var hurt in search.GetResults())
        {
            if (!CanLock(body, hurt))
            {
                continue;
            }
            OrbManager.instance.AddOrb(new XiaoheiSeekerOrb
            {
                origin = muzzle,
                target = hurt,
                shooter = body,
                combat = combat,
                damage = body.damage * 5.5f,
                crit = body.RollCrit(),
                miss = miss,
                afterCup = cupLine
            });
            return;
        }
        // No lockable target: a straight bullet with the same coefficient, reported to combat at
        // once, while an orb reports on arrival.
        var (hit, victim, hitPoint) = Fire(body, aim, muzzle, 5.5f, DamageTypeCombo.GenericSecondary,
            XiaoheiCombat.SeekerEffect, true, true, NarutoEffect.Kirin, 1.2f, 1.8f);
        combat.SeekerResult(victim, hit, miss, cupLine, hitPoint);
    }
}

/// <summary>
/// Damage and crit are fixed at launch; the target is checked again on arrival.
/// </summary>
internal sealed class XiaoheiSeekerOrb : Orb
{
    internal CharacterBody shooter;
    internal XiaoheiCombat combat;
    internal float damage;
    internal bool crit;
    internal bool afterCup;
    internal uint miss;

    public override void Begin()
    {
        // Travel time is distance / 85, clamped to 0.055–0.65 s. Example: 34 m gives 0.4 s, 100 m
        // clamps to 0.65 s and 2 m rises to 0.055 s.
        duration = Mathf.Clamp(distanceToTarget / 85f, 0.055f, 0.65f);
        // The visual is skipped without a prefab or target, but the duration is already set, so
        // the orb still arrives.
        if (!XiaoheiCombat.SeekerEffect || !target)
        {
            return;
        }
        var effect = new EffectData { start = origin, origin = target.transform.position, genericFloat = duration };
        effect.SetHurtBoxReference(target);
        EffectManager.SpawnEffect(XiaoheiCombat.SeekerEffect, effect, true);
    }

    public override void OnArrival()
    {
        // With the shooter or combat gone, nothing is reported for this shot.
        if (!shooter || !combat)
        {
            return;
        }
        var health = target ? target.healthComponent : null;
        var alive = XiaoheiBallistics.IsLiveEnemy(shooter, target);
        // A target that died in flight is reported as not hit, with the launch origin as the
        // point.
        var point = alive ? target.transform.position : origin;
        if (alive)
        {
            XiaoheiBallistics.HitTarget(shooter, health, target, damage, crit,
                DamageTypeCombo.GenericSecondary, true);
            WeiBonds.TryCatch(shooter, health, point);
            SkillSpectacle.Emit(SpectacleKind.Seeker, point, Vector3.up, 1.9f);
            NarutoFx.Emit(NarutoEffect.Kirin, point, Vector3.zero, 1.2f, 1.8f,
                null, 0f);
        }
        combat.SeekerResult(health, alive, miss, afterCup, point);
    }
}

/// <summary>
/// Spreads total shots evenly over Duration: shot k fires once elapsed ≥ k × 1.5 / (total − 1).
/// Example: no highlights give 6 shots at 0, 0.3, …, 1.5 s.
/// </summary>
internal sealed class XiaoheiReplayVolley : MonoBehaviour
{
    internal const float Duration = 1.5f;
    private CharacterBody body;
    /// <summary>
    /// Fixed at Begin; every shot leaves from here even if the body moves.
    /// </summary>
    private Vector3 origin;
    private Ray initialAim;
    private double began;
    private int fired;
    private int total;

    internal void Begin(CharacterBody shooter, Vector3 muzzle, Ray aim, int highlights)
    {
        body = shooter;
        origin = muzzle;
        initialAim = aim;
        // Each highlight adds two shots; the first one fires immediately below.
        total = 6 + 2 * highlights;
        CombatStatusHud.Replay(shooter);
        SkillSpectacle.Emit(SpectacleKind.Replay, muzzle, aim.direction, 2.5f);
        began = Time.fixedTimeAsDouble;
        Fire(initialAim);
    }

    private void FixedUpdate()
    {
        if (!DownedRescue.IsUp(body))
        {
            Destroy(this);
            return;
        }
        var elapsed = Time.fixedTimeAsDouble - began;
        // The loop catches up on several shots after a long frame, and the 1e-5 slack lets the
        // last shot fire at exactly 1.5 s despite rounding.
        while (fired < total && elapsed + 1e-5 >= fired * Duration / (total - 1))
        {
            // Each shot follows the live aim, or the initial aim without an input bank.
            var aim = body.inputBank ? body.inputBank.GetAimRay() : initialAim;
            Fire(aim);
        }
        if (fired == total)
        {
            Destroy(this);
        }
    }

    private void Fire(Ray aim)
    {
        var direction = XiaoheiBallistics.ReplayDirection(body, aim, origin);
        XiaoheiBallistics.Fire(body, new Ray(origin, direction), origin, 2.5f,
            DamageTypeCombo.GenericSpecial, XiaoheiCombat.ReplayTracer,
            false, false, NarutoEffect.Chidori, 0.9f, 0.5f, 0.08f);
        fired++;
    }
}

/// <summary>
/// Each frame it yaws its object about the muzzle to follow the owner's horizontal aim, keeping the
/// offset and rotation recorded at Bind.
/// </summary>
internal sealed class XiaoheiReplayPose : MonoBehaviour
{
    private CharacterBody body;
    private Vector3 muzzle;
    private Vector3 startingOffset;
    private Quaternion startingRotation;
    private Vector3 startingHeading;

    internal void Bind(CharacterBody owner, Vector3 pivot, Vector3 barrelDirection)
    {
        body = owner;
        muzzle = pivot;
        startingOffset = transform.position - pivot;
        startingRotation = transform.rotation;
        // Only the barrel's horizontal heading is kept.
        startingHeading = Vector3.ProjectOnPlane(barrelDirection, Vector3.up).normalized;
        // A near-vertical barrel projects to almost nothing and normalizes to zero, so the owner's
        // forward is used.
        if (startingHeading.sqrMagnitude < 0.5f)
        {
            startingHeading = owner.transform.forward;
        }
    }

    private void LateUpdate()
    {
        if (!DownedRescue.IsUp(body))
        {
            Destroy(gameObject);
            return;
        }
        if (!body.inputBank)
        {
            return;
        }
        // Uses the same correction as the volley so the pose faces where shots go, flattened to
        // horizontal.
        var direction = XiaoheiBallistics.ReplayDirection(body,
            body.inputBank.GetAimRay(), muzzle);
        direction = Vector3.ProjectOnPlane(direction, Vector3.up);
        if (direction.sqrMagnitude < 0.0001f)
        {
            return;
        }
        // Yaw about the muzzle.
        var delta = Quaternion.AngleAxis(Vector3.SignedAngle(startingHeading, direction,
            Vector3.up), Vector3.up);
        // The rotation is rebuilt from the starting pose each frame, not added up, so it never
        // drifts. Example: starting heading +Z with aim +X gives a 90° turn of the offset.
        transform.SetPositionAndRotation(muzzle + delta * startingOffset,
            delta * startingRotation);
    }
}

/// <summary>
/// Base state for the three skills: it checks the skill, gates server charges, settles the aim and
/// casts once. The state lasts at least one fixed step.
/// </summary>
public abstract class XiaoheiGunState : EntityStates.BaseSkillState
{
    private Vector3 aimDirection;
    private float duration;

    protected abstract SkillSlot Slot { get; }
    protected abstract float Recovery { get; }

    protected abstract void Cast(XiaoheiCombat combat, Ray aim);

    public override void OnEnter()
    {
        base.OnEnter();
        // Example: primary recovery 0.3333 at attack speed 2 lasts about 0.167 s; attack speed is
        // floored at 0.1.
        duration = Mathf.Max(Time.fixedDeltaTime,
            Recovery / Mathf.Max(0.1f, attackSpeedStat));
        var combat = GetComponent<XiaoheiCombat>();
        // Early returns skip the cast, but the state still runs its full duration before returning
        // to main.
        if (!combat || !healthComponent || !healthComponent.alive || !skillLocator ||
            !inputBank)
        {
            return;
        }
        var skill = skillLocator.GetSkill(Slot);
        // The skill must be driven by this state machine and have this exact state type as its
        // activation state.
        if (!skill || !skill.skillDef || skill.stateMachine != outer ||
            skill.activationState.stateType != GetType())
        {
            return;
        }
        if (NetworkServer.active)
        {
            if (Slot == SkillSlot.Primary)
            {
                // A remote client's primary must pass AcceptRemotePrimary; other slots spend a
                // charge on the server, and a failed spend skips the cast.
                if (!isAuthority && !combat.AcceptRemotePrimary(duration))
                {
                    return;
                }
            }
            else if (!CuiServerCharges.TrySpend(characterBody, skill, true))
            {
                return;
            }
        }
        var aim = GetAimRay();
        // A direction is already present only when OnDeserialize read a valid one; otherwise the
        // local aim is recorded so OnSerialize sends it.
        if (aimDirection.sqrMagnitude > 0.5f)
        {
            aim.direction = aimDirection;
        }
        else
        {
            aimDirection = aim.direction;
        }
        StartAimMode(aim, duration + 0.3f, false);
        Cast(combat, aim);
    }

    protected void FireCue(string sound, Ray aim)
    {
        if (!NetworkClient.active)
        {
            return;
        }
        Util.PlaySound(sound, gameObject);
        XiaoheiModel.Recoil(characterBody);
        if (XiaoheiCombat.MuzzleFlash)
        {
            EffectManager.SimpleImpactEffect(XiaoheiCombat.MuzzleFlash,
                XiaoheiBallistics.Muzzle(characterBody), aim.direction, false);
        }
    }

    public override void OnSerialize(NetworkWriter writer)
    {
        base.OnSerialize(writer);
        writer.Write(aimDirection);
    }

    public override void OnDeserialize(NetworkReader reader)
    {
        base.OnDeserialize(reader);
        var serialized = reader.ReadVector3();
        // Only near-unit vectors (squared length between 0.5 and 1.5) are accepted and normalized;
        // anything else leaves the local aim in use.
        if (serialized.sqrMagnitude > 0.5f && serialized.sqrMagnitude < 1.5f)
        {
            aimDirection = serialized.normalized;
        }
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Only the authority ends the state, which is then synced to the others.
        if (isAuthority && fixedAge >= duration)
        {
            outer.SetNextStateToMain();
        }
    }

    public override EntityStates.InterruptPriority GetMinimumInterruptPriority() =>
        EntityStates.InterruptPriority.Skill;
}

public sealed class XiaoheiPrimary : XiaoheiGunState
{
    protected override SkillSlot Slot => SkillSlot.Primary;
    protected override float Recovery => 0.33333334f;

    /// <summary>
    /// Clients only play the cue; the server fires a 2.2× personal shot and reports whether it hit.
    /// </summary>
    protected override void Cast(XiaoheiCombat combat, Ray aim)
    {
        FireCue("Play_commando_R", aim);
        if (!NetworkServer.active)
        {
            return;
        }
        var (hit, _, _) = XiaoheiBallistics.Fire(characterBody, aim,
            XiaoheiBallistics.Muzzle(characterBody), 2.2f,
            DamageTypeCombo.GenericPrimary, XiaoheiCombat.PistolTracer, true,
            false, NarutoEffect.SasukeSpark, 1f, 0.25f, 0.06f);
        combat.PrimaryResult(hit);
    }
}

public sealed class XiaoheiSecondary : XiaoheiGunState
{
    protected override SkillSlot Slot => SkillSlot.Secondary;
    protected override float Recovery => 0.24f;

    /// <summary>
    /// The server resolves the shot, the authority starts the slide, and clients with movement
    /// input show the slide visual.
    /// </summary>
    protected override void Cast(XiaoheiCombat combat, Ray aim)
    {
        FireCue("Play_commando_M2", aim);
        if (NetworkServer.active)
        {
            XiaoheiBallistics.Seek(characterBody, combat, aim,
                XiaoheiBallistics.Muzzle(characterBody));
        }
        if (isAuthority)
        {
            XiaoheiBlink.BeginSlide(characterBody);
        }
        if (NetworkClient.active && inputBank.moveVector.sqrMagnitude > 0.001f)
        {
            XiaoheiSlideVisual.Begin(characterBody);
        }
    }
}

public sealed class XiaoheiReplay : XiaoheiGunState
{
    protected override SkillSlot Slot => SkillSlot.Special;
    protected override float Recovery => 0.12f;

    protected override void Cast(XiaoheiCombat combat, Ray aim)
    {
        if (NetworkServer.active)
        {
            // Highlights are spent on the server when the sentry spawns.
            XiaoheiReplaySentry.Spawn(characterBody, aim, combat.SpendHighlights());
        }
        if (NetworkClient.active)
        {
            Util.PlaySound("Play_commando_M2", gameObject);
        }
    }
}

/// <summary>
/// Counts hits in threes. A miss opens a 1.5 s window under a new MissId, and within it Repair can
/// restore the streak lost to that miss.
/// </summary>
internal sealed class XiaoheiStreak
{
    private int hits;
    private int beforeMiss;
    private float deadline = float.NegativeInfinity;

    internal uint MissId { get; private set; }

    internal int Hits => hits;

    internal bool Hit() => AddHits(1);

    internal void Miss(float now)
    {
        MissId++;
        beforeMiss = hits;
        hits = 0;
        deadline = now + 1.5f;
    }

    /// <summary>
    /// Example: 2 hits, a miss at t = 10 saves 2 and sets the deadline to 11.5; Repair at 11 adds
    /// 3, completes a set and returns true. A newer miss or a late call returns false, and the
    /// window closes after one repair.
    /// </summary>
    internal bool Repair(uint missId, float now)
    {
        if (missId != MissId || now > deadline)
        {
            return false;
        }
        deadline = float.NegativeInfinity;
        return AddHits(beforeMiss + 1);
    }

    /// <summary>
    /// Subtracts 3 once per call; e.g. 2 hits plus 3 leaves 2 and returns true.
    /// </summary>
    private bool AddHits(int amount)
    {
        hits += amount;
        if (hits < 3)
        {
            return false;
        }
        hits -= 3;
        return true;
    }
}
