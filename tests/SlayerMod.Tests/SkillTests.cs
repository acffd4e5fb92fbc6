/*
 * Drives the Slayer's skills through the RoR2Host game tick by tick and checks the damage, force,
 * buff stacks, motion and skill swaps they produce. The constructor hooks Hit onto the server
 * damage event and Dispose unhooks it, so each test's _hits and _velocity hold only the hits
 * raised during that test. A test spawns through Spawn, places enemies with Game.Enemy, presses
 * through Start or Game.Press, waits, then reads the hits back per victim with On. Expected damage
 * is written as multiples of Dmg, and Tol and VTol let floats and vectors match within a
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace SlayerMod.Tests
{
    /// <summary>The primary, secondaries, utility and the Dandy follow-ups, run as the host runs them.</summary>
    public class SkillTests : HostTest, IDisposable
    {
        /// <summary>
        /// Each expected damage is a skill multiplier times this, e.g. the sweep's 1.8 × 13 = 23.4.
        /// </summary>
        const float Dmg = 13f; // the Slayer's damage at level 1
        /// <summary>
        /// Every report in the order the event raised it, across all victims; On filters it per
        /// victim and keeps that order.
        /// </summary>
        readonly List<DamageReport> _hits = new List<DamageReport>();
        /// <summary>
        /// Velocity captured inside the event, before later ticks move the victim, so launches can
        /// be checked exactly as the hit set them.
        /// </summary>
        readonly Dictionary<DamageReport, Vector3> _velocity = new Dictionary<DamageReport, Vector3>();

        /// <summary>
        /// xUnit builds a fresh instance for each test and disposes it afterwards, so the handler
        /// is added and removed once per test and never piles up.
        /// </summary>
        public SkillTests() => GlobalEventManager.onServerDamageDealt += Hit;
        public void Dispose() => GlobalEventManager.onServerDamageDealt -= Hit;

        /// <summary>Each hit, with the victim's velocity as the hit left it.</summary>
        void Hit(DamageReport report)
        {
            _hits.Add(report);
            // Read at once because the motor keeps integrating on later ticks.
            _velocity[report] = report.victim.GetComponent<IPhysMotor>().velocity;
        }

        /// <summary>The Slayer after its entry, with no crits and no regen so numbers are exact.</summary>
        CharacterBody Spawn(int secondary = 0)
        {
            // The secondary index picks the loadout: 0 gives Mappa Hunch, 1 gives Eternal Wings
            // and Straight Down Dandy in these tests.
            var body = Game.Spawn(secondary);
            body.baseCrit = 0f;
            body.baseRegen = 0f;
            // Needed so the zeroed crit and regen take effect in the computed stats.
            body.RecalculateStats();
            // Waits out the entry so the first press lands in the main state.
            Game.Wait(1.8f);
            return body;
        }

        /// <summary>
        /// Looked up on every access, so it always follows the current Slayer after Game.Reset.
        /// </summary>
        EntityStateMachine Body => EntityStateMachine.FindByCustomName(Game.Slayer.gameObject, "Body");
        string Clip => RoR2Host.Game.Clip(Game.Slayer.modelLocator.modelTransform.GetComponent<SlayerRig>());
        string Skill(GenericSkill slot) => slot.skillDef.skillName;
        /// <summary>
        /// Hits on one victim in landing order, so index 1 is that victim's second hit.
        /// </summary>
        DamageReport[] On(CharacterBody victim) => _hits.Where(h => h.victimBody == victim).ToArray();
        /// <summary>
        /// Stacks of the Risc buff currently on the body.
        /// </summary>
        static int Risc(CharacterBody body) => body.GetBuffCount(SlayerContent.RiscBuff);

        /// <summary>A one-tick press, then the tick in which its skill's state starts.</summary>
        void Start(string button)
        {
            Game.Press(button);
            // Without this tick the state machine has not yet taken the press, and Clip or
            // Body.state would still show the old state.
            Game.Tick();
        }

        [Fact]
        public void GentlemanRunsThreeStepsWithinTheGraceAndStartsOverAfterIt()
        {
            var slayer = Spawn();
            // Lowered from full so the on-hit healing shows up in health.
            slayer.healthComponent.Networkhealth = 100f;
            var near = Game.Enemy("small", 0, 3);
            var mid = Game.Enemy("small", 1, 6);   // past the sweep's box, inside the thrust's
            var far = Game.Enemy("small", 0, 15);

            var clips = new List<string>();
            // Each pause stays within the grace time, so the three presses chain; the 1 s pause
            // after the last press is used by the restart check below.
            foreach (var pause in new[] { 0.45f, 0.5f, 1f })
            {
                Start("primary");
                clips.Add(Clip);
                Game.Wait(pause);
            }
            Assert.Equal(new[] { "cs", "2s", "2h" }, clips);
            Assert.Equal(new[] { 1.8f * Dmg, 2.4f * Dmg, 3.4f * Dmg }, On(near).Select(h => h.damageDealt), new Tol(0.01f));
            Assert.Equal(new[] { 2.4f * Dmg, 3.4f * Dmg }, On(mid).Select(h => h.damageDealt), new Tol(0.01f));
            Assert.Empty(On(far));
            // One stack per connecting hit: three on near, two on mid.
            Assert.Equal(3, Risc(near));
            Assert.Equal(2, Risc(mid));
            // Each hit heals 1 % of its damage.
            Assert.Equal(100f + 0.01f * (7.6f + 5.8f) * Dmg, slayer.healthComponent.health, 3);

            // Step 1 pulls toward the Slayer (2.5 per metre, at most 12) and lifts 2; step 2 launches 22 up, 0.7 of that ahead.
            var pull = On(mid)[0];
            var to = pull.attackerBody.transform.position - pull.victimBody.transform.position;
            // Flattened so the check measures only the horizontal pull.
            to.y = 0f;
            Assert.Equal(2f, pull.damageInfo.force.y, 3);
            Assert.Equal(Mathf.Min(to.magnitude * 2.5f, 12f), new Vector3(pull.damageInfo.force.x, 0f, pull.damageInfo.force.z).magnitude, 2);
            // 22 up, and 22 × 0.7 = 15.4 along +z, the facing.
            Assert.Equal(new Vector3(0f, 22f, 15.4f), On(near)[2].damageInfo.force, new VTol());

            // A press after the grace time starts over at the sweep.
            Game.Wait(0.5f);
            Start("primary");
            Assert.Equal("cs", Clip);
        }

        [Fact]
        public void RiscBuildsToTenAndAHitOnALargeBodyIsLaunchedLess()
        {
            Spawn();
            var large = Game.Enemy("large", 0, 4);
            // 8 stacks plus three hits would be 11; the count stops at 10.
            SlayerMod.Risc.Add(large, 8);
            foreach (var pause in new[] { 0.45f, 0.5f, 1f })
            {
                Start("primary");
                Game.Wait(pause);
            }
            Assert.Equal(10, Risc(large));
            // Smaller than the 22 and 15.4 a small enemy gets, with the same 0.7 ratio: 16 × 0.7 =
            // 11.2.
            Assert.Equal(new Vector3(0f, 16f, 11.2f), On(large)[2].damageInfo.force, new VTol());
        }

        [Fact]
        public void PressesBeforeTheCancelPointAreDroppedAndLaterOnesChain()
        {
            Spawn();
            Start("primary");
            // 70 % of 0.4 s is 0.28 s; this press falls at 0.15 s.
            Game.Wait(0.15f);            // under 70 % of the 0.4 s sweep
            Game.Press("primary");
            Game.Wait(0.05f);
            // Still the sweep: the early press was dropped, not buffered.
            Assert.Equal("cs", Clip);
            // Now at 0.3 s, past 0.28 s, so the next press chains to step two.
            Game.Wait(0.1f);             // past 70 %
            Start("primary");
            Assert.Equal("2s", Clip);
        }

        [Fact]
        public void HitWindowOpensAtItsPoseAndHitsEachTargetOncePerWindow()
        {
            Spawn();
            var enemy = Game.Enemy("small", 0, 3);
            var weapon = EntityStateMachine.FindByCustomName(Game.Slayer.gameObject, "Weapon");
            Game.Press("primary");
            int frames = 1;
            Assert.IsType<Gentleman>(weapon.state);
            // Counts ticks until the first hit; frames starts at 1 for the tick that runs the
            // press.
            for (; _hits.Count == 0; frames++) Game.Tick();
            Game.Wait(0.4f);
            // The sweep's window opens at pose 2, on its clip's 8th frame (the entry tick plays the first).
            Assert.Equal(8, frames);
            // The extra 0.4 s keeps the window open past the sweep, yet the enemy is struck only
            // once.
            Assert.Single(On(enemy));
        }

        [Fact]
        public void MappaHunchStopsOnItsHitSpendsRiscAndRechargesTwoCharges()
        {
            var slayer = Spawn();
            var secondary = slayer.skillLocator.secondary;
            var marked = Game.Enemy("small", 0, 14);
            SlayerMod.Risc.Add(marked, 7);
            // Presses, then ticks until the state leaves Mappa Hunch; returns the fixed time it
            // started.
            float Use()
            {
                Start("secondary");
                Assert.IsType<MappaHunch>(Body.state);
                float start = Time.fixedTime;
                while (Body.state is MappaHunch) Game.Tick();
                return start;
            }
            Use();
            float firstEnd = Time.fixedTime;
            // 1.7 is 1 + 0.1 for each of the 7 stacks; 7 − 2 left means 5 were spent.
            Assert.Equal(4.5f * Dmg * 1.7f, On(marked).Single().damageDealt, 2);
            Assert.Equal(2, Risc(marked));
            Assert.InRange(slayer.transform.position.z, 8f, 16f);   // stopped at the enemy

            float secondStart = Use();
            float secondEnd = Time.fixedTime;
            Game.Wait(0.3f);
            // With no target the lunge runs its full length, well past the enemy at z 14.
            Assert.True(slayer.transform.position.z > 30f);          // nothing hit: the whole lunge
            Assert.Equal(0, secondary.stock);
            // With no charges left the press does not start the skill.
            Game.Press("secondary");
            Game.Tick();
            Assert.IsType<SlayerMain>(Body.state);
            while (secondary.stock == 0) Game.Tick();
            // 5 s of recharge, waiting while the skill runs.
            Assert.Equal(5f, secondStart - firstEnd + Time.fixedTime - secondEnd, 1);
        }

        [Fact]
        public void EternalWingsRisesAndLaunchesAlongTheRiseWithAStun()
        {
            var slayer = Spawn(1);
            var small = Game.Enemy("small", 0, 3);
            var large = Game.Enemy("large", 2, 4);
            var far = Game.Enemy("small", 0, 12);
            Start("secondary");
            // The extra tick lets the secondary's state begin before its type is checked.
            Game.Tick();
            Assert.IsType<EternalWings>(Body.state);
            while (_hits.Count == 0) Game.Tick();
            // Two ticks of gravity are added back to recover the 35 m/s launch speed.
            Assert.Equal(35f, slayer.characterMotor.velocity.y + 9.81f * Time.fixedDeltaTime * 2f, 0);
            // The rise direction, normalised, so a small body is launched at 34 along it and a
            // large one at 22.
            var rise = (Vector3.up + Vector3.forward * 0.35f).normalized;
            Assert.Equal(rise * 34f, _velocity[On(small).Single()], new VTol());
            Assert.Equal(rise * 22f, _velocity[On(large).Single()], new VTol());
            Assert.Equal(4f * Dmg, On(small)[0].damageDealt, 2);
            Game.Tick();
            Assert.IsType<EntityStates.StunState>(small.GetComponent<EntityStateMachine>().state);
            Game.Wait(1.2f);
            // The enemy at z 12 is outside the rising hit, even after 1.2 s more.
            Assert.Empty(On(far));
        }

        [Fact]
        public void StraightDownDandyGlidesHitsCarriesAndLandsWiderWithSpeedKeepingItsRiscBonus()
        {
            var slayer = Spawn(1);
            var secondary = slayer.skillLocator.secondary;
            var onTheWay = Game.Enemy("small", 0, 10);
            var wide = Game.Enemy("large", 12, 30);
            SlayerMod.Risc.Add(onTheWay, 6);
            // Held for 0.3 s so the Slayer is airborne and aiming down-forward when the glide
            // starts.
            Game.Press("jump", 0.3f);
            Game.Aim(new Vector3(0f, -0.3f, 1f));
            Start("secondary");
            Game.Tick();
            Assert.IsType<StraightDownDandy>(Body.state);
            float cooldown = secondary.cooldownRemaining;
            float speed = 0f;
            bool passing = false;
            // Keeps only the first hit's speed: later hits see speed > 0 and keep it.
            Action<DamageReport> atHit = r => speed = speed > 0f ? speed : slayer.characterMotor.velocity.magnitude;
            GlobalEventManager.onServerDamageDealt += atHit;
            // The motor ignoring the enemy's rigidbody at any tick shows the Slayer passed through
            // rather than stopping on it.
            while (_hits.Count == 0) { Game.Tick(); passing |= slayer.characterMotor.ignoredRigidbodies.Contains(onTheWay.rigidbody); }
            GlobalEventManager.onServerDamageDealt -= atHit;
            Assert.True(passing);
            Assert.Equal(cooldown, secondary.cooldownRemaining);     // no recharge in flight
            // Worked examples: at 55 m/s 1.715 × 1 = 1.715; at 25 m/s 1.325 × (1 − 0.45) ≈ 0.729;
            // below 15 m/s the second factor stays at 0.4.
            float Scale(float v) => (1f + 0.013f * v) * (1f - Mathf.Min(0.015f * Mathf.Max(55f - v, 0f), 0.6f));
            // 1 + 0.1 per stack, and 5 of the 6 stacks spent.
            Assert.Equal(3f * Dmg * Scale(speed) * 1.6f, _hits[0].damageDealt, 1);
            Assert.Equal(1, Risc(onTheWay));
            Assert.NotNull(onTheWay.GetComponent<FlightCarry>());
            while (!slayer.characterMotor.isGrounded) Game.Tick();
            // Lets the landing hits resolve after touching the ground.
            Game.Wait(0.3f);
            // The carried enemy is struck again on landing with the same bonus; the wide one only because the box grew with speed.
            var landing = On(onTheWay)[1];
            Assert.Equal(4.5f * Dmg * Scale(speed), On(wide).Single().damageDealt, 0);
            // The carried enemy's landing hit carries the same 1.6 Risc bonus over the wide one's
            // plain damage.
            Assert.Equal(On(wide)[0].damageDealt * 1.6f, landing.damageDealt, 2);
            Assert.Equal(new Vector3(0f, -30f, 0f), landing.damageInfo.force, new VTol());
            // The landing drives the wide body down at 22 m/s.
            Assert.Equal(-22f, _velocity[On(wide).Single()].y, 2);
            Assert.True(secondary.cooldownRemaining < cooldown);     // recharging after the landing
        }

        [Fact]
        public void DandyStepDashesInvulnerablyOpensTheFollowUpsAndStoresMomentum()
        {
            var slayer = Spawn();
            var skills = slayer.skillLocator;
            var passive = slayer.GetComponent<SlayerPassive>();
            var enemy = Game.Enemy("small", 3, 0);
            // Stored momentum along +z while the dash itself goes along +x.
            passive.StoreMomentum(new Vector3(0f, 0f, 10f));    // from a move just before
            Game.Move(Vector3.right);
            Start("utility");
            Game.Move(Vector3.zero);
            Assert.IsType<DandyStep>(Body.state);
            Assert.Equal(new[] { "SlayerPilebunker", "SlayerItsLate", "SlayerSweep", "SlayerHammer" },
                new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(Skill));
            Game.Hurt(20f);
            // 20 damage taken during the dash leaves health unchanged: invulnerable.
            Assert.Equal(125f, slayer.healthComponent.health);
            // On the fake-actor layer for the dash.
            Assert.Equal(0, slayer.gameObject.layer == LayerIndex.fakeActor.intVal ? 0 : 1);

            Game.Wait(40f / 60f);                                 // past pose 9
            Game.Hurt(20f);
            // After pose 9 the same 20 damage lands.
            Assert.Equal(105f, slayer.healthComponent.health);
            Game.Wait(0.1f);
            Assert.IsType<SlayerMain>(Body.state);
            // 3.2 × 7 m/s for 40/60 s ≈ 14.9 m along +x.
            Assert.Equal(3.2f * 7f * 40f / 60f, slayer.transform.position.x, 0);
            Assert.InRange(slayer.transform.position.z, 1.5f, 2.1f);   // the stored 10 m/s, bled off
            Assert.Empty(On(enemy));
            // Three quarters of the dash speed is stored: 3.2 × 7 × 0.75 = 16.8.
            Assert.Equal(new Vector3(3.2f * 7f * 0.75f, 0f, 0f), passive.TakeMomentum(), new VTol());
            Assert.Equal("SlayerPilebunker", Skill(skills.primary));
            // 40/60 + 0.1 + 0.5 ≈ 1.27 s since the dash started, past 1.1 s.
            Game.Wait(0.5f);                                      // the 1.1 s window closes
            Assert.Equal(new[] { "SlayerGentleman", "SlayerMappa", "SlayerDandy", "SlayerUniverse" },
                new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(Skill));
            // The dash spent the only utility charge.
            Assert.Equal(0, skills.utility.stock);
        }

        [Fact]
        public void APressDuringTheDashFiresItsFollowUpAtTwentyPercentAndTakesTheWindow()
        {
            var slayer = Spawn();
            Start("utility");
            float start = Time.fixedTime;
            Game.Press("secondary");
            while (!(Body.state is ItsLate)) Game.Tick();
            // 20 % of the 44-frame clip, within a frame either way.
            Assert.InRange(Time.fixedTime - start, 44f * 0.2f / 60f - 0.02f, 44f * 0.2f / 60f + 0.02f);
            // Taking a follow-up closes the window, so primary is back to Gentleman.
            Assert.Equal("SlayerGentleman", Skill(slayer.skillLocator.primary));
        }

        /// <summary>The enemies, then Dandy Step with a press of primary held for it; runs the Pilebunker.</summary>
        CharacterBody[] Pile(bool universe, params (string kind, float x, float z, float health)[] enemies)
        {
            var slayer = Spawn();
            if (universe) slayer.AddBuff(SlayerContent.UniverseBuff);
            var bodies = enemies.Select(e => Game.Enemy(e.kind, e.x, e.z)).ToArray();
            // One tick so the new enemies are set up before their health is overwritten.
            Game.Tick();
            for (int i = 0; i < bodies.Length; i++) bodies[i].healthComponent.Networkhealth = enemies[i].health;
            Start("utility");
            // Pressed after the dash starts, so it fires the Pilebunker follow-up.
            Game.Press("primary");
            while (!(Body.state is Pilebunker)) Game.Tick();
            // Long enough for the strike and its hits to land before the test reads them.
            Game.Wait(0.6f);
            return bodies;
        }

        [Fact]
        public void PilebunkerHitsBossesHarderPutsTheDamageBackBrakesAirborneKnockbackAndLaunchesKills()
        {
            var b = Pile(false, ("boss", 0, 14, 2100), ("flyer", 2, 12, 1000), ("small", -2, 12, 100));
            var hit = On(b[0]).Single();
            Assert.Equal(15f * Dmg * 1.3f, hit.damageDealt, 2);
            // The 1.3 boss bonus shows only in damage dealt; the damage info holds the base again.
            Assert.Equal(15f * Dmg, hit.damageInfo.damage, 2);       // the bonus put back after the call
            Assert.IsType<EntityStates.StunState>(b[0].GetComponent<EntityStateMachine>().state);
            Assert.NotNull(b[1].GetComponent<KnockbackBrake>());
            var dir = new Vector3(0f, 0.17f, 1f);
            // The boss is braked to 0.18 of the full push.
            Assert.Equal(dir * 1800f, hit.damageInfo.force, new VTol());   // braked push, 0.18 of 10000
            // The small enemy's 100 health cannot survive the hit, so it keeps the full push.
            Assert.Equal(dir * 10000f, On(b[2]).Single().damageInfo.force, new VTol()); // predicted kill: full push
        }

        [Fact]
        public void PilebunkerUnderUniverseHitsHarderStunsLongerLaunchesAndWatchesForTheWall()
        {
            var b = Pile(true, ("small", 0, 12, 5000), ("large", 2, 14, 5000), ("boss", -3, 16, 5000));
            var hits = b.Select(v => On(v).Single()).ToArray();
            var dir = new Vector3(0f, 0.17f, 1f).normalized;
            // 1500 % × 1.5, × 1.3 for Universe, a sure crit; the boss takes its 30 % on top.
            Assert.Equal(15f * Dmg * 1.5f * 1.3f * 2f, hits[0].damageDealt, 1);
            Assert.Equal(15f * Dmg * 1.5f * 1.3f * 2f * 1.3f, hits[2].damageDealt, 1);
            // Under Universe a small body is launched at 40, large and boss bodies at 20.
            Assert.Equal(new[] { dir * 40f, dir * 20f, dir * 20f }, hits.Select(h => h.damageInfo.force), new VTol());
            // Only the small body, launched hardest, is watched for a wall.
            Assert.NotNull(b[0].GetComponent<WallImpact>());
            // 0.6 s from Pile plus 1.2 s is 1.8 s, still inside the 2 s stun.
            Game.Wait(1.2f);                                      // 2 s of stun, from the hit
            Assert.IsType<EntityStates.StunState>(b[0].GetComponent<EntityStateMachine>().state);
        }

        [Fact]
        public void ABodyThrownIntoAWallUnderUniverseIsPinnedHitOnceAndStunned()
        {
            // A box centred at z 24 and 2 deep: its near face is at z 23.
            Game.Block(new Vector3(0f, 4f, 24f), new Vector3(30f, 8f, 2f));   // its face at z 23
            var boss = Pile(true, ("boss", 0, 14, 5000)).Single();
            // The first hit is the strike; the single one after it is the wall.
            var wall = On(boss).Skip(1).Single();                  // 0.4 s into the flight
            Assert.Equal(4f * Dmg, wall.damageDealt, 2);
            Assert.Equal(23f, wall.damageInfo.position.z, 2);
            var stun = Assert.IsType<EntityStates.StunState>(boss.GetComponent<EntityStateMachine>().state);
            Assert.Equal(1.5f, stun.stunDuration);
            var pinned = boss.transform.position;
            // Held at the face minus the boss's 2.5 radius: z 20.5.
            Assert.Equal(23f - 2.5f, pinned.z, 2);                 // against the face, at the boss's radius
            Game.Wait(1f);
            Assert.Equal(pinned, boss.transform.position);
            // Another second pinned adds no further wall hit.
            Assert.Equal(2, On(boss).Length);
        }

        [Fact]
        public void EachPilebunkerHitLengthensItsLunge()
        {
            Pile(false);
            Game.Wait(1f);
            // The baseline: where a lunge with no hits ends.
            float alone = Game.Slayer.transform.position.z;
            // A clean stage before the same lunge with three targets.
            Game.Reset();
            Pile(false, ("large", 0, 12, 5000), ("large", 2.5f, 12, 5000), ("large", -2.5f, 12, 5000));
            Game.Wait(1f);
            // Three hits hold the lunge at 5.6 × 7 m/s for 0.12 s more, to the tick.
            Assert.Equal(8, Math.Round((Game.Slayer.transform.position.z - alone) / (5.6f * 7f) * 60f));
        }

        [Fact]
        public void ItsLateDrivesEveryHitEnemyDownAndStunsTheAirborne()
        {
            Spawn();
            var small = Game.Enemy("small", 0, 8);
            var large = Game.Enemy("large", 3, 10);
            var boss = Game.Enemy("boss", -4, 12);
            var flyer = Game.Enemy("flyer", 1, 6);
            Start("utility");
            Game.Press("secondary");
            Game.Wait(1.2f);
            Assert.Equal(6f * Dmg, On(small).Single().damageDealt, 2);
            // Each size is driven down with its own force: small 45, large 40, boss 28.
            Assert.Equal(new[] { -45f, -40f, -28f }, new[] { small, large, boss }.Select(b => On(b).Single().damageInfo.force.y));
            Assert.IsType<EntityStates.StunState>(flyer.GetComponent<EntityStateMachine>().state);
            // The grounded small enemy is not stunned; only the airborne flyer is.
            Assert.IsType<EntityStates.GenericCharacterMain>(small.GetComponent<EntityStateMachine>().state);
            // The slam look is a clone of the game's ground-slam object.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("BeetleGuardGroundSlam"));
        }

        [Fact]
        public void DandySweepCarriesAndGoesOnIntoCrosswiseHeel()
        {
            var slayer = Spawn();
            var small = Game.Enemy("small", 0, 8);
            var large = Game.Enemy("large", 1, 10);
            Start("utility");
            // Held for 0.1 s, a utility press during the dash picks the sweep follow-up.
            Game.Press("utility", 0.1f);
            while (_hits.Count < 2) Game.Tick();
            Assert.IsType<DandySweep>(Body.state);
            Assert.Equal(3f * Dmg, On(small).Single().damageDealt, 2);
            // Two stacks from the single sweep hit.
            Assert.Equal(2, Risc(small));
            Game.Tick();
            Assert.NotNull(small.GetComponent<FlightCarry>());
            Assert.NotNull(large.GetComponent<FlightCarry>());
            while (!(Body.state is CrosswiseHeel)) Game.Tick();
            Game.Wait(0.3f);
            Assert.Equal(24f, slayer.characterMotor.velocity.y, 0);
            var kick = On(small)[1];
            // 1.2 is 1 + 0.1 for each of the 2 stacks; the kick adds two more, making 4.
            Assert.Equal(4f * Dmg * 1.2f, kick.damageDealt, 2);      // with its 2 stacks' bonus
            // 24 up and 24 × 0.4 = 9.6 ahead.
            Assert.Equal(new Vector3(0f, 24f, 9.6f), kick.damageInfo.force, new VTol());
            Assert.Equal(4, Risc(small));
        }

        [Fact]
        public void MastersHammerStrikesHarderAndWiderWithTheFall()
        {
            var slayer = Spawn();
            var near = Game.Enemy("small", 3, 14);
            var wide = Game.Enemy("small", 17, 14);
            Start("utility");
            Game.Press("special");
            while (!(Body.state is MastersHammer)) Game.Tick();
            // The highest upward speed and height reached before the first hit, for the damage
            // formula.
            float peak = 0f, rise = 0f;
            while (_hits.Count == 0)
            {
                Game.Tick();
                rise = Mathf.Max(rise, slayer.characterMotor.velocity.y);
                peak = Mathf.Max(peak, slayer.transform.position.y);
            }
            Assert.Equal(23f, rise, 0);
            Assert.True(peak > 10f);
            Assert.Contains(Lines, l => l.Contains("speedlines"));
            // Damage grows with the peak: at 12 m the factor is 1 + 0.0444 × 12 ≈ 1.53.
            Assert.Equal(7f * Dmg * (1f + 0.0444f * peak), On(near).Single().damageDealt, 0);
            // Pulled in: 2.5 per metre flat, plus 7 up.
            Assert.Equal(7f, On(wide).Single().damageInfo.force.y, 2);
            // Negative x: the body at x 17 is pulled back toward the Slayer near x 0.
            Assert.True(On(wide)[0].damageInfo.force.x < 0f);
        }

        /// <summary>
        /// Compares floats within a fixed tolerance for Assert.Equal on sequences.
        /// </summary>
        class Tol : IEqualityComparer<float>
        {
            readonly float _t;
            public Tol(float t) => _t = t;
            public bool Equals(float a, float b) => Math.Abs(a - b) <= _t;
            /// <summary>
            /// A constant hash sends every value to Equals, where the tolerance decides.
            /// </summary>
            public int GetHashCode(float f) => 0;
        }

        /// <summary>
        /// Vectors match when their difference is 0.05 or less in length.
        /// </summary>
        class VTol : IEqualityComparer<Vector3>
        {
            public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude <= 0.05f;
            public int GetHashCode(Vector3 v) => 0;
        }
    }
}
