/*
 * A SkillDef that works with WeiAutoFire when present: it refuses to execute while the recovery
 * gap is open, and it hands the auto-fire's requested target to a new WeiDelivery state. Without
 * WeiAutoFire it behaves like the base SkillDef.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
namespace RiftSurvivor
{
public sealed class WeiDeliverySkillDef : SkillDef
{
    public override bool CanExecute(GenericSkill slot)
    {
        WeiAutoFire autoFire = slot.GetComponent<WeiAutoFire>();
        return (!autoFire || autoFire.CanDeliver) && base.CanExecute(slot);
    }
    public override EntityState InstantiateNextState(GenericSkill slot)
    {
        EntityState next = base.InstantiateNextState(slot);
        WeiAutoFire autoFire = slot.GetComponent<WeiAutoFire>();
        if (next is WeiDelivery delivery && autoFire && autoFire.RequestedTarget) delivery.SetAutomaticTarget(autoFire.RequestedTarget);
        return next;
    }
}
}
