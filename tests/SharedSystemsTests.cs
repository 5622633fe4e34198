/*
 * Scripted multiplayer runs check the shared systems: downing and rescue, skill resets on kills,
 * the hidden flight toggle, HUD badges, spectacle effects and the combo bonds between survivors.
 * Each test spawns players and enemies, then feeds space-separated step strings to Game.Do through
 * Run. It asserts on buffs, health, HUD text, chat lines and recorded damage. The constructor
 * subscribes two lists to the engine log and to server damage reports, and Dispose unsubscribes
 * them, so each test only sees its own events. The timing checks treat 50 steps as one second: the
 * 30-second bleed-out falls between 1496 and 1506 steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RiftSurvivor.Tests
{
    /// Shared systems and the bonds between survivors, run with several players as the example does.
    public sealed class SharedSystemsTests : RunTest, IDisposable
    {
        /// <summary>
        /// Every logged engine line. Chat messages appear here with a "chat: " prefix, which Said
        /// relies on.
        /// </summary>
        readonly List<string> log = new();
        /// <summary>
        /// Every server damage report, in order, including crits and damage over time. Is and Hit
        /// scan it.
        /// </summary>
        readonly List<DamageReport> hits = new();

        /// <summary>
        /// The subscriptions happen before the test body runs, so events raised while players spawn
        /// are recorded too.
        /// </summary>
        public SharedSystemsTests()
        {
            // The handlers are method groups on the same list instance. The delegates built in
            // Dispose compare equal to these, so -= really removes them.
            Engine.Logged += log.Add;
            GlobalEventManager.onServerDamageDealt += hits.Add;
        }

        /// <summary>
        /// Both events are static. Without unsubscribing, later tests would keep appending to this
        /// instance's lists.
        /// </summary>
        public void Dispose()
        {
            Engine.Logged -= log.Add;
            GlobalEventManager.onServerDamageDealt -= hits.Add;
        }

        /// <summary>
        /// One-based: P(1) is the first player spawned, whether through Game.SpawnPlayer or an
        /// "ally:" step, and it returns that player's current body.
        /// </summary>
        static CharacterBody P(int n) => Game.Players[n - 1].GetBody();
        /// <summary>
        /// Splits on single spaces only. A doubled space would pass an empty step string to
        /// Game.Do.
        /// </summary>
        static void Run(string steps) { foreach (string step in steps.Split(' ')) Game.Do(step); }
        /// <summary>
        /// Formats the localized token with the name as {0}. A null name is formatted as empty. The
        /// result must match a whole log line exactly.
        /// </summary>
        bool Said(string token, string name = null) => log.Contains("chat: " + string.Format(Language.GetString(token), name));
        /// <summary>
        /// The expected amount is scaled by the attacker's crit multiplier when the report was a
        /// crit. For example, amount 10 with a multiplier of 2 matches damageDealt 20, within 0.01.
        /// </summary>
        static bool Is(DamageReport h, CharacterBody attacker, CharacterBody victim, float amount) => h.attackerBody == attacker &&
            h.victimBody == victim && Math.Abs(h.damageDealt - amount * (h.damageInfo.crit ? attacker.critMultiplier : 1f)) < 0.01f;
        bool Hit(CharacterBody attacker, CharacterBody victim, float amount) => hits.Any(h => Is(h, attacker, victim, amount));
        /// <summary>
        /// Gives the enemy a base max health of 2000 so it can take several combo hits, each
        /// checked by its exact amount.
        /// </summary>
        static CharacterBody Sturdy(Vector3 at)
        {
            CharacterBody enemy = Game.SpawnEnemy(at);
            enemy.baseMaxHealth = 2000f;
            return enemy;
        }

        // 1. Downed and rescue
        [Theory]
        [InlineData(1, 140, 160), InlineData(2, 95, 105)]
        public void LethalHitDownsThePlayerAndAlliesInRangeRaiseThemToFortyPercent(int rescuers, int before, int after)
        {
            // The rescuers are spawned 2 m, then 3 m along x. With one rescuer the player is still
            // down after 140 steps and up by 160. With two, the switch happens between 95 and 105
            // steps.
            Game.SpawnPlayer("RiftRunner", Vector3.zero);
            Run("wait:1");
            for (int i = 0; i < rescuers; i++) Run($"ally:Xiaohei:{2 + i},0,0");
            // The hit is far above full health, so without allies nearby it would kill.
            Run("hurt:5000");
            CharacterBody cui = P(1);
            Assert.True(DownedRescue.IsDowned(cui) && cui.healthComponent.alive && Said("RIFT_DOWNED", cui.GetUserName()));
            Game.Step(before);
            Assert.True(DownedRescue.IsDowned(cui));
            // Steps only the difference, so the total time since the hit equals the after value.
            Game.Step(after - before);
            Assert.False(DownedRescue.IsDowned(cui));
            Assert.True(cui.healthComponent.health >= 0.4f * cui.healthComponent.fullHealth && Said("RIFT_REVIVED", cui.GetUserName()));
            // A second lethal hit straight after the revival neither downs the player nor drops
            // health under 40%.
            Run("hurt:5000");
            Assert.False(DownedRescue.IsDowned(cui));
            Assert.True(cui.healthComponent.health >= 0.4f * cui.healthComponent.fullHealth);
        }

        [Fact]
        public void DownedPlayerCrawlsWithoutSkills()
        {
            Game.SpawnPlayer("RiftRunner", Vector3.zero);
            Game.SpawnPlayer("Xiaohei", new Vector3(30f, 0f, 0f));
            Run("wait:1");
            CharacterBody cui = P(1);
            float speed = cui.moveSpeed;
            // Primary, utility and jump are all pressed while downed. Each must be ignored.
            Run("hurt:5000 wait:1 press:primary:5 press:utility:5 press:jump:3");
            Assert.Equal(speed * DownedRescue.CrawlSpeed, cui.moveSpeed, 3);
            Assert.True(cui.characterMotor.isGrounded);
            // Utility stock still at 1 shows the skill was never cast. Staying grounded shows the
            // jump was refused.
            Assert.Equal(1, cui.skillLocator.utility.stock);
            Assert.True(EntityStateMachine.FindByCustomName(cui.gameObject, "Body").IsInMainState());
        }

        [Fact]
        public void TheRescuersHudTellsHowFarTheDownedPlayerIs()
        {
            Game.SpawnPlayer("RiftRunner", Vector3.zero);
            Game.SpawnPlayer("JieGe", new Vector3(20f, 0f, 0f));
            // The hurt amount is larger than in the other tests. After 10 steps the second
            // player's HUD must name the downed player.
            Run("wait:1 hurt:100000 wait:10");
            HUD hud = HUD.instancesList.Single(h => h.targetBodyObject == P(2).gameObject);
            // The distance printed is 20, the x offset between the two spawns.
            Assert.Contains(hud.GetComponentsInChildren<Text>(), t => t.text.EndsWith("Cui Ge · 20 米"));
        }

        [Fact]
        public void SoloPlayerDiesOnALethalHit()
        {
            // No other player exists, so there is nobody to rescue and the lethal hit kills
            // outright.
            Game.SpawnPlayer("RiftRunner", Vector3.zero);
            Run("wait:1 hurt:5000");
            Assert.False(P(1).healthComponent.alive);
            Assert.False(DownedRescue.IsDowned(P(1)));
        }

        [Fact]
        public void UnattendedPlayerBleedsOutAfterThirtySeconds()
        {
            Game.SpawnPlayer("Xiaohei", Vector3.zero);
            Game.SpawnPlayer("RiftRunner", new Vector3(20f, 0f, 0f));
            // Hurt at step 1, the player must still be alive 1495 steps later and dead 10 steps
            // after that. That brackets a 30-second bleed-out.
            Run("wait:1 hurt:5000 wait:1495");
            Assert.True(P(1).healthComponent.alive);
            Run("wait:10");
            Assert.False(P(1).healthComponent.alive);
        }

        [Fact]
        public void DownedPlayerBleedsOutAtOnceWhenNoOneElseIsUp()
        {
            Game.SpawnPlayer("Xiaohei", Vector3.zero);
            Game.SpawnPlayer("RiftRunner", new Vector3(20f, 0f, 0f));
            Run("wait:1 hurt:5000 wait:5");
            // Killing the only other player leaves nobody standing, and the downed player must die
            // within 2 steps.
            P(2).healthComponent.Suicide();
            Run("wait:2");
            Assert.False(P(1).healthComponent.alive);
        }

        [Fact]
        public void EachDownShortensTheBleedOutAndTheFourthLethalHitKills()
        {
            Game.SpawnPlayer("RiftRunner", Vector3.zero);
            Game.SpawnPlayer("Xiaohei", new Vector3(2f, 0f, 0f));
            Run("wait:1");
            // The stack count of this buff reads as the remaining bleed-out seconds.
            BuffDef seconds = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("DownedRescueSeconds"));
            // Each pass downs the player, reads the buff one step later, then waits 300 steps
            // while the ally 2 m away raises them. The counts fall 30, 20, 10, and the fourth
            // lethal hit kills.
            foreach (int expected in new[] { 30, 20, 10 })
            {
                Run("hurt:5000 wait:1");
                Assert.Equal(expected, P(1).GetBuffCount(seconds));
                Run("wait:300");
            }
            Run("hurt:5000");
            Assert.False(P(1).healthComponent.alive);
        }

        [Fact]
        public void ShakerSupplyAddsRescueProgressThatDecaysWhileUnattended()
        {
            Game.SpawnPlayer("Xiaohei", Vector3.zero);
            Game.SpawnPlayer("RiftRunner", new Vector3(30f, 0f, 0f));
            BuffDef progress = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("DownedRescueProgress"));
            // Player 2, 30 m away, uses its special on the downed player. No rescuer is in range,
            // so only this supply adds progress.
            Run("wait:1 hurt:5000 wait:5 as:2 press:special wait:5");
            int supplied = P(1).GetBuffCount(progress);
            Assert.InRange(supplied, 28, 30);
            Run("wait:50");
            // 50 steps (one second) unattended must remove about 10 progress stacks. For example,
            // 30 supplied leaves 19 to 21.
            Assert.InRange(supplied - P(1).GetBuffCount(progress), 9, 11);
        }

        // 2. Kill reset
        [Theory]
        [InlineData(true, 1), InlineData(false, 0)]
        public void KillByTheTrackedSeekerRefillsItButAPistolKillDoesNot(bool seekerKills, int stock)
        {
            Game.SpawnPlayer("Xiaohei", Vector3.zero);
            CharacterBody enemy = Game.SpawnEnemy(new Vector3(0f, 0f, 10f));
            // Zero crit keeps each hit's damage fixed, so the same press order always lands the
            // kill with the same skill.
            P(1).baseCrit = 0f;
            // The press order picks the killer: two primaries then the secondary lets the seeker
            // finish, while the reverse order lets the second pistol shot finish.
            Run(seekerKills ? "wait:1 press:primary wait:20 press:primary wait:20 press:secondary wait:20"
                            : "wait:1 press:secondary wait:20 press:primary wait:20 press:primary wait:20");
            Assert.False(enemy.healthComponent.alive);
            // The secondary is refilled to 1 only when it made the kill, and stays spent
            // otherwise.
            Assert.Equal(stock, P(1).skillLocator.secondary.stock);
        }

        [Fact]
        public void KillByCuisChargeRefillsTheUtility()
        {
            Game.SpawnPlayer("RiftRunner", Vector3.zero);
            CharacterBody enemy = Game.SpawnEnemy(new Vector3(0f, 0f, 8f));
            P(1).baseCrit = 0f;
            // Five primaries wear the enemy down, then the utility charge lands the kill and gets
            // its stock back.
            Run("wait:1 press:primary:5 wait:40 press:utility wait:20");
            Assert.False(enemy.healthComponent.alive);
            Assert.Equal(1, P(1).skillLocator.utility.stock);
        }

        // 3. Hidden flight
        [Fact]
        public void KeyXTogglesFlightAlongTheAimWithoutGravity()
        {
            Game.SpawnPlayer("WeiGe", Vector3.zero);
            CharacterBody wei = P(1);
            // X toggles flight. The aim is up and forward at 45 degrees, and forward movement is
            // held for 10 steps.
            Run("wait:1 key:X aim:0,1,1 move:0,1:10");
            Assert.True(HiddenFlight.IsEnabled(wei) && Said("WEIGE_FLIGHT_ON"));
            Vector3 velocity = wei.characterMotor.velocity;
            // The velocity must point along the aim within 0.1 degrees, including its upward part.
            Assert.True(Vector3.Angle(velocity, new Vector3(0f, 1f, 1f)) < 0.1f);
            Assert.InRange(velocity.magnitude, 2f * wei.moveSpeed, HiddenFlight.SpeedMultiplier * wei.moveSpeed);
            float height = wei.transform.position.y;
            Run("wait:20");
            // Height unchanged over 20 steps shows gravity is off while flying.
            Assert.Equal(height, wei.transform.position.y, 2);
            // Toggling off brings gravity back, so 20 steps later the body is lower.
            Run("key:X wait:20");
            Assert.True(!HiddenFlight.IsEnabled(wei) && Said("WEIGE_FLIGHT_OFF"));
            Assert.True(wei.transform.position.y < height);
        }

        [Fact]
        public void FlightStopsAndIsRefusedWhileDowned()
        {
            Game.SpawnPlayer("WeiGe", Vector3.zero);
            Game.SpawnPlayer("Xiaohei", new Vector3(20f, 0f, 0f));
            // Flight is switched on and the player is downed by the same step string. The down
            // must switch flight off.
            Run("wait:1 key:X hurt:5000 wait:1");
            Assert.False(HiddenFlight.IsEnabled(P(1)));
            Run("key:X wait:1");
            Assert.False(HiddenFlight.IsEnabled(P(1)));
            // Only the first toggle posted its message. The refused toggle while downed posts
            // nothing.
            Assert.Single(log, "chat: " + Language.GetString("WEIGE_FLIGHT_ON"));
        }

        // 4. Skill HUD
        [Theory]
        [InlineData("JieGe", "enemy:0,0,8 wait:1 press:primary:8 wait:20", @"插剑 4/9")]
        [InlineData("JieGe", "enemy:0,0,10 wait:1 press:special wait:50", @"插剑 0/9 \| 施放 5\.\ds")]
        [InlineData("Xiaohei", "enemy:0,0,10 wait:1 press:primary wait:10 press:utility wait:10 press:special wait:10",
            @"连中 1/3 \| 回位 2\.\ds \| 高光 0/3\n分身 [34]\.\ds")]
        [InlineData("Xiaohei", "ally:RiftRunner:2,0,0 wait:1 as:2 press:special wait:5", @"连中 0/3 \| 高光 1/3")]
        [InlineData("RiftRunner", "enemy:0,0,3 wait:1 press:primary:5 wait:10 press:utility:30",
            @"护盾 39/280 \| 泵感 3/6 \| 蓄力 0\.[4-7]/2s \| 泵感 3/6")]
        [InlineData("WeiGe", "move:0,1:100", @"燃脂 1/3")]
        public void HudShowsEachSurvivorsBadgesWithCurrentValues(string survivor, string steps, string badges)
        {
            // Each case spawns one survivor, runs its steps, then reads that player's HUD.
            Game.SpawnPlayer(survivor, Vector3.zero);
            Run(steps);
            HUD hud = HUD.instancesList.Single(h => h.targetBodyObject == P(1).gameObject);
            // Non-empty Text elements are joined with " | " and the pattern is anchored at both
            // ends, so any extra or missing badge fails. That is why the data escapes | as \|,
            // because a bare | is regex alternation.
            Assert.Matches("^" + badges + "$", string.Join(" | ", hud.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => t != "")));
        }

        // 5. Effects
        [Fact]
        public void PunchSpectacleBuildsStrokesAndTheRelayOnlyShakes()
        {
            Game.SpawnPlayer("RiftRunner", Vector3.zero);
            Game.SpawnEnemy(new Vector3(0f, 0f, 3f));
            Run("wait:1 press:primary wait:2");
            // Exactly one SkillBurst may be live after a single punch.
            SkillBurst burst = Engine.LiveComponents().OfType<SkillBurst>().Single();
            Assert.Equal(SpectacleKind.Slam, burst.kind);
            Assert.NotEmpty(burst.GetComponentsInChildren<LineRenderer>());
            // The relay part is checked only through a camera shake of amplitude 0.35.
            Assert.Contains(Engine.LiveComponents().OfType<ShakeEmitter>(), s => s.wave.amplitude == 0.35f);
            Assert.Null(NarutoFx.Resolve(NarutoEffect.Impact));
            // Any logged line containing "Exception" fails the test, even if the run went on.
            Assert.DoesNotContain(log, l => l.Contains("Exception"));
        }

        [Theory]
        [InlineData((int)SpectacleKind.Fist), InlineData((int)SpectacleKind.Supply), InlineData((int)SpectacleKind.Replay),
         InlineData((int)SpectacleKind.Seeker), InlineData((int)SpectacleKind.Slam), InlineData((int)SpectacleKind.SelectionLink),
         InlineData((int)SpectacleKind.SelectAll), InlineData((int)SpectacleKind.Lightning)]
        public void EverySpectacleShapeDrawsItsStrokes(int kind)
        {
            // A burst is emitted directly for the given shape, without any survivor.
            SkillSpectacle.Emit((SpectacleKind)kind, Vector3.up, Vector3.forward, 2f);
            Game.Step(1);
            SkillBurst burst = Engine.LiveComponents().OfType<SkillBurst>().Single();
            // Assert.All passes on an empty set, so the following NotEmpty check is needed to
            // prove strokes exist.
            Assert.All(burst.GetComponentsInChildren<LineRenderer>(), line => Assert.True(line.positionCount >= 2));
            Assert.NotEmpty(burst.GetComponentsInChildren<LineRenderer>());
        }

        // 6. Dinner for Four
        [Fact]
        public void MarkedEnemyHitBySwordFistAndThrowBringsTheTableDown()
        {
            Game.SpawnPlayer("Xiaohei", Vector3.zero);
            // Player 1 marks the enemy with its secondary. Player 2 is aimed slightly left, toward
            // the enemy 15 m ahead, to throw its sword. Player 3, 12 m ahead, punches it.
            Run("ally:JieGe:2,0,0 ally:RiftRunner:0,0,12 enemy:0,0,15 wait:1 press:secondary wait:15 as:2 aim:-0.13,0,1 " +
                "press:primary wait:40 as:3 press:primary wait:20");
            // The bystander is spawned 4 m aside after the three strikes. The 10x hit must reach
            // it, not only the marked enemy.
            CharacterBody bystander = Sturdy(new Vector3(4f, 0f, 18f));
            Run("ally:WeiGe:-2,0,0 wait:40");
            CharacterBody wei = P(4);
            // Player 4 deals the drop even though it joins after the strikes.
            Assert.True(Hit(wei, bystander, wei.damage * 10f));
        }

        [Theory]
        [InlineData((int)(DinnerStrike.Sword | DinnerStrike.Cui), false), InlineData((int)DinnerStrike.All, true)]
        public void TheTableNeedsAllThreeStrikesAndFallsOncePerTeamIn20Seconds(int strikes, bool drops)
        {
            Game.SpawnPlayer("Xiaohei", Vector3.zero);
            Game.SpawnPlayer("WeiGe", new Vector3(-30f, 0f, 0f));
            CharacterBody enemy = Sturdy(new Vector3(0f, 0f, 10f)), wei = P(2);
            var all = new[] { DinnerStrike.Sword, DinnerStrike.Cui, DinnerStrike.Throw };
            Run("wait:1 press:secondary wait:15");
            // Each chosen strike is sent twice. Duplicates must still give at most one drop, so
            // the count is exactly 0 or 1.
            foreach (DinnerStrike strike in all.Concat(all))
                if ((strikes & (int)strike) != 0) WeiBonds.DirectHit(wei, enemy.healthComponent, enemy.corePosition, strike);
            Run("wait:20");
            Assert.Equal(drops ? 1 : 0, hits.Count(h => Is(h, wei, enemy, wei.damage * 10f)));
            // The second full set lands about 235 steps (under 5 s) after the first. If the first
            // set dropped the table, the 20-second team limit blocks this one. If it did not, this
            // set drops it. Either way the total is 1.
            Run("wait:200 press:secondary wait:15");
            foreach (DinnerStrike strike in all) WeiBonds.DirectHit(wei, enemy.healthComponent, enemy.corePosition, strike);
            Run("wait:20");
            Assert.Equal(1, hits.Count(h => Is(h, wei, enemy, wei.damage * 10f)));
        }

        // 7. Cup and cover
        [Fact]
        public void CuisShakerOnXiaoheiGivesAHighlightAndABlink()
        {
            Game.SpawnPlayer("RiftRunner", Vector3.zero);
            // Player 2 casts its blink first, so the stock read next is below its maximum and can
            // rise.
            Run("ally:Xiaohei:3,0,0 wait:1 as:2 press:utility wait:5");
            GenericSkill blink = P(2).skillLocator.utility;
            int stock = blink.stock;
            Run("as:1 press:special wait:2");
            // Player 1's special on the ally must add exactly one blink charge.
            Assert.Equal(stock + 1, blink.stock);
            Assert.Equal(1, XiaoheiCombat.Highlights(P(2)));
            Assert.True(Said("XIAOHEI_BOND_CUP"));
        }

        [Fact]
        public void CuisSlamOrChargeOnAMarkedEnemyMakesTheMarkerFireOnceAndShieldsCui()
        {
            Game.SpawnPlayer("Xiaohei", Vector3.zero);
            Run("ally:RiftRunner:2,0,10");
            CharacterBody enemy = Sturdy(new Vector3(2f, 0f, 15f));
            // Player 1 marks the enemy, then player 2 uses both its secondary and its utility on
            // it.
            Run("wait:1 aim:0.13,0,1 press:secondary wait:15 as:2 press:secondary wait:30 press:utility wait:30");
            CharacterBody xiaohei = P(1), cui = P(2);
            // Single, not Any: both triggers together must make the marker fire only once, for
            // 6.5x its damage.
            Assert.Single(hits, h => Is(h, xiaohei, enemy, xiaohei.damage * 6.5f));
            // The barrier must be 10 to 12% of player 2's full health.
            Assert.InRange(cui.healthComponent.barrier, 0.1f * cui.healthComponent.fullHealth, 0.12f * cui.healthComponent.fullHealth);
            Assert.True(Said("XIAOHEI_BOND_COVER"));
        }

        // 8. Sword bonds
        [Fact]
        public void JiesRecallThroughAMarkedEnemyGivesTheMarkerAHighlightAndAPiercingShot()
        {
            Game.SpawnPlayer("Xiaohei", Vector3.zero);
            Run("ally:JieGe:2,0,0");
            CharacterBody enemy = Sturdy(new Vector3(2f, 0f, 15f));
            // Player 2 throws its blade, player 1 marks the enemy, then player 2's secondary
            // recalls the blade through it.
            Run("wait:1 as:2 press:primary wait:30 as:1 aim:0.13,0,1 press:secondary wait:15 as:2 press:secondary wait:30");
            Assert.Equal(1, XiaoheiCombat.Highlights(P(1)));
            // The piercing shot is player 1's, at 4.5x its damage.
            Assert.True(Hit(P(1), enemy, P(1).damage * 4.5f));
        }

        [Theory]
        [InlineData(false), InlineData(true)]
        public void HeavySlamOnJiesBladesBlastsForJieAndWithARecallOnTheMarkDropsTheHeavenSword(bool recalled)
        {
            Game.SpawnPlayer("RiftRunner", Vector3.zero);
            Run("ally:JieGe:3,0,0 ally:Xiaohei:-3,0,0");
            CharacterBody enemy = Sturdy(new Vector3(0f, 0f, 3f));
            // Thirty primaries fill player 1's vitals. Player 3 marks the enemy, aimed right, and
            // player 2 throws, aimed left. When recalled is true, player 2 also recalls its blade
            // and throws again.
            Run("wait:1 press:primary:30 wait:20 as:3 aim:1,0,1 press:secondary wait:15 as:2 aim:-1,0,1 press:primary wait:20" +
                (recalled ? " press:secondary wait:20 press:primary wait:20" : ""));
            CharacterBody cui = P(1), jie = P(2);
            Assert.True(CuiVitals.IsFull(cui));
            Run("as:1 press:secondary wait:30");
            // The blast from player 1's secondary is credited to player 2, at 3.6x player 2's
            // damage.
            Assert.True(Hit(jie, enemy, jie.damage * 3.6f));
            Assert.Equal(1, CuiVitals.PumpCount(cui));
            // The 9x hit appears exactly when the recall pass ran.
            Assert.Equal(recalled, Hit(jie, enemy, jie.damage * 9f));
        }

        // 9. Wei's bonds
        [Fact]
        public void FurnitureOnAnEnemyHoldingJiesBladeMakesJieStrikeAndPierce()
        {
            Game.SpawnPlayer("JieGe", Vector3.zero);
            CharacterBody enemy = Sturdy(new Vector3(0f, 0f, 15f)), behind = Sturdy(new Vector3(1f, 0f, 20f));
            // WeiGe joins after the blade is stuck in the front enemy and throws without any
            // press. 25 steps later player 1's strike must reach both enemies.
            Run("wait:1 press:primary wait:30 ally:WeiGe:-3,0,0 wait:25");
            CharacterBody jie = P(1);
            Assert.True(Hit(jie, enemy, jie.damage * 3.2f));
            // The second enemy, 5 m behind, is hit only if the strike pierces.
            Assert.True(Hit(jie, behind, jie.damage * 3.2f));
        }

        [Fact]
        public void XiaoheiShootingAMobWeiIsThrowingCatchesIt()
        {
            Game.SpawnPlayer("WeiGe", Vector3.zero);
            CharacterBody near = Sturdy(new Vector3(-3f, 0f, 5.5f));
            // WeiGe grabs the nearest mob with its secondary, then player 2 shoots it in
            // mid-throw.
            Run("ally:Xiaohei:0,0,-3 enemy:5,0,3 wait:1 press:secondary wait:2 as:2 press:primary wait:2");
            Assert.Equal(1, XiaoheiCombat.Highlights(P(2)));
            // The near bystander takes 6x WeiGe's damage from the caught throw.
            Assert.True(Hit(P(1), near, P(1).damage * 6f));
            Assert.True(Said("WEIGE_PASS") && Said("WEIGE_CATCH"));
        }

        [Fact]
        public void CuiThroughWeisDoorGetsBarrierAndWeiAFatBurnStack()
        {
            Game.SpawnPlayer("WeiGe", Vector3.zero);
            // Player 2 starts 4 m behind WeiGe, which opens its portal. Player 2 then walks
            // forward for 20 steps through the doors.
            Run("ally:RiftRunner:0,0,-4 wait:1 press:utility wait:2 as:2 move:0,1:20");
            // Ending past z 20 shows player 2 was carried through to the far door, not just
            // walking.
            Assert.True(P(2).transform.position.z > 20f);
            Assert.InRange(P(2).healthComponent.barrier, 0.1f * P(2).healthComponent.fullHealth, 0.12f * P(2).healthComponent.fullHealth);
            Assert.Equal(1, WeiVitals.Stacks(P(1)));
            Assert.True(Said("WEIGE_COACH") && Said("WEIGE_SHARING"));
        }
    }
}
