/*
 * Fires the primary on its own for a locally controlled player body whose primary is a
 * WeiDeliverySkillDef starting WeiDelivery. Each fixed step it keeps a locked HurtBox that is
 * visible, within range and not behind world geometry, searching again at most every 0.1 s. While
 * no skill input is held and nothing is carried, it runs the primary with RequestedTarget set only
 * for that call, so WeiDeliverySkillDef can pass the target to the new state. ShotStarted and
 * CanDeliver keep a recovery gap between shots, and LateUpdate shows a marker over the locked
 * target.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace RiftSurvivor
{
[DisallowMultipleComponent]
[DefaultExecutionOrder(50)]
public sealed class WeiAutoFire : MonoBehaviour
{
    /// <summary>
    /// Distances are compared squared, against 60 × 60 = 3600.
    /// </summary>
    const float Range = 60f;
    CharacterBody body; WeiCombat combat; EntityStateMachine main; LocalUser local; HurtBox locked;
    float nextSearch; double nextPrimary; GameObject marker; bool showLock;

    internal HurtBox RequestedTarget { get; private set; }
    /// <summary>
    /// The small tolerance keeps a shot due exactly on a fixed-time tick from being refused by
    /// rounding. Example: ShotStarted(0.5) at t = 10 allows delivery from about t = 10.4999.
    /// </summary>
    internal bool CanDeliver => Time.fixedTimeAsDouble + 0.0001 >= nextPrimary && !combat.Carrying;
    internal void ShotStarted(float recovery) => nextPrimary = Time.fixedTimeAsDouble + recovery;
    void Awake() { body = GetComponent<CharacterBody>(); combat = GetComponent<WeiCombat>(); main = EntityStateMachine.FindByCustomName(gameObject, "Body"); }
    /// <summary>
    /// Requires the Body machine to be settled in a GenericCharacterMain main state with nothing
    /// pending, the body up and its skills enabled.
    /// </summary>
    internal bool BodyReady() => body && body.isPlayerControlled && !body.allSkillsDisabled && DownedRescue.IsUp(body) && main &&
        main.state is GenericCharacterMain && main.IsInMainState() && !main.HasPendingState();
    internal static bool Valid(CharacterBody caster, HurtBox target)
    {
        if (!JieStorm.CanSee(caster, target)) return false;
        Vector3 point = target.transform.position;
        return (point - caster.aimOrigin).sqrMagnitude <= Range * Range
               && !Physics.Linecast(caster.aimOrigin, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// Starting best at the squared range skips out-of-range bodies before the more costly Valid
    /// check. On an equal distance the later candidate wins.
    /// </summary>
    static HurtBox FindNearest(CharacterBody caster)
    {
        HurtBox result = null; float best = Range * Range;
        foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
        {
            HurtBox box = candidate ? candidate.mainHurtBox : null;
            if (!box) continue;
            float distance = (box.transform.position - caster.aimOrigin).sqrMagnitude;
            if (distance > best || !Valid(caster, box)) continue;
            best = distance; result = box;
        }
        return result;
    }
    /// <summary>
    /// Keeps the current target while it stays valid, so the lock does not jump to a closer enemy.
    /// </summary>
    internal static HurtBox ValidateOrAcquire(CharacterBody caster, HurtBox target) => Valid(caster, target) ? target : FindNearest(caster);
    bool CanControl()
    {
        if (!NetworkClient.active || !Run.instance || !body.hasEffectiveAuthority || !BodyReady() || !body.inputBank) return false;
        // The cached local user is looked up again only when it no longer controls this body.
        if (local == null || local.cachedBody != body)
        {
            local = null;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody == body) { local = user; break; }
        }
        return local != null && HiddenFlight.CanReadKeys(local);
    }
    void FixedUpdate()
    {
        showLock = false;
        if (!CanControl()) return;
        GenericSkill primary = body.skillLocator ? body.skillLocator.primary : null;
        if (!primary || !(primary.skillDef is WeiDeliverySkillDef) || primary.activationState.stateType != typeof(WeiDelivery)) return;
        InputBankTest input = body.inputBank;
        // Manual input takes over: holding primary, pressing another skill, or carrying something
        // stops auto-fire for this step.
        if (input.skill1.down || input.skill2.justPressed || input.skill3.justPressed || input.skill4.justPressed || combat.Carrying) return;
        EntityStateMachine machine = primary.stateMachine;
        if (!machine) return;
        if (Time.fixedTime >= nextSearch) { nextSearch = Time.fixedTime + 0.1f; locked = ValidateOrAcquire(body, locked); }
        if (!locked) return;
        showLock = true;
        if (!machine.IsInMainState() || machine.HasPendingState() || !primary.CanExecute()) return;
        // Checked again right before firing, because the lock can be up to 0.1 s old; a failed
        // target is dropped and a new search is forced on the next step.
        if (!Valid(body, locked)) { locked = null; nextSearch = 0f; showLock = false; return; }
        RequestedTarget = locked;
        // finally clears RequestedTarget even if execution throws, so only activations started
        // here ever see a target.
        try { primary.ExecuteIfReady(); }
        finally { RequestedTarget = null; }
    }
    void LateUpdate()
    {
        // The marker is hidden unless this step showed a lock, the same local user still controls
        // the body, and the target is alive.
        if (!showLock || local == null || local.cachedBody != body || !HiddenFlight.CanReadKeys(local) ||
            !locked || !locked.healthComponent || !locked.healthComponent.alive) { if (marker) marker.SetActive(false); return; }
        if (!marker) marker = WeiFurnitureArt.Frame(true);
        marker.SetActive(true);
        CharacterBody target = locked.healthComponent.body;
        // Placed above the target's core by max(0.6, radius) + 0.55 and scaled by the radius
        // clamped to 0.65–1.6.
        marker.transform.position = target.corePosition + Vector3.up * (Mathf.Max(0.6f, target.radius) + 0.55f);
        marker.transform.localScale = Vector3.one * Mathf.Clamp(target.radius, 0.65f, 1.6f);
    }
    void OnDisable()
    {
        if (marker) Destroy(marker);
        marker = null;
        local = null;
        locked = RequestedTarget = null; showLock = false;
    }
}
}
