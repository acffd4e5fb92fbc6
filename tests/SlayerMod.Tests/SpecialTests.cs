/*
 * Drives the Slayer's special, the Universe buff, the super picked by Ready's index, the passive's
 * damage and movement rules and the lysate cell's stock through the host, asserting exact damage,
 * health, timing and position. A typical test spawns through Ready, gains the buff by Grab or
 * Empower, presses inputs, and advances fixed ticks with Game.Wait or TickUntil. Every damage the
 * server deals lands in _hits, in order, through a handler that the constructor adds and Dispose
 * removes; HitsOn filters that list by victim. Setting edits the loaded balance data for one test,
 * and Dispose reloads the file so later tests see the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace SlayerMod.Tests
{
    /// <summary>The special (grab and bite), Universe, the three supers, the passive and hit reactions, through the host.</summary>
    public class SpecialTests : HostTest, IDisposable
    {
        const float Dmg = 13f;          // the Slayer's damage at level 1
        const float Empowered = 2.6f;   // Universe: 1.3 × and a crit (× 2), at crit 0
        /// <summary>
        /// Filled in the order hits are dealt. Tests clear it before the hits they count, so
        /// indexes such as _hits[0] or HitsOn(x)[1] count from that point.
        /// </summary>
        readonly List<DamageReport> _hits = new List<DamageReport>();

        /// <summary>
        /// The method group makes a delegate bound to this list. Dispose removes an equal delegate
        /// (same target and method), so the handler does not outlive this test instance.
        /// </summary>
        public SpecialTests() => GlobalEventManager.onServerDamageDealt += _hits.Add;

        public void Dispose()
        {
            GlobalEventManager.onServerDamageDealt -= _hits.Add;
            // With no path, Setting rereads balance.json unchanged and writes it back, undoing
            // whatever value a test changed.
            Setting(null, null);
        }

        CharacterBody Slayer => Game.Slayer;
        /// <summary>
        /// Looked up on every read, not cached, so each read sees the machine's current state as
        /// ticks advance.
        /// </summary>
        EntityState Body => EntityStateMachine.FindByCustomName(Slayer.gameObject, "Body").state;
        EntityState Weapon => EntityStateMachine.FindByCustomName(Slayer.gameObject, "Weapon").state;
        GenericSkill Special => Slayer.skillLocator.special;
        /// <summary>
        /// Single throws unless exactly one skill on the body carries the super slot's name, so a
        /// missing or doubled slot fails at its first use.
        /// </summary>
        GenericSkill SuperSlot => Slayer.GetComponents<GenericSkill>().Single(s => s.skillName == SlayerContent.SuperSlotName);
        bool Universe => Slayer.HasBuff(SlayerContent.UniverseBuff);
        /// <summary>
        /// Index 0 is the first hit on that body since _hits was last cleared.
        /// </summary>
        float[] HitsOn(CharacterBody body) => _hits.Where(h => h.victimBody == body).Select(h => h.damageDealt).ToArray();
        static EntityState StateOf(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Body").state;
        /// <summary>
        /// Drops the y difference, so height from jumps or launches does not count. Example: (3, 5,
        /// 4) and (0, 0, 0) give 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;

        /// <summary>
        /// Checks done before each tick, so a condition that already holds returns 0. Otherwise it
        /// returns the simulated seconds ticked, a whole number of fixed steps. At max it stops
        /// without failing and leaves the caller's assert to catch it.
        /// </summary>
        float TickUntil(Func<bool> done, float max = 5f)
        {
            float t = 0f;
            for (; t < max && !done(); t += Time.fixedDeltaTime) Game.Tick();
            return t;
        }

        // After its entry, at crit 0 and regen 0 so numbers are exact.
        CharacterBody Ready(int super = 0)
        {
            // The tests pair super 0 with the Mappa punch, 1 with All Dead and 2 with Last
            // Horizon.
            var slayer = Game.Spawn(super: super);
            slayer.baseCrit = 0f;
            slayer.baseRegen = 0f;
            Game.Wait(2f);
            return slayer;
        }

        // Grab and bite a body 3 m ahead: the Universe buff is up afterwards.
        CharacterBody Grab(string kind = "large", bool remove = false)
        {
            // Spawned 3 m straight ahead so the grab reaches it. The 1.4 s wait covers the grab
            // and the bite, which lands about 0.75 s into the bite state.
            var target = Game.Enemy(kind, 0f, 3f);
            Game.Press("special");
            Game.Wait(1.4f);
            // Killed by no one, out of the way of what follows.
            if (remove) target.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
            return target;
        }

        void Empower(CharacterBody slayer)
        {
            // Gives the buff without a grab, so no body is caught. The tick lets the body react to
            // the buff before the next press.
            slayer.AddBuff(SlayerContent.UniverseBuff);
            Game.Tick();
        }

        // One value of balance.json set (JSON text), or with no path the file read afresh.
        static void Setting(string path, string json)
        {
            // Always starts from the file on disk, so Setting calls do not stack: each call leaves
            // at most one value changed from the defaults.
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "balance.json")));
            if (path != null)
            {
                var names = path.Split('.');
                var node = root;
                // Every name but the last is an object key to step into. For special.grab_can_kill
                // it steps into special, then sets grab_can_kill. A missing key yields null, and
                // indexing that null throws on the next step.
                foreach (var name in names[..^1]) node = node[name];
                // The value is parsed as JSON text, so a string must arrive already quoted, as the
                // lysate test passes "\"both\"".
                node[names[^1]] = JsonNode.Parse(json);
            }
            // Reflection replaces the private _root tree held by the loaded balance file with one
            // built from the edited text, without reloading anything.
            typeof(BalanceFile).GetField("_root", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(Balance.File, SimpleJSON.JSON.Parse(root.ToJsonString()));
        }

        [Fact]
        public void GrabCatchesTheClosestAndTheBiteHitsOnlyItHealingTheSlayer()
        {
            var slayer = Ready();
            var near = Game.Enemy("large", 0f, 3f);
            var other = Game.Enemy("small", 1.5f, 4f);
            // Hurt 80 leaves 45, the base for both health asserts below.
            Game.Hurt(80f);
            Game.Press("special");
            // Waiting for the bite state means both grab hits are in and gives the start time the
            // bite's delay is measured from.
            TickUntil(() => Body is UniverseBite);
            float bite = Time.fixedTime;
            // The grab: 150 % on every body it reaches, 1 % of it back as lifesteal.
            Assert.Equal(new[] { 1.5f * Dmg }, HitsOn(near));
            Assert.Equal(new[] { 1.5f * Dmg }, HitsOn(other));
            // Each grab hit is 1.5 × 13 = 19.5, and 1 % of it is 0.195; two bodies hit give 45 +
            // 0.39.
            Assert.Equal(45f + 2 * 0.195f, slayer.healthComponent.health, 3);

            // The bite at pose 11 (frame 44): 500 % on the caught body only; 20 % of the Slayer's health back.
            TickUntil(() => HitsOn(near).Length == 2);
            Assert.InRange(Time.fixedTime - bite, 0.72f, 0.76f);
            Assert.Equal(5f * Dmg, HitsOn(near)[1]);
            // The second body still has only its grab hit, so the bite touched nothing else.
            Assert.Single(HitsOn(other));
            // Adds the bite's 1 % of 65, which is 0.65, and a heal of 25, which is 20 % of a 125
            // full health.
            Assert.Equal(45f + 0.39f + 0.65f + 25f, slayer.healthComponent.health, 3);
            // Held beside the Slayer at both radii plus 0.3 m.
            Assert.Equal(near.radius + slayer.radius + 0.3f, Flat(near.transform.position, slayer.transform.position), 2);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GrabKillsOnlyWhenTheSettingAllows(bool canKill)
        {
            Setting("special.grab_can_kill", canKill ? "true" : "false");
            Ready();
            var target = Game.Enemy("small", 0f, 3f);
            // 10 health is below the grab's 19.5. Without the setting the grab stops the target at
            // 1; with it the target drops to 0.
            target.healthComponent.Networkhealth = 10f;
            Game.Press("special");
            Game.Wait(0.3f);
            Assert.Equal(canKill ? 0f : 1f, target.healthComponent.health);
        }

        [Fact]
        public void TheBiteDoesNotHoldBosses()
        {
            Ready();
            var target = Grab("boss");
            // The boss stays where it spawned, unlike the large body in the first test, which is
            // pulled beside the Slayer.
            Assert.Equal(new Vector3(0f, 0f, 3f), target.transform.position);
        }

        [Fact]
        public void UniverseOffersTheChosenSuperAndEmpowersTheNextOwnHit()
        {
            Ready(super: 1);
            var target = Grab();
            Assert.True(Universe);
            // While the buff is up, the special slot holds the offer built from the super slot's
            // skill and shows the same stock.
            Assert.Equal(SlayerContent.SuperOffer(SuperSlot.skillDef), Special.skillDef);
            Assert.Equal(SuperSlot.stock, Special.stock);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<VfxInstance>(), v => v.name.Contains("sly_409_aura"));

            Game.Wait(1f);
            // Clearing after the grab and a second's wait leaves only the empowered swing's hit,
            // which Single checks.
            _hits.Clear();
            Lines.Clear();
            // Swing waits for the Gentleman weapon state to begin, then returns how long it
            // lasted. A longer hit stop makes the returned time longer.
            float Swing()
            {
                Game.Press("primary");
                TickUntil(() => Weapon is Gentleman);
                return TickUntil(() => Weapon is not Gentleman);
            }
            float empowered = Swing();
            var hit = _hits.Single();
            // 180 % × 1.3, always a crit; 1 s of stun; the buff and the offer go.
            Assert.True(hit.damageInfo.crit);
            // 1.8 × 13 × 2.6 = 60.84.
            Assert.Equal(1.8f * Dmg * Empowered, hit.damageDealt, 3);
            Assert.Equal(1f, Assert.IsType<StunState>(StateOf(target)).stunDuration);
            Assert.Contains(Lines, l => l.Contains("effect  vfx_motes"));
            Assert.False(Universe);
            Assert.Equal(Special.baseSkill, Special.skillDef);

            // A plain swing of the same step: no crit, and 0.09 s less hit stop.
            Game.Wait(0.5f);
            float plain = Swing();
            Assert.False(_hits[1].damageInfo.crit);
            Assert.Equal(1.8f * Dmg, _hits[1].damageDealt, 3);
            // The band allows 0.02 s on either side of 0.09 for tick rounding.
            Assert.InRange(empowered - plain, 0.07f, 0.11f);
        }

        // A punch's flight past its distance: the clip's last steps and the carry.
        const float Tail = 12f;

        [Fact]
        public void MappaPunchChargesOnHealthAndFliesTheChargedDistanceCutByItsFirstHit()
        {
            var slayer = Ready(super: 0);
            // The grab gives the buff, and remove takes the grabbed body away, so the punch's
            // first hit is the boss 40 m ahead.
            Grab(remove: true);
            Game.Wait(1f);
            var boss = Game.Enemy("boss", 0f, 40f);
            float health = slayer.healthComponent.health;
            var start = slayer.transform.position;
            _hits.Clear();
            // Held, rather than pressed, so the charge keeps building; 2.6 s reaches full charge.
            Game.Held.Add("special");
            Game.Wait(2.6f);
            // A full charge drains 30 % of full health.
            Assert.InRange(health - slayer.healthComponent.health, 36.5f, 37.6f);
            Game.Held.Remove("special");
            TickUntil(() => _hits.Count > 0);
            // The distance at the first hit, from which the rest of the flight is cut.
            float travelled = Flat(slayer.transform.position, start);
            Assert.Contains(slayer.modelLocator.modelTransform.GetComponentsInChildren<VfxInstance>(), v => v.name.StartsWith("vfx_sly_stone_burst"));
            TickUntil(() => Body is SlayerMain);
            Game.Wait(1f);
            // 3500 % at full charge; the flight keeps 40 % of the 130 m left after the hit.
            Assert.Equal(35f * Dmg * Empowered, _hits[0].damageDealt, 1);
            Assert.Equal(boss, _hits[0].victimBody);
            // Example: a first hit at 38 m leaves 92 m, 40 % of that is 36.8, so the reach is 74.8
            // m; the check allows 2.5 m short and Tail long.
            float reach = travelled + (130f - travelled) * 0.4f;
            Assert.InRange(Flat(slayer.transform.position, start), reach - 2.5f, reach + Tail);
            Assert.False(Universe);
            Assert.Equal(0, SuperSlot.stock);
        }

        [Fact]
        public void AnUnchargedMappaPunchFliesItsShortestDistance()
        {
            var slayer = Ready(super: 0);
            Grab(remove: true);
            var start = slayer.transform.position;
            Game.Press("special");
            TickUntil(() => Body is SuperMappaPunch);
            TickUntil(() => Body is SlayerMain);
            Game.Wait(1f);
            // With no charge and nothing hit, the flight covers at least 25 m, plus up to Tail of
            // carry.
            Assert.InRange(Flat(slayer.transform.position, start), 25f, 25f + Tail);
        }

        [Fact]
        public void MappaChargeNeverDrainsBelowOne()
        {
            var slayer = Ready(super: 0);
            Empower(slayer);
            // 5 is far below the 37.5 a full charge drains, so the stop at 1 comes from the floor
            // and not from the charge's length.
            slayer.healthComponent.Networkhealth = 5f;
            Game.Press("special", 2.6f);
            Assert.Equal(1f, slayer.healthComponent.health);
        }

        [Fact]
        public void AllDeadMarksTeleportsBehindAndStrikesThenCelebratesTheKill()
        {
            var slayer = Ready(super: 1);
            Grab();
            // 15 m to the side and 20 m ahead puts the elite 25 m away, inside the 30 m reach the
            // marking theory checks.
            var elite = Game.Enemy("elite", -15f, 20f);
            var start = slayer.transform.position;
            // Aiming straight at the elite puts it on the cone's axis.
            Game.Aim(elite.transform.position - start);
            Lines.Clear();
            _hits.Clear();
            Game.Press("special", 0.3f);
            TickUntil(() => Body is AllDead);
            // Behind the mark, across from where the Slayer stood, at both radii plus 1.5 m.
            var away = elite.transform.position - start;
            Assert.Equal(elite.radius + slayer.radius + 1.5f, Flat(slayer.transform.position, elite.transform.position), 2);
            // A positive dot product with the Slayer-to-elite direction means the Slayer ended on
            // the far side of the elite.
            Assert.True(Vector3.Dot(slayer.transform.position - elite.transform.position, away) > 0f);
            Assert.False(Universe);
            Assert.Equal(0, SuperSlot.stock);
            TickUntil(() => _hits.Count > 0);
            // 4500 % empowered kills the elite, launched 60 up; the grabbed body beside the path is untouched.
            Assert.Equal(45f * Dmg * Empowered, _hits.Single().damageDealt, 1);
            Assert.Equal(elite, _hits[0].victimBody);
            Assert.Equal(60f, elite.characterMotor.velocity.y, 0);
            Game.Wait(1f);
            Assert.False(elite.healthComponent.alive);
            Assert.Contains(Lines, l => l.Contains("drawn"));
        }

        [Theory]
        [InlineData(0f, 25f, true)]     // in the cone, within 30 m
        [InlineData(0f, 35f, false)]    // too far
        [InlineData(9f, 20f, false)]    // 24° off the aim
        [InlineData(3f, 1.5f, true)]    // off the cone but within 5 m
        public void AllDeadMarksByAngleAndDistance(float x, float z, bool marked)
        {
            var slayer = Ready(super: 1);
            Empower(slayer);
            Game.Enemy("small", x, z);
            Game.Press("special", 0.3f);
            Game.Wait(0.1f);
            Assert.Equal(marked, Body is AllDead);
            // Released without a mark it just ends: the buff and the super stay.
            Assert.IsNotType<AllDeadAim>(Weapon);
            Assert.Equal(!marked, Universe);
        }

        [Theory]
        [InlineData("small", 0f, 0f, 60f)]
        [InlineData("elite", 5f, 0.5f, 60f)]
        [InlineData("boss", 9f, 1f, 18f)]
        public void AllDeadKillsRankTheCelebration(string kind, float seconds, float strength, float launch)
        {
            var slayer = Ready(super: 1);
            Empower(slayer);
            var target = Game.Enemy(kind, 0f, 10f);
            // 100 health is below the 1521 hit, so every rank dies and reaches the celebration.
            target.healthComponent.Networkhealth = 100f;
            // Snapshots taken before the press, so Except leaves only the fades and particle
            // systems the kill creates.
            var before = UnityEngine.Object.FindObjectsOfType<SkyFade>();
            var starsBefore = UnityEngine.Object.FindObjectsOfType<ParticleSystem>();
            Game.Press("special", 0.3f);
            TickUntil(() => _hits.Count > 0);
            Assert.Equal(launch, target.characterMotor.velocity.y, 0);
            // One more tick so the fade created after the hit exists before the lookup.
            Game.Tick();
            // Fades marked DarkOnly are left out, leaving the ranked sky fade.
            var sky = UnityEngine.Object.FindObjectsOfType<SkyFade>().Where(f => !f.DarkOnly).Except(before).ToArray();
            if (seconds == 0f) Assert.Empty(sky);
            else Assert.Equal((seconds, strength), (sky.Single().Seconds, sky.Single().Strength));
            // The stars emit for the ranked seconds.
            var stars = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Except(starsBefore).Where(p => p.name.StartsWith("vfx_stars")).ToArray();
            if (seconds > 0f) Assert.Equal(seconds, stars.Single().main.duration);
            Game.Wait(0.5f);
            Assert.Contains(Lines, l => l.Contains("drawn"));
        }

        [Fact]
        public void LastHorizonPunchesThenBlastsWhileInvulnerableAndTheBlastBounces()
        {
            var slayer = Ready(super: 2);
            var grabbed = Grab();
            // 6 m behind the Slayer; its single entry in HitsOn shows it takes only the blast.
            var small = Game.Enemy("elite", 0f, -6f);
            Game.Wait(1f);
            _hits.Clear();
            Lines.Clear();
            Game.Press("special");
            TickUntil(() => Body is LastHorizon);
            float start = Time.fixedTime;
            Game.Hurt(50f);
            // Hurt 50 while the move runs leaves health at 125, so no damage gets through.
            Assert.Equal(125f, slayer.healthComponent.health, 0);
            // The punch at pose 36 (2.4 s): 200 %; the blast at pose 56 after its stop: 500 % on both.
            TickUntil(() => _hits.Count > 0);
            Assert.InRange(Time.fixedTime - start, 2.38f, 2.42f);
            // 2 × 13 × 2.6 = 67.6.
            Assert.Equal(2f * Dmg * Empowered, _hits.Single().damageDealt, 1);
            TickUntil(() => _hits.Count > 1);
            Assert.InRange(Time.fixedTime - start, 3.9f, 3.95f);
            // 5 × 13 × 2.6 = 169, the only hit on this body.
            Assert.Equal(new[] { 5f * Dmg * Empowered }, HitsOn(small));
            Assert.Equal(5f * Dmg * Empowered, HitsOn(grabbed)[^1], 1);
            Assert.Contains(Lines, l => l.Contains("effect  vfx_ring"));
            // Bounced: 80 m/s, a large body 72, less one tick of its gravity.
            Game.Tick();
            Assert.InRange(small.characterMotor.velocity.magnitude, 78f, 80f);
            Assert.InRange(grabbed.characterMotor.velocity.magnitude, 70f, 72f);
            // Hurt again once the blast is past.
            Game.Wait(0.4f);
            Game.Hurt(50f);
            // Now the 50 lands: 125 − 50 = 75.
            Assert.Equal(75f, slayer.healthComponent.health, 0);
            // Hard bounces off the ground and the 16 m wall deal 300 %; after 4 s the bounce is over.
            TickUntil(() => HitsOn(grabbed).Length > 3);
            // The last hit, from a bounce, is not empowered: 3 × 13 = 39.
            Assert.Equal(3f * Dmg, HitsOn(grabbed)[^1], 1);
            // Staying within 18 m, the wall's 16 m plus 2 m of slack, shows the wall stopped the
            // body.
            Assert.True(Flat(grabbed.transform.position, slayer.transform.position) < 16f + 2f);
            Game.Wait(4f);
            Assert.Null(grabbed.GetComponent<HorizonBounce>());
        }

        [Theory]
        [InlineData("large", DamageSource.Primary, 0, 1f, 1f, 1f, 9)]           // a primary builds one each hit
        [InlineData("large", DamageSource.Secondary, 0, 1f, 1.7f, 1.7f, 2)]     // another skill spends 5 once per use
        [InlineData("large", DamageSource.Utility, 2, 1f, 1.7f, 1.9f, 10)]      // a RiscPerHit user builds and takes the bonus
        [InlineData("boss", DamageSource.Utility, 0, 1.3f, 2.21f, 2.21f, 2)]    // and the move's boss bonus on top
        public void RiscAndTheBossBonusRaiseOwnSkillHits(string kind, DamageSource source, int perHit, float boss, float first, float second, int stacks)
        {
            var slayer = Ready();
            var victim = Game.Enemy(kind, 0f, 10f);
            // Seven stacks start on the victim, so the spending cases have stacks to take.
            Risc.Add(victim, 7);
            var passive = slayer.GetComponent<SlayerPassive>();
            passive.AbilityUse++;
            (passive.UsesRisc, passive.RiscPerHit, passive.BossDamage, passive.BossDamageSource) = (true, perHit, boss, source);
            // Two hits of 10 from the Slayer with the tested source; first and second are their
            // multipliers.
            for (int i = 0; i < 2; i++)
                victim.healthComponent.TakeDamage(new DamageInfo { attacker = slayer.gameObject, inflictor = slayer.gameObject, damage = 10f,
                    damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, source) });
            Assert.Equal(10f * first, HitsOn(victim)[0], 3);
            // Example, the boss row: 1.3 × 1.7 = 2.21 on both hits. 5 stacks are spent once for
            // the use, so 7 − 5 = 2 remain.
            Assert.Equal(10f * second, HitsOn(victim)[1], 3);
            Assert.Equal(stacks, victim.GetBuffCount(SlayerContent.RiscBuff));
        }

        [Theory]
        [InlineData("both", 2, 14f * 0.67f, 2, 20f * 0.67f)]
        [InlineData("super", 1, 14f, 2, 20f * 0.67f)]
        [InlineData("bite", 2, 14f * 0.67f, 1, 20f)]
        public void LysateCellGoesToTheSpecialTheSuperOrBoth(string affects, int biteStock, float biteCooldown, int superStock, float superCooldown)
        {
            Setting("special.lysate_cell_affects", $"\"{affects}\"");
            Ready();
            Game.Give("EquipmentMagazineVoid");
            Game.Tick();
            // Example, "super": the bite keeps 1 stock and its 14 s cooldown, while the super gets
            // 2 stock and 0.67 × 20 = 13.4 s.
            Assert.Equal((biteStock, superStock), (Special.maxStock, SuperSlot.maxStock));
            Assert.Equal(biteCooldown, Special.CalculateFinalRechargeInterval(), 3);
            Assert.Equal(superCooldown, SuperSlot.CalculateFinalRechargeInterval(), 3);
        }

        [Fact]
        public void TheBiteRechargesUnderTheSuperButNotDuringTheGrabAndBite()
        {
            Ready();
            Game.Enemy("large", 0f, 3f);
            Game.Press("special");
            TickUntil(() => Body is UniverseBite);
            TickUntil(() => Body is SlayerMain);
            // The offer in the special slot shows the buff is up once the bite ends.
            Assert.Equal(SlayerContent.SuperOffer(SuperSlot.skillDef), Special.skillDef);
            // Stock is still 0 at 13.9 s and 1 at 14.1 s. That brackets the 14 s cooldown counted
            // from the end of the bite, while the offer sits in the slot.
            Game.Wait(13.9f);
            Assert.Equal(0, Special.baseStock);
            Game.Wait(0.2f);
            Assert.Equal(1, Special.baseStock);
        }

        [Theory]
        [InlineData("special", "large", 0.5f)]     // Master's Hammer: its own 0.5 s
        [InlineData("secondary", "flyer", 1f)]     // It's Late: no stun, but 1 s on airborne bodies
        public void OwnHitsStunForTheMovesTime(string followUp, string kind, float stun)
        {
            Ready();
            // 4 m ahead. For the second row the flyer kind gives the airborne body the data
            // comment names.
            var target = Game.Enemy(kind, 0f, 4f);
            Game.Press("utility");
            Game.Wait(0.2f);
            Game.Press(followUp);
            TickUntil(() => StateOf(target) is StunState);
            Assert.Equal(stun, ((StunState)StateOf(target)).stunDuration);
        }

        [Theory]
        [InlineData(0.38f, true)]
        [InlineData(0.42f, false)]
        public void StoredMomentumIsHandedOverOnceWithinItsLifetime(float after, bool kept)
        {
            var passive = Ready().GetComponent<SlayerPassive>();
            // The two data rows bracket the stored value's lifetime between 0.38 and 0.42 s.
            passive.StoreMomentum(new Vector3(0f, 0f, 10f));
            Game.Wait(after);
            Assert.Equal(kept ? 10f : 0f, passive.TakeMomentum().z);
            // A second take returns zero whether or not the first one got the value, so the
            // momentum is handed over at most once.
            Assert.Equal(Vector3.zero, passive.TakeMomentum());
        }

        [Fact]
        public void BrakedKnockbackDecaysOverASecondAndKeepsTheFall()
        {
            var slayer = Ready();
            var passive = slayer.GetComponent<SlayerPassive>();
            // Spawns a body at x, lifts it to 10 m and ticks once so the move settles. It then
            // sets the brake flag for this one hit, which pushes sideways with a force of 2000.
            CharacterBody Knock(bool brake, float x)
            {
                var body = Game.Enemy("small", x, 10f);
                body.characterMotor.Motor.SetPosition(new Vector3(x, 10f, 10f));
                Game.Tick();
                passive.BrakeKnockback = brake;
                body.healthComponent.TakeDamage(new DamageInfo { attacker = slayer.gameObject, inflictor = slayer.gameObject, damage = 1f, force = new Vector3(2000f, 0f, 0f) });
                return body;
            }
            var free = Knock(false, 0f);
            var braked = Knock(true, 5f);
            // Cleared after both hits, so the flag only has to be set when the damage lands.
            passive.BrakeKnockback = false;
            Game.Wait(0.3f);
            // Less than half the free body's sideways speed at 0.3 s shows the brake acting.
            Assert.True(braked.characterMotor.velocity.x < free.characterMotor.velocity.x * 0.5f);
            // Vertical speed is below zero, so the body still falls under gravity.
            Assert.True(braked.characterMotor.velocity.y < 0f);
            Game.Wait(0.75f);
            // By 1.05 s the brake component has been removed.
            Assert.Null(braked.GetComponent<KnockbackBrake>());
        }

        [Fact]
        public void AfterATeleportFallDamageCountsUntilASecondOnTheGround()
        {
            var slayer = Ready();
            bool Ignores() => (slayer.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0;
            // Fall damage is ignored after the spawn.
            Assert.True(Ignores());
            // A teleport 5 m up clears the flag at the next tick.
            Game.Teleport(new Vector3(0f, 5f, 0f));
            Game.Tick();
            Assert.False(Ignores());
            TickUntil(() => slayer.characterMotor.isGrounded);
            // The flag returns about a second after landing, within a tick either way.
            Assert.InRange(TickUntil(Ignores), 0.98f, 1.02f);
        }
    }
}
