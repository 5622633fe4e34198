/*
 * Tests for the Xiaohei survivor, run through the Game harness against a player spawned at the
 * origin. Each test places enemies by x and z offset, drives inputs with Game.Do, Hold or
 * Game.Step, and reads the results back through buff stack counts, skill stocks, the player's
 * position and Lost. The helpers at the top turn buff names into counts, check the mark, count
 * live replay sentries and build world-layer walls. The expected numbers follow from the skill
 * rules the tests assert: damage multiples of me.damage, 12 m blinks, two blink charges and six
 * extra replay shots per highlight.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace RiftSurvivor.Tests
{
    public sealed class XiaoheiTests : RunTest
    {
        readonly CharacterBody me;

        public XiaoheiTests()
        {
            me = Game.SpawnPlayer("Xiaohei", Vector3.zero);
            // Zero crit chance keeps every hit from crittering, so damage can be compared exactly
            // against multiples of me.damage.
            me.baseCrit = 0f;
            Game.Step(5);
        }

        int Count(string buff) => me.GetBuffCount(BuffCatalog.FindBuffIndex(buff));
        static bool Marked(CharacterBody body) => body.HasBuff(BuffCatalog.FindBuffIndex("XiaoheiMarked"));
        static int Sentries => Object.FindObjectsOfType<XiaoheiReplaySentry>().Length;
        GenericSkill Blink => me.skillLocator.utility;

        // Holds the buttons and the move input together for the given fixed steps.
        void Hold(Vector2 move, int steps, params string[] buttons)
        {
            Game.Controls input = Game.ControlsOf(Game.Player);
            input.move = move;
            input.moveSteps = steps;
            // Each button is held for the same number of steps as the move input, so both act on
            // the same fixed frames.
            foreach (string button in buttons) input.held[button] = steps;
            Game.Step(steps);
        }

        /// <summary>
        /// The wall spans 20 m across x and 10 m up, and is centred on z with the given depth. With
        /// the default depth of 1, its near face sits half a metre before z.
        /// </summary>
        static void Wall(float z, float depth = 1f)
        {
            // The world layer puts the box in the geometry that the blink's collision checks are
            // expected to stop at.
            var wall = new GameObject("Wall", typeof(BoxCollider)) { layer = LayerIndex.world.intVal };
            wall.transform.position = new Vector3(0f, 1f, z);
            wall.GetComponent<BoxCollider>().size = new Vector3(20f, 10f, depth);
        }

        [Fact]
        public void RegistersXiaoheiBodyMasterAndDisplayWithTheModel()
        {
            SurvivorDef def = SurvivorCatalog.FindSurvivorDef("Xiaohei");
            CharacterBody chart = def.bodyPrefab.GetComponent<CharacterBody>();
            Assert.Equal("XiaoheiBody", def.bodyPrefab.name);
            Assert.Equal(("XIAOHEI_NAME", "XIAOHEI_SUBTITLE"), (chart.baseNameToken, chart.subtitleNameToken));
            // Each NotEqual checks that a token resolves to text other than the token itself.
            Assert.NotEqual("XIAOHEI_NAME", Language.GetString(chart.baseNameToken));
            Assert.NotEqual("XIAOHEI_HIGHLIGHT_NAME", Language.GetString(chart.GetComponent<SkillLocator>().passiveSkill.skillNameToken));
            Assert.Equal((110f, 33f), (chart.baseMaxHealth, chart.levelMaxHealth));
            Assert.Equal("XiaoheiMonsterMaster", MasterCatalog.FindMasterForBody(def.bodyPrefab).name);
            Assert.Equal("XiaoheiDisplay", def.displayPrefab.name);
            Assert.NotNull(def.displayPrefab.GetComponentInChildren<XiaoheiModel>(true));
            me.level = 2f;
            me.RecalculateStats();
            // Level 2 adds one level of growth: 110 + 33 × (2 − 1) = 143.
            Assert.Equal(143f, me.healthComponent.fullHealth);
        }

        [Fact]
        public void ThreePistolHitsGiveAHighlightAndShortenTheBlinkRecharge()
        {
            CharacterBody enemy = Enemy(0f, 20f, 1000f, settle: 2);
            // The blink is spent first so that its recharge stopwatch is running and the refund
            // can be measured.
            Game.Do("press:utility");
            float stopwatch = Blink.rechargeStopwatch;
            Game.Do("press:primary:3");
            Assert.Equal((0, 2), (Count("XiaoheiHighlight"), Count("XiaoheiHitProgress")));
            Game.Do("press:primary:2");
            Assert.Equal((1, 0), (Count("XiaoheiHighlight"), Count("XiaoheiHitProgress")));
            // The expected value is the earlier stopwatch, plus the 1 s refund for the highlight,
            // plus 0.1 s the stopwatch is expected to run during the presses.
            Assert.Equal(stopwatch + 1f + 0.1f, Blink.rechargeStopwatch, 3);
        }

        [Fact]
        public void HighlightsCapAtThree()
        {
            Enemy(0f, 20f, 10000f, settle: 2);
            Game.Do("press:primary:30");
            Assert.Equal(3, Count("XiaoheiHighlight"));
        }

        [Fact]
        public void AMissResetsTheStreak()
        {
            Enemy(0f, 20f, 1000f, settle: 2);
            Game.Do("press:primary:3");
            // Aiming along +x points the shots away from the enemy straight ahead on +z, so these
            // shots miss.
            Game.Do("aim:1,0,0");
            Game.Do("press:primary:2");
            Assert.Equal(0, Count("XiaoheiHitProgress"));
            Game.Do("aim:0,0,1");
            Game.Do("press:primary:2");
            Assert.Equal((0, 1), (Count("XiaoheiHighlight"), Count("XiaoheiHitProgress")));
        }

        [Theory]
        [InlineData(0, 1), InlineData(80, 0)]
        public void ASeekerHitWithinOneAndAHalfSecondsRepairsAMiss(int wait, int highlights)
        {
            Enemy(0f, 20f, 1000f, settle: 2);
            Game.Do("press:primary:3");
            Game.Do("aim:1,0,0");
            Game.Do("press:primary:2");
            Game.Do("aim:0,0,1");
            Game.Step(wait);
            Game.Do("press:secondary:20");
            Assert.Equal(highlights, Count("XiaoheiHighlight"));
        }

        [Fact]
        public void PistolShootsAlongTheAimFor2Point2TimesDamage()
        {
            // The enemy at 10 m takes lethal damage first. The shot must then reach the enemy at
            // 20 m along the same line.
            Game.Hurt(Enemy(0f, 10f, settle: 2), 1e6f);
            CharacterBody enemy = Enemy(0f, 20f, settle: 2);
            Game.Do("press:primary");
            Assert.Equal(2.2f * me.damage, Lost(enemy), 3);
            Assert.Equal(1, Count("XiaoheiHitProgress"));
        }

        [Theory]
        [InlineData(8f, 20f), InlineData(0f, 305f)]
        public void APistolMissOffTheAimOrPastRangeHitsNothing(float x, float z)
        {
            CharacterBody enemy = Enemy(x, z, settle: 2);
            Game.Do("press:primary");
            Assert.Equal(0f, Lost(enemy));
            Assert.Equal(0, Count("XiaoheiHitProgress"));
        }

        [Fact]
        public void SeekerHomesOnTheEnemyMarksItAndSlidesAlongTheMove()
        {
            CharacterBody enemy = Enemy(0f, 20f, settle: 2);
            // The move is held for only one step with the secondary. The later x position of about
            // 6.2 therefore comes from the seeker's slide, not from walking.
            Hold(new Vector2(1f, 0f), 1, "secondary");
            // The seeker travels to its target, so no damage has landed on the step it is fired.
            Assert.Equal(0f, Lost(enemy));
            Game.Step(15);
            Assert.Equal(5.5f * me.damage, Lost(enemy), 3);
            Assert.True(Marked(enemy));
            Assert.InRange(me.transform.position.x, 5.9f, 6.5f);
            Assert.Equal(0, me.skillLocator.secondary.stock);
            // After 250 more steps the mark must have expired.
            Game.Step(250);
            Assert.False(Marked(enemy));
        }

        [Fact]
        public void SeekerPicksTheEnemyNearestTheCrosshairNotTheNearestEnemy()
        {
            // The near enemy is about 25.7 m away but 13.5° off the aim. The onAim enemy is about
            // 40 m away but only 1.4° off, so angle decides the lock, not distance.
            CharacterBody near = Enemy(6f, 25f, settle: 2), onAim = Enemy(-1f, 40f, settle: 2);
            Game.Do("press:secondary:30");
            Assert.Equal((0f, 5.5f * me.damage), (Lost(near), Lost(onAim)));
        }

        [Fact]
        public void WithNothingLockableTheSeekerFiresAHitscanShot()
        {
            CharacterBody hidden = Enemy(0f, 20f, settle: 2), wide = Enemy(10f, 20f, settle: 2);
            // Clearing isBullseye takes the hurt box out of lock-on targeting, leaving the seeker
            // nothing to home on.
            hidden.mainHurtBox.isBullseye = false;
            Game.Do("press:secondary");
            // The fallback shot travels along the aim line. It hits and marks the enemy straight
            // ahead, and misses the one 10 m to the side.
            Assert.Equal((5.5f * me.damage, 0f), (Lost(hidden), Lost(wide)));
            Assert.True(Marked(hidden));
        }

        [Theory]
        [InlineData(1f, 0f, 0f, 0f, 1f, 12f, 0f), InlineData(0f, 0f, 0f, 0f, -1f, 0f, -12f)]
        public void BlinkMovesTwelveMetresAlongTheMoveOrTheAim(float mx, float mz, float ax, float ay, float az, float x, float z)
        {
            Game.Do($"aim:{ax},{ay},{az}");
            Hold(new Vector2(mx, mz), 1, "utility");
            Game.Step();
            Assert.Equal((x, z), (me.transform.position.x, me.transform.position.z), new Near(0.1f));
            // Of the two charges, one is spent here, and 100 steps later it has recharged.
            Assert.Equal(1, Blink.stock);
            Game.Step(100);
            Assert.Equal(2, Blink.stock);
        }

        [Theory]
        [InlineData(6f, 5f, 1), InlineData(1f, 0f, 2)]
        public void AWallShortensTheBlinkAndOneTooCloseRefusesIt(float wall, float z, int stock)
        {
            Wall(wall);
            Game.Do("press:utility:2");
            Assert.Equal(z, me.transform.position.z, 1);
            Assert.Equal(stock, Blink.stock);
        }

        [Theory]
        [InlineData(10, 0f), InlineData(150, 36f)]
        public void HoldingTheBlinkRecallsToTheFirstOriginOnlyWhileItLives(int wait, float z)
        {
            for (int i = 0; i < 2; i++)
            {
                Game.Do("press:utility");
                Game.Step(2);
            }
            Assert.Equal(24f, me.transform.position.z, 1);
            Game.Step(wait);
            Game.Do("press:utility:15");
            Assert.Equal(z, me.transform.position.z, 1);
        }

        [Fact]
        public void ReplaySpendsTheHighlightsAndASentryFiresAtTheEnemyForFourSeconds()
        {
            CharacterBody enemy = Enemy(0f, 20f, 10000f, settle: 2);
            Game.Do("press:primary:5");
            float before = Lost(enemy);
            Game.Do("press:special");
            Game.Step(5);
            Assert.Equal((0, 1), (Count("XiaoheiHighlight"), Sentries));
            // The XiaoheiReplayRemaining stack counts down the sentry's remaining time and has
            // already begun to fall.
            Assert.InRange(Count("XiaoheiReplayRemaining"), 38, 40);
            Game.Step(195);
            Assert.Equal(0, Sentries);
            // The five presses earn one highlight, giving 18 + 6 × 1 = 24 shots of 2.5 × damage.
            Assert.Equal(24 * 2.5f * me.damage, Lost(enemy) - before, 2);
        }

        [Theory]
        [InlineData(0, 18), InlineData(3, 36)]
        public void ReplayShotCountGrowsWithHighlights(int highlights, int shots)
        {
            CharacterBody enemy = Enemy(0f, 20f, 10000f, settle: 2);
            for (int i = 0; i < highlights; i++) me.GetComponent<XiaoheiCombat>().AddHighlight();
            Game.Do("press:special");
            Game.Step(200);
            Assert.Equal(shots * 2.5f * me.damage, Lost(enemy), 2);
        }

        [Fact]
        public void ReplaySentrySkipsShotsWithNoEnemyInRange()
        {
            // At 65 m the enemy is outside the sentry's reach. The sentry stays alive but deals
            // nothing.
            CharacterBody far = Enemy(0f, 65f, settle: 2);
            Game.Do("press:special");
            Game.Step(100);
            Assert.Equal((1, 0f), (Sentries, Lost(far)));
        }

        [Fact]
        public void ReplaySentryEndsWhenTheOwnerIsDown()
        {
            // With a second player present, lethal damage to Xiaohei leaves it downed but still
            // alive, as the assertion below requires.
            Game.SpawnPlayer("RiftRunner", new Vector3(20f, 0f, 0f));
            CharacterBody enemy = Enemy(0f, 20f, 10000f, settle: 2);
            Game.Do("press:special");
            Game.Step(20);
            Game.Hurt(me, 1000f);
            Game.Step(2);
            Assert.True(DownedRescue.IsDowned(me) && me.healthComponent.alive);
            float lost = Lost(enemy);
            Game.Step(100);
            // Damage is frozen at the value recorded when the owner went down, and the sentry is
            // gone.
            Assert.Equal((0, lost), (Sentries, Lost(enemy)));
        }

        [Fact]
        public void VisualsBuildTheirObjectsWithoutAnException()
        {
            var lines = new List<string>();
            // Any logged line is collected so that an exception thrown while building the visuals
            // fails the test even if it is only logged.
            Engine.Logged += lines.Add;
            try
            {
                CharacterBody enemy = Enemy(0f, 20f, 1000f, settle: 2);
                Game.Do("press:primary");
                Assert.Contains(Object.FindObjectsOfType<XiaoheiShotVisual>(), v => v.GetComponent<LineRenderer>());
                Game.Do("press:secondary");
                Assert.Contains(Object.FindObjectsOfType<XiaoheiShotVisual>(), v => v.GetComponent<MeshFilter>());
                Game.Step(15);
                Assert.True(GameObject.Find("XiaoheiSeekerMark").activeInHierarchy);
                Game.Do("press:special");
                Game.Step();
                var avatar = Object.FindObjectOfType<XiaoheiReplayAvatar>();
                Assert.NotNull(avatar.GetComponentInChildren<MeshRenderer>().GetComponent<MeshFilter>().sharedMesh);
                Game.Do("press:utility");
                Assert.NotNull(me.modelLocator.modelTransform.Find("XiaoheiRig"));
                Assert.NotNull(XiaoheiModel.Muzzle(me));
                Game.Step(50);
            }
            finally { Engine.Logged -= lines.Add; }
            Assert.DoesNotContain(lines, l => l.Contains("Exception"));
        }
    }
}
