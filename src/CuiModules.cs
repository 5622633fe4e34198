/*
 * Keeps skill charges, a stacking pump buff, barrier and healing in step between the server and
 * clients. On the server, CuiServerCharges spends and refills charges for bodies it does not
 * control, using its own clock. CuiVitals turns punch hits into pump stacks and barrier, and cuts
 * incoming damage by those stacks. DirectSkillKillReset refills one skill slot after a tracked
 * kill. Hidden receipt buffs cycle through 1..127 so each owning client sees a change and applies
 * the matching stock change on its own side.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiftSurvivor {
    /// <summary>
    /// Server-side charge ledger for a body it has no authority over, with one Account per skill
    /// slot it has spent from.
    /// </summary>
    internal sealed class CuiServerCharges : MonoBehaviour {
        readonly List<Account> slots = new List<Account>(3);
        CharacterBody body;

        /// <summary>
        /// Ledger for one slot. Once the slot's skillDef changes from the stored skill, the entry
        /// is stale and gets dropped.
        /// </summary>
        sealed class Account {
            internal GenericSkill slot;
            internal RoR2.Skills.SkillDef skill;
            internal int capacity;
            internal int available;
            internal int lastNative;
            internal double fraction;
            internal double sampledAt;
        }

        /// <summary>
        /// The local authority body spends from its own slot, or counts as paid when
        /// prepaidByLocalSkill is true. Other bodies go through the ledger, which is added the
        /// first time it is needed.
        /// </summary>
        internal static bool TrySpend(CharacterBody source, GenericSkill slot, bool prepaidByLocalSkill) {
            if (!NetworkServer.active || !source || !slot || !slot.skillDef) return false;
            if (source.hasEffectiveAuthority) {
                if (prepaidByLocalSkill) return true;
                if (slot.stock < 1) return false;
                slot.DeductStock(1);
                return true;
            }
            CuiServerCharges bank = source.GetComponent<CuiServerCharges>();
            if (!bank) { bank = source.gameObject.AddComponent<CuiServerCharges>(); bank.body = source; }
            return bank.TrySpendRemote(slot, Time.fixedTimeAsDouble);
        }
        /// <summary>
        /// Fills the slot's stock first, then refills any ledger entry so it does not write the
        /// old, lower count back.
        /// </summary>
        internal static void Reset(GenericSkill slot) {
            DirectSkillKillReset.Apply(slot);
            CuiServerCharges bank = slot ? slot.GetComponent<CuiServerCharges>() : null;
            if (!bank) return;
            foreach (Account a in bank.slots) if (a.slot == slot && a.skill == slot.skillDef) {
                a.capacity = a.available = Math.Max(0, slot.maxStock);
                a.lastNative = slot.stock;
                a.fraction = 0;
                a.sampledAt = Time.fixedTimeAsDouble;
            }
        }
        /// <summary>
        /// The search stops at the first entry for this slot. A stale entry is removed and replaced
        /// with a fresh one seeded from the slot; a skill with fullRestockOnAssign starts full.
        /// </summary>
        bool TrySpendRemote(GenericSkill slot, double now) {
            Account a=null;
            for(int i=slots.Count-1;i>=0;i--) if(slots[i].slot==slot){ if(slots[i].skill==slot.skillDef){a=slots[i];break;} slots.RemoveAt(i); break; }
            if(a==null){int c=Math.Max(0,slot.maxStock);a=new Account{slot=slot,skill=slot.skillDef,capacity=c,available=slot.skillDef.fullRestockOnAssign?c:Mathf.Clamp(slot.stock,0,c),sampledAt=now,lastNative=slot.stock};slots.Add(a);}
            Advance(a,now);
            // The new count is written to the slot and to lastNative, so Advance does not read it
            // as an outside change.
            if(a.available<1)return false;a.available--;slot.stock=a.available;a.lastNative=slot.stock;return true;
        }
        void FixedUpdate() {
            // The ledger only runs on the server for a body without authority; any other case
            // drops every entry.
            if (!NetworkServer.active || !body || body.hasEffectiveAuthority) { slots.Clear(); return; }
            double now = Time.fixedTimeAsDouble;
            for (int i=slots.Count-1;i>=0;i--) {
                Account a = slots[i];
                if (!a.slot || a.slot.skillDef != a.skill) { slots.RemoveAt(i); continue; }
                Advance(a, now);
            }
        }
        /// <summary>
        /// Brings one entry up to time now, then merges it with the slot's own stock.
        /// </summary>
        static void Advance(Account account, double now) {
            GenericSkill slot = account.slot;
            int m = Math.Max(0, slot.maxStock), old = account.capacity;
            // A capacity increase gives the extra charges at once; a decrease clamps available
            // down to it.
            if (m > old) account.available += m - old;
            account.capacity = m; account.available = Math.Min(account.available, m);
            double dt = Math.Max(0, now - account.sampledAt); account.sampledAt = now;
            float interval = slot.finalRechargeInterval; int step = slot.rechargeStock;
            if (account.available < m && step > 0) {
                // An interval of zero or less refills at once. A NaN or infinite interval regains
                // nothing.
                if (interval <= 0f) account.available = m;
                else if (!float.IsNaN(interval) && !float.IsInfinity(interval)) {
                    account.fraction += dt / interval;
                    // At most enough steps to reach m. Example: m=3, available=1, step=1,
                    // interval=4, dt=9: fraction=2.25, earned=min(2,2)=2, available=3, and the
                    // leftover 0.25 is cleared below. The 1e-8 keeps rounding error from losing a
                    // whole step.
                    double earned = Math.Min(Math.Ceiling((m - account.available) / (double)step), Math.Floor(account.fraction + 1e-8));
                    account.available = (int)Math.Min(m, account.available + earned * step);
                    account.fraction = Math.Max(0, account.fraction - earned);
                }
            }
            int nativeValue = Mathf.Clamp(slot.stock, 0, m);
            // A native stock that rose since the last sample and beats the ledger is adopted, with
            // the recharge progress taken from its stopwatch.
            if (nativeValue > account.lastNative && nativeValue > account.available) { account.available = nativeValue; account.fraction = interval > 0f ? Mathf.Clamp01(slot.rechargeStopwatch / interval) : 0; }
            if (account.available == m) account.fraction = 0;
            // Native stock below the ledger is raised, and the stopwatch carries the fractional
            // progress so client timing matches.
            if (nativeValue < account.available) { slot.stock = account.available; slot.rechargeStopwatch = interval > 0f && !float.IsInfinity(interval) ? (float)(account.fraction * interval) : 0f; }
            account.lastNative = slot.stock;
        }
    }

    /// <summary>
    /// Per-body vitals: pump stacks up to MaxPump, barrier gains, damage reduction, charge timing
    /// and a timed heal.
    /// </summary>
    public sealed class CuiVitals : MonoBehaviour, IOnIncomingDamageServerReceiver {
        internal const float ShieldPerPunch=0.08f,ShieldPerUppercut=0.12f,ShieldCap=2f,ShieldDecay=0.02f,CombatGrace=5f;
        const int MaxPump=6;
        static BuffDef pump,runnerHigh,chargeGuard,retainedGuard,castReceipt;
        CharacterBody body; CuiPumpMemory memory; float regenTime,regenFraction,lastCombatAt=float.NegativeInfinity;
        int previousPump,lastReceipt;bool trackingReceipts;
        float chargeBegan,chargeExited;bool chargePermit,windingUp;

        /// <summary>
        /// Registration throws on any failure. The hooks raise max barrier to twice max health and
        /// replace the barrier decay rate, for bodies with CuiVitals only.
        /// </summary>
        internal static void Register(){
            pump=Buff("CuiPump","pump",new Color(.96f,.62f,.24f),true,false);
            runnerHigh=Buff("CuiPunchRecovery","punch",new Color(.58f,.94f,.65f),false,false);
            chargeGuard=Buff("CuiChargeGuard","charge",new Color(.39f,.75f,.93f),false,false);
            retainedGuard=Buff("CuiRetainedGuard","slam",new Color(.94f,.74f,.39f),false,false);
            castReceipt=Buff("CuiShakerReceipt","shaker",Color.white,true,true);
            bool added;ContentAddition.AddEntityState<ShakerAim>(out added);
            if(!added)throw new InvalidOperationException("Failed to register shaker states.");
            GlobalEventManager.onCharacterDeathServer+=ClearPumpOnDeath;
            On.RoR2.CharacterBody.RecalculateStats+=(orig,owner)=>{orig(owner);if(owner.GetComponent<CuiVitals>())owner.maxBarrier=owner.maxHealth*ShieldCap;};
            On.RoR2.HealthComponent.GetBarrierDecayRate+=(orig,health)=>{var vitals=health.body?health.body.GetComponent<CuiVitals>():null;return vitals?vitals.BarrierDecayRate():orig(health);};
        }
        static BuffDef Buff(string name,string icon,Color color,bool stacks=false,bool hidden=false){var b=ScriptableObject.CreateInstance<BuffDef>();b.name=name;b.iconSprite=GymIcons.Get(icon);b.buffColor=color;b.canStack=stacks;b.isHidden=hidden;b.ignoreGrowthNectar=hidden;if(!ContentAddition.AddBuffDef(b))throw new InvalidOperationException("Cannot register "+name);return b;}
        internal static void Install(GameObject prefab){prefab.AddComponent<CuiVitals>();}
        void Awake(){body=GetComponent<CharacterBody>();}
        /// <summary>
        /// Registers as a damage receiver only if it is not already in the list, so the same
        /// instance is never added twice.
        /// </summary>
        void Start(){if(!NetworkServer.active)return;var health=body.healthComponent;if(Array.IndexOf(health.onIncomingDamageReceivers??Array.Empty<IOnIncomingDamageServerReceiver>(),this)<0)health.AddOnIncomingDamageServerReceiver(this);RestorePump();}
        /// <summary>
        /// The pump count lives on the master, so it carries over to the next body. A new body
        /// takes the stored count; the first body seeds the store from its current stacks.
        /// </summary>
        void RestorePump(){ if(memory||!body.master)return;memory=body.master.GetComponent<CuiPumpMemory>(); if(memory)body.SetBuffCount(pump.buffIndex,memory.count); else{memory=body.master.gameObject.AddComponent<CuiPumpMemory>();memory.count=body.GetBuffCount(pump);} }
        static void ClearPumpOnDeath(DamageReport report){if(!NetworkServer.active||!report.victimMaster)return;var memory=report.victimMaster.GetComponent<CuiPumpMemory>();if(memory)memory.count=0;}

        /// <summary>
        /// A normal punch gives 8% of full health as barrier and the third hit gives 12%. The third
        /// hit also adds the 4 s recovery buff that doubles the heal rate.
        /// </summary>
        internal static void PunchHit(CharacterBody source,bool third){
            if(!GainPump(source))return;var vitals=source.GetComponent<CuiVitals>();vitals.lastCombatAt=Time.fixedTime;source.healthComponent.AddBarrier(source.healthComponent.fullHealth*(third?ShieldPerUppercut:ShieldPerPunch));
            if(third)source.AddTimedBuff(runnerHigh,4f,1);
        }
        internal static bool GainPump(CharacterBody source){
            if(!NetworkServer.active||!source||!source.healthComponent.alive)return false;var vitals=source.GetComponent<CuiVitals>();if(!vitals)return false;
            // Each gain adds one stack, capped at 6, and mirrors it to the master.
            vitals.RestorePump();int c=Mathf.Min(MaxPump,source.GetBuffCount(pump)+1);source.SetBuffCount(pump.buffIndex,c);if(vitals.memory)vitals.memory.count=c;return true;
        }
        internal static int PumpCount(CharacterBody source){return source&&pump?source.GetBuffCount(pump):0;}
        internal static bool IsFull(CharacterBody source){return source&&source.GetBuffCount(pump)>=MaxPump;}
        /// <summary>
        /// Spending needs all 6 stacks. It clears them and gives a 2 s guard that fixes damage
        /// reduction at 30%.
        /// </summary>
        internal static bool TrySpendFull(CharacterBody source){
            if(!NetworkServer.active||!IsFull(source))return false;var vitals=source.GetComponent<CuiVitals>();if(!vitals)return false;vitals.RestorePump();source.SetBuffCount(pump.buffIndex,0);if(vitals.memory)vitals.memory.count=0;source.AddTimedBuff(retainedGuard,2f,1);return true;
        }
        internal static void SetCharging(CharacterBody source,bool charging){if(NetworkServer.active&&source)source.SetBuffCount(chargeGuard.buffIndex,charging?1:0);}
        internal float BarrierDecayRate(){
            // Barrier holds for 5 s after combat and while the body counts as in combat or danger.
            // After that it decays at 2% of full health, e.g. 10 at 500 health.
            if(!body||!body.healthComponent||Time.fixedTime-lastCombatAt<CombatGrace||!body.outOfCombat||!body.outOfDanger)return 0f;
            return body.healthComponent.fullHealth*ShieldDecay;
        }
        internal void BeginCharge(){chargePermit=windingUp=true;chargeBegan=Time.fixedTime;}
        internal void EndChargeWindup(){windingUp=false;chargeExited=Time.fixedTime;}
        internal bool ReleaseCharge(float requested,out float seconds){
            seconds=0f;
            // Release needs a permit from BeginCharge, a body that is up, still winding up or at
            // most 0.25 s past the windup, at most 3 s since the start, and a finite request.
            if(!NetworkServer.active||!chargePermit||!DownedRescue.IsUp(body)||((!windingUp&&Time.fixedTime-chargeExited>.25f)||Time.fixedTime-chargeBegan>3f||float.IsNaN(requested)||float.IsInfinity(requested)))return false;
            // The permit is single-use. Seconds never exceed elapsed time plus 0.1, e.g. 1.1 after
            // 1 s, or MaxHold if that is smaller.
            chargePermit=windingUp=false;seconds=Mathf.Clamp(requested,0f,Mathf.Min(CuiChargeWindup.MaxHold,Time.fixedTime-chargeBegan+.1f));return true;
        }
        /// <summary>
        /// Reduction is 5% per pump stack, or 30% under the retained guard; charging then keeps
        /// 40%. Example: 4 stacks while charging turns 100 into 100×0.8×0.4 = 32.
        /// </summary>
        public void OnIncomingDamageServer(DamageInfo damageInfo){if(!damageInfo.rejected&&damageInfo.damage>0f)lastCombatAt=Time.fixedTime;float reduction=body.HasBuff(retainedGuard)?.30f:.05f*body.GetBuffCount(pump);damageInfo.damage*=(1f-reduction)*(body.HasBuff(chargeGuard)?.40f:1f);}
        /// <summary>
        /// Cycles 1..127 and never returns to 0, so every confirm changes the count; 127 wraps to
        /// 1.
        /// </summary>
        internal static void ConfirmShaker(CharacterBody source){int value=source.GetBuffCount(castReceipt);source.SetBuffCount(castReceipt.buffIndex,(value%127)+1);}
        internal void AwaitShakerReceipt(){if(trackingReceipts)return;lastReceipt=body.GetBuffCount(castReceipt);trackingReceipts=true;}
        void FixedUpdate(){
            // The ready cue plays once on reaching 6 stacks, not on every frame spent full.
            if(!body||!body.healthComponent||!body.healthComponent.alive)return;int current=body.GetBuffCount(pump);if(current==MaxPump&&previousPump!=MaxPump)CuiMotion.Play(body,"ready",.85f);previousPump=current;
            // The owning client deducts one special stock per receipt step, counted modulo 127.
            // From 126 to 2 that is (2-126+127)%127 = 3, capped at the current stock.
            if(!NetworkServer.active){int value=body.GetBuffCount(castReceipt);if(trackingReceipts&&body.hasEffectiveAuthority&&value!=0&&value!=lastReceipt&&ShakerAim.Equipped(body.skillLocator.special)){int advance=lastReceipt==0?value:((value-lastReceipt+127)%127);body.skillLocator.special.DeductStock(Mathf.Min(advance,body.skillLocator.special.stock));}lastReceipt=value;return;}
            // Barrier above the full barrier is clamped on the server.
            RestorePump();if(body.healthComponent.barrier>body.healthComponent.fullBarrier)body.healthComponent.Networkbarrier=body.healthComponent.fullBarrier;
            regenTime+=Time.fixedDeltaTime;regenFraction+=Time.fixedDeltaTime*(body.HasBuff(runnerHigh)?.04f:ShieldDecay);
            // Healing is paid out in chunks of about 0.25 s: at 2%/s each chunk is about 0.5% of
            // full health, doubled under the recovery buff.
            if(regenTime>=.25f){body.healthComponent.Heal(body.healthComponent.fullHealth*regenFraction,default(ProcChainMask),false);regenTime=regenFraction=0;}
        }
    }
    /// <summary>
    /// Pump count kept on the character master across respawns; cleared on death.
    /// </summary>
    internal sealed class CuiPumpMemory:MonoBehaviour{internal int count;}

    internal sealed class DirectSkillKillReset : MonoBehaviour {
        [SerializeField] internal SkillSlot slot=SkillSlot.Secondary;
        /// <summary>
        /// Static map from a tracked hit to its attacker, shared by all instances. Entries stay
        /// until Forget is called.
        /// </summary>
        static readonly Dictionary<DamageInfo,CharacterBody> hits=new Dictionary<DamageInfo,CharacterBody>();
        static BuffDef receipt; CharacterBody body; bool pending; int previous;
        internal static void Register(){receipt=ScriptableObject.CreateInstance<BuffDef>();receipt.name="DirectSkillKillReset";receipt.canStack=receipt.isHidden=receipt.ignoreGrowthNectar=true;if(!ContentAddition.AddBuffDef(receipt))throw new InvalidOperationException("Cannot register direct skill reset");GlobalEventManager.onCharacterDeathServer+=OnDeath;}
        void Awake(){body=GetComponent<CharacterBody>();}
        internal static void Track(DamageInfo info,CharacterBody attacker){hits[info]=attacker;}
        /// <summary>
        /// A kill counts only if the killing hit was tracked for this attacker and the victim is on
        /// an enemy team. It only marks the attacker as pending; LateUpdate does the reset.
        /// </summary>
        internal static void Forget(DamageInfo info){if(info!=null)hits.Remove(info);}        static void OnDeath(DamageReport report){CharacterBody attacker;if(!NetworkServer.active||report==null||report.damageInfo==null||!hits.TryGetValue(report.damageInfo,out attacker)||!attacker||report.attackerBody!=attacker||!report.victimBody||!attacker.teamComponent||!TeamMask.GetEnemyTeams(attacker.teamComponent.teamIndex).HasTeam(report.victimTeamIndex))return;DirectSkillKillReset reset=attacker.GetComponent<DirectSkillKillReset>();if(reset)reset.pending=true;}
        void LateUpdate(){if(!body||!body.healthComponent||!body.healthComponent.alive){pending=false;return;}
            // The server refills the slot. For a body owned by a remote client it bumps the hidden
            // receipt (1..127), so that client refills its own slot too.
            if(NetworkServer.active){if(!pending)return;pending=false;CuiServerCharges.Reset(body.skillLocator.GetSkill(slot));if(!body.hasEffectiveAuthority)body.SetBuffCount(receipt.buffIndex,(body.GetBuffCount(receipt)%127)+1);return;}
            // The owning client refills whenever the receipt changes to a non-zero value.
            if(body.hasEffectiveAuthority){int count=body.GetBuffCount(receipt);if(count!=previous&&count!=0)Apply(body.skillLocator.GetSkill(slot));previous=count;}}
        internal static void Apply(GenericSkill slot){if(!slot)return;slot.stock=slot.maxStock;slot.rechargeStopwatch=0f;}
    }
}
