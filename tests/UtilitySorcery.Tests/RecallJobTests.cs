/*
 * Plays a thrown spear's recall and an impulse-boosted bow shot in a test world. It then checks
 * the rule types behind them: shot classification, a payment taken at most once with a refund, the
 * recall phase order, a drop attempted once, a lease marker bound to one object and time, the
 * concentration reserve and a transfer with three outcomes. The world tests learn the ability
 * through the plug-in's own non-public save service by reflection. They equip items by hotbar key
 * and step frames while watching for new objects and ZDO values. At the end, each fails if its
 * output matches the recall, impulse or weapon launch error pattern.
 */
using System;
using System.Linq;
using System.Reflection;
using ElbeTec.Abilities.Telekinesis;
using ElbeTec.Progression;
using UnityEngine;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>Jobs 14 (recall of a thrown spear) and 15 (impulse on projectile shots), and the rules they rest on.</summary>
    public class RecallJobTests
    {
        /// <summary>
        /// Prefix of the plug-in's values on a ZDO; the concentration keys follow it.
        /// </summary>
        private const string Zdo = "torrorex.utilitysorcery.zdo.";
        /// <summary>
        /// Matches a logged error or warning from the recall, impulse or weapon launch code, or a
        /// frame exception. Each world test checks its whole output against it.
        /// </summary>
        private const string Failure = @"\[(Error|Warning): Utility Sorcery\] (Recall|Impulse|Weapon launch)|\[Frame exception\]";

        /// <summary>
        /// The trance's part, through the plug-in's own save service: the first awakening, telekinesis learned
        /// and slotted, and the modifiers learned and switched on.
        /// </summary>
        private static void Learn(Player player, string modifier)
        {
            // The service type, its static Current property and its progression field are not
            // public, so they are reached by reflection. A rename makes this helper fail at run
            // time, not at compile time.
            var recall = typeof(RecallRules).Assembly.GetType("ElbeTec.Abilities.Telekinesis.RecallService");
            object service = recall.GetProperty("Current", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var persistence = (SorceryPersistence)recall.GetField("progression", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            // The steps are joined with &&, so the first one that returns false skips the rest and
            // the change returns false.
            Func<PlayerSorceryData, bool> change = data => SorceryProgression.FirstAwakening(data) && SorceryProgression.Learn(data, "telekinesis") &&
                SorceryProgression.Assign(data, 1, "telekinesis") && SorceryProgression.LearnModifier(data, "telekinesis", modifier) &&
                SorceryProgression.SetParameter(data, "telekinesis", modifier, true);
            // Update is non-public as well. It is invoked to apply the change to this player, and
            // the test requires it to report true.
            Assert.True((bool)typeof(SorceryPersistence).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(persistence, new object[] { player, change }));
        }

        /// <summary>Puts the item in the top row and uses it with its hotbar key.</summary>
        private static void Equip(TestWorld world, string prefab, int count = 1)
        {
            // The item's grid column picks the key: column 0 presses Alpha1 and column 2 presses
            // Alpha3.
            var item = world.Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), count);
            UnityEngine.Input.Press(KeyCode.Alpha1 + item.m_gridPos.x);
            // Two frames let the key press be read and the item equipped.
            world.Frames(2);
            Assert.True(item.m_equipped);
        }

        private static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        [Fact]
        public void ThrownSpearFliesBackToTheHandAndIsEquipped()
        {
            using var world = new TestWorld();
            var player = world.Player;
            Learn(player, "recall");
            Equip(world, "SpearFlint");
            world.Frames(15);
            var record = player.GetComponent<ZNetView>().GetZDO();
            // With no capacity upgrades the maximum is 20, and the recall reserve holds 4 of it.
            Assert.Equal(20f, record.GetFloat(Zdo + "concentration.maximum"));
            Assert.Equal(4f, record.GetFloat(Zdo + "concentration.reserved"));
            // Particles named recallOrb must exist before any throw.
            Assert.True(TranceJobTests.Particles("recallOrb") > 0);

            // Aims from the eye toward a point 8 m along the z axis.
            player.SetLookDir(new Vector3(0f, 0f, 8f) - player.m_eye.position);
            // Drops already present are noted, so the spear can be found as the one new drop.
            var earlier = All<ItemDrop>();
            UnityEngine.Input.Press(KeyCode.Mouse2);
            world.Frames(20);
            Assert.Null(player.RightItem);
            Assert.Equal(0, player.GetInventory().NrOfItems());
            ItemDrop landed = null;
            // Waits up to 200 frames for a new ItemDrop. The loop stops as soon as one exists,
            // because a Unity object converts to true while it is alive.
            for (int frame = 0; frame < 200 && !landed; frame++, world.Frames(1)) landed = All<ItemDrop>().Except(earlier).FirstOrDefault();
            Assert.True(landed, "the spear never landed");
            bool visual = false, hand = false;
            // Runs until the landed drop is destroyed, for up to 300 frames, and notes whether the
            // return visual and the hand particles were ever seen.
            for (int frame = 0; frame < 300 && landed; frame++, world.Frames(1))
            {
                visual |= landed.GetComponents<MonoBehaviour>().Any(component => component.GetType().Name == "RecallItemVfx");
                hand |= TranceJobTests.Particles("RecallRightHandParticles") > 0;
            }

            // A destroyed Unity object converts to false, so this holds once the drop has been
            // taken back.
            Assert.False(landed, "the spear never came back");
            Assert.True(visual, "the return visual was not announced");
            Assert.True(hand, "the hand's particles were not made");
            Assert.Equal("$item_spear_flint", player.RightItem?.m_shared.m_name);
            // The spear must be the only inventory item and the same object as the one in the
            // right hand.
            Assert.Same(player.RightItem, player.GetInventory().GetAllItems().Single());
            Assert.DoesNotMatch(Failure, world.Output);
        }

        [Fact]
        public void BowShotIsBoostedOnlyWithConcentrationForItsCost()
        {
            using var world = new TestWorld();
            var player = world.Player;
            Learn(player, "impulse");
            Equip(world, "Bow");
            Equip(world, "ArrowWood", 20);
            var record = player.GetComponent<ZNetView>().GetZDO();
            var target = All<WearNTear>().Single(piece => piece.name.StartsWith("ArcheryTarget")).GetComponent<ZNetView>().GetZDO();
            player.SetLookDir(new Vector3(-15f, 1f, 0f) - player.m_eye.position);
            (float speed, float damage, float spent) Shoot()
            {
                // Records the target's health, read as 1000 when its ZDO holds none, and the pool
                // value before the shot.
                float health = target.GetFloat(ZDOVars.s_health, 1000f), before = record.GetFloat(Zdo + "concentration.current");
                var earlier = All<Projectile>();
                UnityEngine.Input.Press(KeyCode.Mouse0);
                Projectile arrow = null;
                // Allows up to 30 frames for exactly one new projectile; SingleOrDefault throws if
                // two appear at once.
                for (int frame = 0; frame < 30 && !arrow; frame++, world.Frames(1)) arrow = All<Projectile>().Except(earlier).SingleOrDefault();
                float speed = arrow.GetVelocity().magnitude;
                // Forty frames give the arrow time to hit before health and pool are read again.
                world.Frames(40);
                return (speed, health - target.GetFloat(ZDOVars.s_health, 1000f), before - record.GetFloat(Zdo + "concentration.current"));
            }

            // Fresh from the awakening the pool is empty: a plain shot, nothing spent.
            var plain = Shoot();
            Assert.InRange(plain.speed, 39f, 41f);
            Assert.Equal(30f, plain.damage, 3);
            // A negative spend means the pool rose during the shot, so nothing was taken.
            Assert.True(plain.spent < 0f);

            // Two hundred frames let the pool refill enough to pay for the impulse.
            world.Frames(200);
            var boosted = Shoot();
            // The boosted shot flies at about 44 instead of 40 and deals 33 instead of 30, a tenth
            // more on both, with 1.5 to 3 taken from the pool.
            Assert.InRange(boosted.speed, 43f, 45f);
            Assert.Equal(33f, boosted.damage, 3);
            Assert.InRange(boosted.spent, 1.5f, 3f);
            Assert.DoesNotMatch(Failure, world.Output);
        }

        [Theory]
        [InlineData(true, Attack.AttackType.Projectile, Skills.SkillType.Spears, 0f, Projectile.ProjectileType.Spear, false, ImpulseRejection.None)]
        [InlineData(false, Attack.AttackType.Projectile, Skills.SkillType.Bows, 0f, Projectile.ProjectileType.Arrow, false, ImpulseRejection.UnconfirmedSource)]
        [InlineData(true, Attack.AttackType.Horizontal, Skills.SkillType.Spears, 0f, Projectile.ProjectileType.Spear, false, ImpulseRejection.UnconfirmedSource)]
        [InlineData(true, Attack.AttackType.Projectile, Skills.SkillType.ElementalMagic, 0f, Projectile.ProjectileType.Magic, false, ImpulseRejection.Magic)]
        [InlineData(true, Attack.AttackType.Projectile, Skills.SkillType.Bows, float.NaN, Projectile.ProjectileType.Arrow, false, ImpulseRejection.Magic)]
        [InlineData(true, Attack.AttackType.Projectile, Skills.SkillType.Bows, 0f, Projectile.ProjectileType.Arrow, true, ImpulseRejection.AreaEffect)]
        [InlineData(true, Attack.AttackType.Projectile, Skills.SkillType.Bows, 0f, Projectile.ProjectileType.Ooze, false, ImpulseRejection.UnsupportedCategory)]
        public void ImpulseTakesOnlyDirectPhysicalWeaponShots(bool direct, Attack.AttackType attack, Skills.SkillType skill, float eitr,
            Projectile.ProjectileType category, bool area, ImpulseRejection expected)
        {
            // The second argument is true and the skill is passed twice in every case. The cases
            // vary the direct flag, attack type, skill, eitr value, projectile category and area
            // flag; for example, a NaN eitr on a bow shot is classed as Magic.
            Assert.Equal(expected, ImpulseRules.Classify(direct, true, attack, skill, skill, eitr, category, area));
        }

        [Fact]
        public void ImpulsePaymentChargesOnceAndRefundsWhatItTook()
        {
            float balance = 2f; bool boosted = false;
            ImpulsePayment payment = new();
            // Each call asks for a cost of 3. The debit removes take, which may differ from the
            // cost, the refund adds back the amount it is given, and the last callback clears the
            // boost.
            bool Pay(float take, Action apply) => payment.TryApply(3f, () => balance, _ => balance -= take, amount => balance += amount, apply, () => boosted = false);
            // A balance of 2 is below the cost, so nothing is charged.
            Assert.False(Pay(3f, () => boosted = true));
            Assert.Equal(2f, balance);

            balance = 10f;
            Assert.False(Pay(1f, () => boosted = true)); // the pool took less than the cost
            Assert.Equal(10f, balance);
            // When the boost itself throws, the exception passes out of TryApply, and the balance
            // stays at 10 with no boost left on.
            Assert.Throws<InvalidOperationException>(() => Pay(3f, () => throw new InvalidOperationException()));
            Assert.Equal(10f, balance);
            Assert.False(boosted);

            // A full charge of 3 leaves 7. The same payment then refuses a second charge, so one
            // payment pays at most once.
            Assert.True(Pay(3f, () => boosted = true));
            Assert.Equal(7f, balance);
            Assert.False(Pay(3f, () => boosted = true));
            Assert.Equal(7f, balance);
        }

        [Theory]
        [InlineData(new[] { RecallPhase.Landed, RecallPhase.Returning, RecallPhase.Recovered }, true)]
        [InlineData(new[] { RecallPhase.Returning }, false)]
        [InlineData(new[] { RecallPhase.Landed, RecallPhase.Recovered }, false)]
        [InlineData(new[] { RecallPhase.Landed, RecallPhase.Cancelled, RecallPhase.Returning }, false)]
        [InlineData(new[] { RecallPhase.Landed, RecallPhase.Returning, RecallPhase.Recovered, RecallPhase.Cancelled }, false)]
        public void RecallPhasesOnlyAdvanceInOrder(RecallPhase[] steps, bool allAccepted)
        {
            var state = new RecallState();
            // All stops at the first refused step. Only Landed, Returning, Recovered in that order
            // is fully accepted; starting at Returning, skipping Returning, passing through
            // Cancelled or adding Cancelled after Recovered is not.
            Assert.Equal(allAccepted, steps.All(step => state.MoveTo(step)));
        }

        [Fact]
        public void ADropIsAttemptedOnceAndCancelsAShotThatDidNotLand()
        {
            var state = new RecallState();
            int created = 0, released = 0;
            // The landing callback does nothing here, so the shot never lands: the attempt creates
            // once, releases once and leaves the state Cancelled. A second call on the same state
            // returns 0 and creates nothing more.
            Assert.Equal(1, RecallDropAttempt.Execute(state, () => ++created, _ => { }, () => released++, _ => { }));
            Assert.Equal(RecallPhase.Cancelled, state.Phase);
            Assert.Equal(0, RecallDropAttempt.Execute(state, () => ++created, _ => { }, () => released++, _ => { }));
            Assert.Equal((1, 1), (created, released));

            var landing = new RecallState();
            // When the callback moves the state to Landed, the attempt leaves it Landed instead of
            // cancelling.
            RecallDropAttempt.Execute(landing, () => 1, _ => landing.MoveTo(RecallPhase.Landed), () => { }, _ => { });
            Assert.Equal(RecallPhase.Landed, landing.Phase);
        }

        [Fact]
        public void LeaseMarkerRoundTripsAndHoldsOnlyForItsObjectAndAShortTime()
        {
            var id = new ZDOID(-42L, 7u);
            long now = 1_000_000_000L, second = TimeSpan.FromSeconds(1).Ticks;
            // The marker expires six seconds after now.
            var marker = new RecallLeaseMarker(Guid.NewGuid(), id, new ZDOID(5L, 9u), 5L, 123, RecallObjectKind.ReturningItem, now + 6 * second);
            Assert.True(RecallLeaseMarker.TryParse(marker.Encode(), out var read));
            Assert.Equal(marker, read);
            // Binding holds at now for the same id and the same long and int values. A different
            // ZDOID, another long, the expiry itself or three seconds before now all fail.
            Assert.True(read.BoundTo(id, 5L, 123, now));
            Assert.False(read.BoundTo(new ZDOID(-42L, 8u), 5L, 123, now));
            Assert.False(read.BoundTo(id, 6L, 123, now));
            Assert.False(read.BoundTo(id, 5L, 123, now + 6 * second));
            Assert.False(read.BoundTo(id, 5L, 123, now - 3 * second));
            // Changing the encoded "|3|" to "|4|" must make parsing fail.
            Assert.False(RecallLeaseMarker.TryParse(marker.Encode().Replace("|3|", "|4|"), out _));
        }

        [Theory]
        [InlineData(20f, 4f, true, 16f, true)]
        [InlineData(20f, 4f, false, 20f, false)]
        [InlineData(3f, 4f, true, 3f, false)]
        [InlineData(20f, float.NaN, true, 20f, false)]
        public void RecallReserveLowersTheMaximumOnlyWhenItFits(float maximum, float reserve, bool enabled, float expected, bool held)
        {
            // A maximum of 20 with a reserve of 4 gives 16 and reports the reserve held. A
            // disabled reserve, a maximum of 3 below the reserve or a NaN reserve keeps the
            // maximum and reports it not held.
            Assert.Equal(expected, RecallRules.Reserve(maximum, reserve, enabled, out bool available));
            Assert.Equal(held, available);
        }

        [Theory]
        [InlineData(true, true, "finish")]
        [InlineData(false, false, "restore")]
        [InlineData(null, false, "uncertain")]
        public void RecallTransferFinishesRestoresOrKeepsTheReceipt(bool? inserted, bool containsOriginal, string outcome)
        {
            string done = "";
            // The outcome follows the insert callback: true with the original present finishes,
            // false with it absent restores, and an exception leaves the receipt uncertain. Only
            // finishing returns true, and each case runs exactly one of the three actions.
            bool result = RecallTransferTransaction.Execute(() => { },
                () => inserted ?? throw new InvalidOperationException(), () => containsOriginal,
                () => done += "restore", () => done += "finish", _ => { }, () => done += "uncertain");
            Assert.Equal(outcome == "finish", result);
            Assert.Equal(outcome, done);
        }
    }
}
