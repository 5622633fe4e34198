/*
 * Spawns one RiftRunner player at the origin with crit and base regeneration zeroed, then steps
 * five times. The tests check registration, stats and each skill through key presses and timed
 * steps, and through the health, barrier and buff counts that result. Pump is the CuiPump buff
 * count. Enemy places a foe at an x and z with the given health. The timing cases agree with 50
 * steps to a second. The barrier cases agree with a full barrier of 280, twice the 140 full
 * health.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace RiftSurvivor.Tests
{
    public sealed class RiftRunnerTests : RunTest
    {
        readonly CharacterBody me;

        public RiftRunnerTests()
        {
            me = Game.SpawnPlayer("RiftRunner", Vector3.zero);
            me.baseCrit = me.baseRegen = 0f;
            Game.Step(5);
        }

        static BuffIndex Buff(string name) => BuffCatalog.FindBuffIndex(name);
        int Pump => me.GetBuffCount(Buff("CuiPump"));
        float Barrier => me.healthComponent.barrier;
        static EntityState State(CharacterBody body, string machine) => EntityStateMachine.FindByCustomName(body.gameObject, machine).state;
        /// <summary>
        /// Each punch is one press plus three steps, so a chain of punches moves time forward three
        /// steps per press.
        /// </summary>
        static void Punch() { Game.Do("press:primary"); Game.Step(3); }

        [Fact]
        public void RegistersRiftRunnerBodyMasterAndDisplayWithTheModel()
        {
            SurvivorDef def = SurvivorCatalog.FindSurvivorDef("RiftRunner");
            CharacterBody chart = def.bodyPrefab.GetComponent<CharacterBody>();
            Assert.Equal("RiftRunnerBody", def.bodyPrefab.name);
            Assert.Equal(("RIFTRUNNER_NAME", "RIFTRUNNER_SUBTITLE"), (chart.baseNameToken, chart.subtitleNameToken));
            Assert.NotEqual("RIFTRUNNER_NAME", Language.GetString(chart.baseNameToken));
            Assert.NotEqual("CUIGE_PUMP_NAME", Language.GetString(chart.GetComponent<SkillLocator>().passiveSkill.skillNameToken));
            Assert.Equal("RiftRunnerMonsterMaster", MasterCatalog.FindMasterForBody(def.bodyPrefab).name);
            // At level 1 the body has 140 full health and 21.6 speed. At level 2 full health rises
            // by 42 to 182.
            Assert.Equal((140f, 21.6f), (me.healthComponent.fullHealth, me.moveSpeed));
            me.level = 2f;
            me.RecalculateStats();
            Assert.Equal(182f, me.healthComponent.fullHealth);
            Assert.Equal("RiftRunnerDisplay", def.displayPrefab.name);
            GameObject display = Object.Instantiate(def.displayPrefab);
            Game.Step();
            Assert.Contains(display.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.sharedMesh && r.sharedMesh.name == "CuiGeSkin" && r.sharedMesh.vertexCount > 0);
        }

        [Fact]
        public void LandedPunchesBuildPumpAndBarrierKeptOnTheMaster()
        {
            Enemy(0f, 4f, 1000f, settle: 2);
            Punch();
            Punch();
            // Two landed punches give 2 pump and 22.4 barrier. That is 11.2 per punch, or 4% of
            // the 280 full barrier.
            Assert.Equal((2, 22.4f), (Pump, Barrier));
            Assert.Equal(280f, me.healthComponent.fullBarrier);
            // A new body spawned from the same master still has 2 pump, so the count is carried by
            // the master rather than the body.
            Game.Player.DestroyBody();
            CharacterBody next = Game.Player.SpawnBody(Vector3.zero, Quaternion.identity);
            Game.Step(2);
            Assert.Equal(2, next.GetBuffCount(Buff("CuiPump")));
        }

        [Fact]
        public void PumpStopsAtSix()
        {
            Enemy(0f, 4f, 10000f, settle: 2);
            // The eight punches hit a 10000-health enemy so it survives, yet the pump count holds
            // at 6.
            for (int i = 0; i < 8; i++) Punch();
            Assert.Equal(6, Pump);
        }

        [Theory]
        [InlineData(3, false, false, 85f)]
        [InlineData(1, true, false, 70f), InlineData(6, false, true, 28f)]
        public void IncomingDamageIsCutByPumpAndTheGuards(int pump, bool retained, bool charging, float taken)
        {
            // Each pump cuts 5%, so 3 pump leaves 85 of a 100 hit. With 1 pump and the retained
            // guard, 30 comes off in all, leaving 70. With 6 pump alone the hit would leave 70,
            // and the charge guard scales that to 40% (100 → 40 in the charge test), giving 28.
            me.SetBuffCount(Buff("CuiPump"), pump);
            me.SetBuffCount(Buff("CuiRetainedGuard"), retained ? 1 : 0);
            me.SetBuffCount(Buff("CuiChargeGuard"), charging ? 1 : 0);
            Game.Hurt(me, 100f);
            Assert.Equal(taken, Lost(me), 3);
        }

        [Theory]
        [InlineData(240, 11.2f, 11.2f), InlineData(300, 7.5f, 9f)]
        public void BarrierHoldsFiveSecondsAfterCombatThenDecaysTwoPercentASecond(int steps, float low, float high)
        {
            Enemy(0f, 4f, 1000f, settle: 2);
            Punch();
            // One punch gives 11.2 barrier. 240 steps is 4.8 s, still inside the 5 s hold. 300
            // steps is 6 s, about one second of decay at 2% of 140 health (2.8), leaving about
            // 8.4.
            Game.Step(steps);
            Assert.InRange(Barrier, low, high);
        }

        [Fact]
        public void TheShakerDoesNotHoldTheBarrierDecay()
        {
            Enemy(0f, 4f, 1000f, settle: 2);
            Punch();
            Game.Step(300);
            // The shaker is drunk after decay has begun. Over the next 100 steps, 2 s, the barrier
            // still drops by about 5.6, two seconds at 2.8.
            float before = Barrier;
            Game.Do("press:special");
            Game.Step(100);
            Assert.InRange(before - Barrier, 5.4f, 5.8f);
        }

        [Theory]
        [InlineData(false, 5.6f), InlineData(true, 11.2f)]
        public void RegeneratesTwoPercentASecondFourUnderPunchRecovery(bool recovery, float gained)
        {
            // The hit leaves 40 of 140 health. 100 steps at 2% a second (2.8) add 5.6, and the
            // recovery buff doubles that to 11.2. Each case allows 0.5 either way.
            Game.Hurt(me, 100f);
            if (recovery) me.AddTimedBuff(BuffCatalog.GetBuffDef(Buff("CuiPunchRecovery")), 4f);
            Game.Step(100);
            Assert.InRange(me.healthComponent.health - 40f, gained - 0.5f, gained + 0.5f);
        }

        [Fact]
        public void JabCrossUppercutDealTheirDamageAndTheUppercutGivesRecovery()
        {
            CharacterBody enemy = Enemy(0f, 4f, 1000f, settle: 2);
            Punch();
            Punch();
            // Jab and cross deal 38.4 together and give 22.4 barrier without recovery. The
            // uppercut then adds 36 damage and 16.8 barrier and grants CuiPunchRecovery.
            Assert.Equal(38.4f, Lost(enemy), 3);
            Assert.Equal(22.4f, Barrier, 3);
            Assert.False(me.HasBuff(Buff("CuiPunchRecovery")));
            Punch();
            Assert.Equal(74.4f, Lost(enemy), 3);
            Assert.Equal(39.2f, Barrier, 3);
            Assert.True(me.HasBuff(Buff("CuiPunchRecovery")));
        }

        [Theory]
        [InlineData(0, 36f), InlineData(70, 19.2f)]
        public void TheChainRestartsAtTheJabAfterTheGrace(int pause, float third)
        {
            CharacterBody enemy = Enemy(0f, 4f, 1000f, settle: 2);
            Punch();
            Punch();
            // With no pause, the third punch is the 36 uppercut. After 70 steps the chain has
            // reset, so the third punch lands as a 19.2 jab.
            Game.Step(pause);
            float before = Lost(enemy);
            Punch();
            Assert.Equal(third, Lost(enemy) - before, 3);
        }

        [Theory]
        [InlineData(6f, 1f, 0f), InlineData(20f, 0f, 1f)]
        public void AMissGivesNoPumpNorBarrier(float z, float aimX, float aimZ)
        {
            // In the first case the enemy is 6 ahead while the aim points along x, away from it.
            // In the second the enemy is 20 straight ahead. Neither case may deal damage or add
            // pump or barrier.
            CharacterBody enemy = Enemy(0f, z, 1000f, settle: 2);
            Game.Do($"aim:{aimX},0,{aimZ}");
            Punch();
            Assert.Equal((0f, 0, 0f), (Lost(enemy), Pump, Barrier));
        }

        [Fact]
        public void PunchesPassThroughAllies()
        {
            CharacterBody ally = Game.SpawnPlayer("Xiaohei", new Vector3(0f, 0f, 3f));
            Game.Step(2);
            Game.Do("as:1");
            Punch();
            // The ally stands 3 ahead, yet it must take no damage and the punch must add no pump.
            Assert.Equal((0f, 0), (Lost(ally), Pump));
        }

        [Fact]
        public void SlamBlastsAroundTheBody()
        {
            CharacterBody near = Enemy(0f, 5f, 1000f, settle: 2), far = Enemy(0f, 7.5f, 1000f, settle: 2);
            Game.Do("press:secondary");
            Game.Step(5);
            // The slam hits the enemy at 5 for 72, but its radius stops short of the one at 7.5.
            Assert.Equal((72f, 0f), (Lost(near), Lost(far)));
        }

        [Theory]
        [InlineData(5, 0f, 5, false), InlineData(6, 132f, 0, true)]
        public void SlamIsHeavyOnlyWithFullPumpAndSpendsIt(int pump, float farLoss, int pumpAfter, bool guard)
        {
            CharacterBody far = Enemy(0f, 7.5f, 1000f, settle: 2);
            me.SetBuffCount(Buff("CuiPump"), pump);
            Game.Do("press:secondary");
            Game.Step(5);
            // With 5 pump the slam misses the enemy at 7.5 and the pump is kept. With 6 pump it
            // reaches that enemy for 132, spends the pump down to 0 and grants CuiRetainedGuard.
            Assert.Equal((farLoss, pumpAfter, guard), (Lost(far), Pump, me.HasBuff(Buff("CuiRetainedGuard"))));
        }

        [Fact]
        public void ChargeTravelsToTheTargetGuardedAndHitsByHoldTime()
        {
            CharacterBody enemy = Enemy(0f, 12f, 1000f, settle: 2);
            Game.Do("press:utility:50");
            Game.Step(2);
            // Utility is held for 50 steps, 1 s. Two steps later the charge is under way, and a
            // 100 hit costs only 40.
            Game.Hurt(me, 100f);
            Assert.Equal(40f, Lost(me), 3);
            Game.Step(30);
            // The 1 s hold hits for 105. The body must stop between 10 and 13, next to the enemy
            // at 12.
            Assert.Equal(105f, Lost(enemy), 3);
            Assert.InRange(me.transform.position.z, 10f, 13f);
        }

        [Theory]
        [InlineData(4f, 11f, 105f), InlineData(6.9f, 12f, 0f)]
        public void ChargeLocksOnATargetWithinTwentyFiveDegrees(float x, float z, float damage)
        {
            // At (4, 11) the enemy is about 20 degrees off the aim, inside the 25 degree cone, so
            // it takes the 105. At (6.9, 12) it is about 30 degrees off, so nothing locks on.
            CharacterBody enemy = Enemy(x, z, 1000f, settle: 2);
            Game.Do("press:utility:50");
            Game.Step(30);
            Assert.Equal(damage, Lost(enemy), 3);
        }

        [Theory]
        [InlineData(25, 73.5f), InlineData(150, 168f)]
        public void ChargeDamageScalesWithHoldTimeUpToTwoSeconds(int held, float damage)
        {
            CharacterBody enemy = Enemy(0f, 12f, 1000f, settle: 2);
            // The results fit 42 + 63 per second held, capped at 2 s. A 25-step hold (0.5 s) gives
            // 73.5, 50 steps gives 105, and a 150-step hold still gives the 2 s value of 168.
            Game.Do($"press:utility:{held}");
            Game.Step(30);
            Assert.Equal(damage, Lost(enemy), 1);
        }

        [Fact]
        public void ChargeReleasesAtTwoSecondsWhileTheKeyIsHeld()
        {
            Enemy(0f, 12f, 1000f, settle: 2);
            // Setting held to 300 keeps utility down. The windup must still run after 98 steps and
            // become ShoulderCharge by 102, just past 2 s.
            Game.ControlsOf(Game.Player).held["utility"] = 300;
            Game.Step(98);
            Assert.IsType<CuiChargeWindup>(State(me, "Body"));
            Game.Step(4);
            Assert.IsType<ShoulderCharge>(State(me, "Body"));
        }

        [Fact]
        public void ShakerHealsEveryTeamMemberButNotEnemies()
        {
            CharacterBody ally = Game.SpawnPlayer("Xiaohei", new Vector3(3f, 0f, 0f)), enemy = Enemy(0f, 20f, 1000f, settle: 2);
            ally.baseRegen = 0f;
            Game.Step(2);
            Game.Hurt(me, 100f);
            Game.Hurt(ally, 100f);
            Game.Hurt(enemy, 100f);
            Game.Do("as:1");
            Game.Do("press:special");
            // Both players are hurt, then the shaker is used. Me goes from 40 to 82, a gain of 42
            // (30% of 140), and the ally reaches 43. The enemy must stay at 900.
            Assert.Equal((82f, 43f, 900f), (me.healthComponent.health, ally.healthComponent.health, enemy.healthComponent.health));
        }

        [Theory]
        [InlineData(5, 82f, 5), InlineData(6, 110f, 0)]
        public void ShakerHealsHalfAndSpendsAFullPump(int pump, float health, int pumpAfter)
        {
            Game.Hurt(me, 100f);
            me.SetBuffCount(Buff("CuiPump"), pump);
            Game.Do("press:special");
            // The hit leaves 40. With 5 pump the shaker heals 30% to 82 and keeps the pump. With 6
            // pump it heals half of 140 to 110 and spends all pump.
            Assert.Equal((health, pumpAfter), (me.healthComponent.health, Pump));
        }

        [Theory]
        [InlineData(5.5f, false, 72f), InlineData(5.5f, true, 0f), InlineData(3f, true, 19.2f)]
        public void AIPunchesWithinFourAndSlamsWithinSeven(float distance, bool slamSpent, float taken)
        {
            CharacterBody ai = Game.SpawnAI("RiftRunner", new Vector3(0f, 0f, distance));
            // With the AI's charge emptied it can only punch or slam. At 5.5 it slams for 72
            // unless the slam is spent, and then it deals nothing. At 3 it punches with a 19.2
            // jab.
            ai.skillLocator.utility.stock = 0;
            if (slamSpent) ai.skillLocator.secondary.stock = 0;
            Game.Step(2);
            Assert.Equal(taken, Lost(me), 3);
        }

        [Theory]
        [InlineData(40f, 0), InlineData(30f, 1)]
        public void AIDrinksTheShakerOnlyAtOrBelowThreeQuartersHealth(float damage, int stock)
        {
            Game.Player.DestroyBody();
            Game.Step();
            CharacterBody ai = Game.SpawnAI("RiftRunner", new Vector3(0f, 0f, 20f));
            Game.Step(2);
            // 40 damage leaves 100 of 140, about 71%, so the AI drinks and its special stock falls
            // to 0. 30 damage leaves about 79%, so the stock stays at 1.
            Game.Hurt(ai, damage);
            Game.Player.SpawnBody(Vector3.zero, Quaternion.identity);
            Game.Step(2);
            Assert.Equal(stock, ai.skillLocator.special.stock);
        }

        [Fact]
        public void AIDrinksTheShakerItChoseDuringItsCharge()
        {
            CharacterBody ai = Game.SpawnAI("RiftRunner", new Vector3(0f, 0f, 25f));
            Game.Step(2);
            Game.Do("press:utility:100");
            Game.Step(100);
            // By the end of the 100-step charge, the AI must have spent its special stock.
            Assert.Equal(0, ai.skillLocator.special.stock);
        }

        [Fact]
        public void ModelIsBuiltFromModelJsonAndItsClipFollowsMovementAndCues()
        {
            var lines = new List<string>();
            Engine.Logged += lines.Add;
            // Reads CuiMotion's private field shown, and the name field of the clip it holds, by
            // reflection. Renaming either field breaks this test. Clip returns null when nothing
            // is shown.
            var shown = typeof(CuiMotion).GetField("shown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            string Clip()
            {
                object clip = shown.GetValue(me.modelLocator.modelTransform.GetComponentInChildren<CuiMotion>(true));
                return (string)clip?.GetType().GetField("name").GetValue(clip);
            }
            try
            {
                Assert.Contains(me.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true),
                    r => r.sharedMesh && r.sharedMesh.name == "CuiGeSkin" && r.sharedMesh.vertexCount > 0);
                Game.Step(60);
                // After 60 still steps the clip is idle. Moving for 30 steps gives run, the shaker
                // gives drink, and a jump 40 steps later gives air.
                Assert.Equal("idle", Clip());
                Game.Do("move:0,1:30");
                Assert.Equal("run", Clip());
                Game.Do("press:special");
                Assert.Equal("drink", Clip());
                Game.Step(40);
                Game.Do("press:jump");
                Game.Step(5);
                Assert.Equal("air", Clip());
            }
            finally { Engine.Logged -= lines.Add; }
            // This runs after finally has removed the handler. Any logged exception, or any line
            // starting with Error, fails the test.
            Assert.DoesNotContain(lines, l => l.Contains("Exception") || l.StartsWith("Error"));
        }
    }
}
