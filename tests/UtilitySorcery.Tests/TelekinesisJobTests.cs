/*
 * Tests telekinesis in two ways: whole casts in a simulated world, and the state classes on their
 * own. Awakened writes the character's progression and concentration straight into the save. The
 * helpers below then drive each cast with key presses, holds and aim changes. Each helper runs a
 * fixed number of frames, so the item and its network lease have moved on before the test asserts.
 * Phase reports an item's state by reading the lease tied to the item's ZDO id. The last four
 * tests check the phase rules, impact order, per-peer request order and the reservation book, with
 * no world.
 */
using System;
using System.Linq;
using System.Reflection;
using ElbeTec.Abilities;
using ElbeTec.Abilities.Telekinesis;
using ElbeTec.Concentration;
using ElbeTec.Progression;
using UnityEngine;
using Xunit;

namespace UtilitySorcery.Tests
{
    /// <summary>Jobs 11-13 and 16: telekinesis, quick throw, suspension and item locks.</summary>
    public class TelekinesisJobTests
    {
        /// <summary>
        /// The world with an awakened character holding telekinesis in slot 1, the given modifiers
        /// learned and on, and full concentration, written through the save's own rules (the
        /// awakening and the trance that would do it are other jobs).
        /// </summary>
        private static TestWorld Awakened(int capacityUpgrades, params string[] modifiers)
        {
            var world = new TestWorld();
            // The store is read from the awakening service's private field, so the test writes
            // through the same persistence the service itself uses.
            var persistence = (SorceryPersistence)typeof(SorceryAwakeningService)
                .GetField("persistence", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SorceryAwakeningService.Current);
            // Concentration is stored as 20 plus the upgrade count, so Awakened(10, ...) stores
            // 30, the maximum the suspension test expects back whenever nothing is parked.
            world.Player.m_customData[ConcentrationService.SaveKey] = ConcentrationService.Encode(20f + capacityUpgrades);
            // The lambda returns the combined result of every step, so a progression rule that
            // refuses any step fails the setup here instead of later in the test.
            Assert.True(persistence.Update(world.Player, data =>
            {
                data.capacityUpgrades = capacityUpgrades;
                // The && chain stops at the first refusal, so nothing is learned or assigned
                // without the first awakening.
                bool ok = SorceryProgression.FirstAwakening(data) && SorceryProgression.Learn(data, "telekinesis") &&
                    SorceryProgression.Assign(data, 1, "telekinesis");
                // The &= still runs each modifier after an earlier one has failed, and any single
                // failure leaves ok false.
                foreach (string modifier in modifiers)
                    ok &= SorceryProgression.LearnModifier(data, "telekinesis", modifier) &&
                        SorceryProgression.SetParameter(data, "telekinesis", modifier, true);
                return ok;
            }));
            world.Frames(15);
            return world;
        }

        /// <summary>Aims at the point; the camera follows at the end of the frame.</summary>
        private static void Look(TestWorld world, Vector3 point)
        {
            // The direction is measured from the eye rather than the body, so the aim passes
            // through the point itself.
            world.Player.SetLookDir(point - world.Player.m_eye.position);
            world.Frames(2);
        }

        private static void Press(TestWorld world, KeyCode key, int frames)
        {
            UnityEngine.Input.Press(key);
            world.Frames(frames);
        }

        /// <summary>Holds a key past the 0.7 s hold threshold.</summary>
        private static void Hold(TestWorld world, KeyCode key)
        {
            // Fifty held frames cross the hold threshold, and the twenty frames after the release
            // let the held action finish before the next step.
            UnityEngine.Input.Hold(key, true);
            world.Frames(50);
            UnityEngine.Input.Hold(key, false);
            world.Frames(20);
        }

        /// <summary>Grabs the item with the cast and lifts it to the point.</summary>
        internal static void Grab(TestWorld world, ItemDrop item, Vector3 point)
        {
            // The cast needs the item under the aim when G is pressed. The new aim and the 100
            // frames then let the item travel to the point.
            Look(world, item.transform.position);
            Press(world, KeyCode.G, 10);
            Look(world, point);
            world.Frames(100);
        }

        /// <summary>Aims the held item at the point, lets it follow and throws it.</summary>
        internal static void Throw(TestWorld world, Vector3 point)
        {
            Look(world, point);
            // Fifty frames let the item settle on the new aim before E launches it, so the throw
            // leaves along that line.
            world.Frames(50);
            Press(world, KeyCode.E, 3);
        }

        /// <summary>
        /// This takes the last lease for the item in the collection's order, since one item can
        /// collect several leases over a test. With no lease it gives null, which is why the result
        /// is nullable.
        /// </summary>
        private static TelekinesisPhase? Phase(ItemDrop item) => TelekinesisNetworkManager.Current.Leases.Values
            .LastOrDefault(lease => lease.Object == item.GetComponent<ZNetView>().GetZDO().m_uid)?.Phase;

        [Fact]
        public void GrabbedStoneFollowsTheAimTheWheelMovesItAndThrownItHurtsTheDeer()
        {
            using var world = Awakened(0);
            Transform stone = world.World.Stone.transform;
            Character deer = world.World.Deer;
            Grab(world, world.World.Stone, new Vector3(0f, 3f, 4f));
            Assert.Equal(TelekinesisPhase.Held, Phase(world.World.Stone));
            Assert.True(stone.position.y > 2.5f, "lifted to the aim: " + stone.position);
            float held = Vector3.Distance(world.Player.m_eye.position, stone.position);
            // A negative scroll pushes the held item farther out, and the assertion below asks for
            // at least half a metre more.
            UnityEngine.Input.Scroll(-1f);
            world.Frames(100);
            Assert.True(Vector3.Distance(world.Player.m_eye.position, stone.position) > held + 0.5f);
            float health = deer.GetHealth();
            Throw(world, deer.transform.position + Vector3.up);
            // The 47 frames give the stone time to fly the distance and hit before the deer's
            // health is read.
            world.Frames(47);
            Assert.True(deer.GetHealth() < health, world.Output);
        }

        [Fact]
        public void HoldingUseFlingsTheNearestItemAndWithNothingNearTheBottomRightInventoryItem()
        {
            using var world = Awakened(0, "quickThrow");
            Character deer = world.World.Deer;
            float health = deer.GetHealth();
            Look(world, deer.transform.position + Vector3.up * 1.5f);
            // With quickThrow learned and nothing held, holding G flings the nearest loose item,
            // here the wood, along the aim at the deer.
            Hold(world, KeyCode.G);
            world.Frames(30);
            Assert.True(world.World.Wood.transform.position.z > 10f, "the wood flew at the deer: " + world.World.Wood.transform.position);
            Assert.True(deer.GetHealth() < health, world.Output);

            // From a stack one stone flies and the rest stays; the last one leaves its cell and flies as it is.
            Inventory inventory = world.Player.GetInventory();
            ItemDrop.ItemData stones = world.World.Stone.m_itemData.Clone();
            stones.m_stack = 2;
            // The stack of two goes into cell (7,3), the inventory item that the test's name calls
            // bottom right.
            Assert.True(inventory.AddItem(stones, new Vector2i(7, 3)));
            // Standing 20 m back and aiming toward -z leaves no world item close by, so the hold
            // has to fall back on the inventory.
            world.Player.transform.position = new Vector3(0f, 0f, -20f);
            Look(world, new Vector3(0f, 1.5f, -30f));
            world.Frames(5);
            float Thrown()
            {
                Hold(world, KeyCode.G);
                // The throws travel toward negative z, so farthest starts at 0 and Math.Min keeps
                // the lowest z any stone reaches. The checks below ask for a value under -25.
                float farthest = 0f;
                for (int frame = 0; frame < 40; frame++)
                {
                    world.Frames(1);
                    foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                        if (drop.name.StartsWith("Stone")) farthest = Math.Min(farthest, drop.transform.position.z);
                }
                return farthest;
            }
            float first = Thrown();
            // One stone leaves the stack of two, so one stays in the cell. The second throw then
            // empties the cell.
            Assert.Equal(1, inventory.GetItemAt(7, 3).m_stack);
            Assert.True(first < -25f, "a stone flew along the aim: " + first);
            float last = Thrown();
            Assert.Null(inventory.GetItemAt(7, 3));
            Assert.True(last < -25f, "the last stone flew along the aim: " + last);
        }

        [Fact]
        public void HoldingDuringAHoldParksTheStoneWhichFollowsTheCasterUntilReclaimedOrReleased()
        {
            using var world = Awakened(10, "suspension");
            ItemDrop stone = world.World.Stone;
            var controller = world.Player.GetComponent<AbilityController>();
            ConcentrationPool pool = ConcentrationService.Current.Get(world.Player);
            Grab(world, stone, new Vector3(0f, 3f, 4f));
            Hold(world, KeyCode.G);
            // A hold during a hold parks the stone and ends the session. While it is parked, the
            // available maximum drops from 30 to 10.
            Assert.Null(controller.ActiveSession);
            Assert.Equal(TelekinesisPhase.Suspended, Phase(stone));
            Assert.Equal(10f, pool.AvailableMaximum, 1);

            // The parked stone keeps its place relative to the caster, so a 3 m step along x
            // carries it to x = 3 while it stays in the air.
            world.Player.transform.position = new Vector3(3f, 0f, 0f);
            world.Frames(100);
            Assert.Equal(3f, stone.transform.position.x, 1);
            Assert.True(stone.transform.position.y > 2.5f);

            Look(world, stone.transform.position);
            // A short press while aiming at the parked stone reclaims it into a new session and
            // gives the full 30 back.
            Press(world, KeyCode.G, 30);
            Assert.IsType<TelekinesisSession>(controller.ActiveSession);
            Assert.Equal(TelekinesisPhase.Held, Phase(stone));
            Assert.Equal(30f, pool.AvailableMaximum, 1);

            Hold(world, KeyCode.G);
            Assert.Equal(TelekinesisPhase.Suspended, Phase(stone));
            // A hold while aiming at an already parked stone releases it instead. It falls, and
            // the maximum stays at 30.
            Look(world, stone.transform.position);
            Hold(world, KeyCode.G);
            world.Frames(50);
            Assert.Equal(TelekinesisPhase.Released, Phase(stone));
            Assert.True(stone.transform.position.y < 0.5f, "released, it fell: " + stone.transform.position);
            Assert.Equal(30f, pool.AvailableMaximum, 1);

            // Parked again after a walk of over 20 m with nothing parked, it stays parked.
            world.Player.transform.position = new Vector3(3f, 0f, 25f);
            // The player and stone are moved 25 m away, past the 20 m walk the comment above
            // describes, before the stone is parked again.
            stone.transform.position = new Vector3(3f, 0.5f, 28f);
            world.Frames(30);
            Grab(world, stone, new Vector3(3f, 3f, 29f));
            Hold(world, KeyCode.G);
            world.Frames(30);
            Assert.Equal(TelekinesisPhase.Suspended, Phase(stone));
        }

        [Fact]
        public void ASuspendedItemCannotBePickedUp()
        {
            using var world = Awakened(10, "suspension");
            ItemDrop stone = world.World.Stone;
            Grab(world, stone, new Vector3(0f, 2.5f, 3f));
            Hold(world, KeyCode.G);
            Assert.Equal(TelekinesisPhase.Suspended, Phase(stone));
            Look(world, stone.transform.position);
            // The hover check shows that E really targets the stone, so the empty inventory proves
            // the pickup was refused.
            Assert.Equal(stone.gameObject, world.Player.GetHoverObject());
            Press(world, KeyCode.E, 5);
            Assert.True(stone);
            Assert.Empty(world.Player.GetInventory().GetAllItems());
        }

        /// <summary>A live lease locks its item: no pickup, no merging either way, no despawn; a released one does not.</summary>
        [Theory]
        [InlineData(TelekinesisPhase.Launched, true)]
        [InlineData(TelekinesisPhase.Released, false)]
        public void ALeasedItemIsNeitherPickedUpNorStackedNorDespawned(TelekinesisPhase phase, bool locked)
        {
            using var world = new TestWorld();
            ItemDrop stone = world.World.Stone;
            world.Frames(30);
            // The lease is written straight into the manager without any cast. Only its phase
            // differs between the two cases.
            TelekinesisNetworkManager.Current.Leases["lock"] = new TelekinesisLease
                { Id = "lock", Object = stone.GetComponent<ZNetView>().GetZDO().m_uid, Phase = phase, Updated = Time.realtimeSinceStartup };
            ItemDrop neighbour = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), stone.transform.position + Vector3.right, Quaternion.identity)
                .GetComponent<ItemDrop>();
            world.Frames(2);
            // SlowUpdate is called on both drops directly, so the merge check runs now instead of
            // on the game's own schedule.
            neighbour.SlowUpdate();
            stone.SlowUpdate();
            world.Frames(2);
            // Unlocked, the stone merges into its neighbour, which then holds 2 while the stone is
            // destroyed. Locked, each keeps a stack of 1.
            Assert.Equal(locked ? 1 : 2, neighbour.m_itemData.m_stack);
            Assert.Equal(locked, (bool)stone);
            if (!locked) return;
            Assert.Equal(1, stone.m_itemData.m_stack);
            Assert.False(world.Player.Pickup(stone.gameObject, false, false));
            // Backdating the spawn time by 4000 s makes TimedDestruction treat the stone as
            // expired, so only the lock can keep it alive.
            typeof(ItemDrop).GetField("m_spawnTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(stone, Time.time - 4000f);
            stone.TimedDestruction();
            world.Frames(2);
            Assert.True(stone);
        }

        /// <summary>Each path of transitions is allowed up to its last step, whose outcome is given.</summary>
        [Theory]
        [InlineData("Held Launching Launched Settling Released", true)]
        [InlineData("Held Suspended Held Preparing Launching", true)]
        [InlineData("Launching", false)]
        [InlineData("Held Launched", false)]
        [InlineData("Held Suspended Launching", false)]
        [InlineData("Held Preparing Suspended", false)]
        [InlineData("Released Held", false)]
        [InlineData("Held Released Released", false)]
        public void LeasePhasesMoveOnlyAlongTheFlight(string path, bool lastAllowed)
        {
            var state = new TelekinesisNetworkState();
            string[] steps = path.Split(' ');
            // Every step before the last must be accepted, and the step's name is the failure
            // message.
            for (int i = 0; i < steps.Length - 1; i++) Assert.True(state.Transition(Enum.Parse<TelekinesisPhase>(steps[i])), steps[i]);
            // For "Held Suspended Launching", Held and Suspended are accepted, and Launching
            // straight from Suspended is refused.
            Assert.Equal(lastAllowed, state.Transition(Enum.Parse<TelekinesisPhase>(steps[^1])));
        }

        [Fact]
        public void ImpactsCountOnlyInFlightAndTheirSequenceNeverGoesBack()
        {
            var state = new TelekinesisNetworkState();
            state.Transition(TelekinesisPhase.Held);
            // Impacts are refused while the item is only held. After Launching, a repeat of 5 is
            // accepted, and 3 or 0 below it are refused.
            Assert.False(state.AcceptImpact(1));
            state.Transition(TelekinesisPhase.Launching);
            Assert.True(state.AcceptImpact(5));
            Assert.True(state.AcceptImpact(5));
            Assert.False(state.AcceptImpact(3));
            Assert.False(state.AcceptImpact(0));
        }

        [Fact]
        public void RequestOrdersRiseStrictlyPerPeer()
        {
            var orders = new TelekinesisRequestOrder();
            // An order of 0 is refused even as a peer's first. Each peer keeps its own sequence,
            // which is why peer 2 can still start at 1.
            Assert.False(orders.Accept(1L, 0L));
            Assert.True(orders.Accept(1L, 2L));
            Assert.False(orders.Accept(1L, 2L));
            Assert.False(orders.Accept(1L, 1L));
            Assert.True(orders.Accept(2L, 1L));
            Assert.True(orders.Accept(1L, 3L));
        }

        [Fact]
        public void ReservationsKeepOneLeasePerObjectAndOneActiveLeasePerPlayer()
        {
            var book = new TelekinesisReservationBook();
            Assert.True(book.Reserve(1L, "stone", "a"));
            // One object takes one lease, and player 1 cannot hold a second object while "a" is
            // active.
            Assert.False(book.Reserve(2L, "stone", "b"));
            Assert.False(book.Reserve(1L, "wood", "c"));
            // Suspended: the player slot is given up, the object kept.
            book.ReleasePlayer(1L, "a");
            Assert.True(book.Reserve(1L, "wood", "c"));
            Assert.False(book.ResumePlayer(1L, "stone", "a"));
            // Retargeting onto the stone, which "a" still holds, is refused. Retargeting to a free
            // object works.
            Assert.False(book.Retarget("wood", "stone", "c"));
            Assert.True(book.Retarget("wood", "split", "c"));
            book.Release(1L, "split", "c");
            Assert.True(book.ResumePlayer(1L, "stone", "a"));
            // A release by "b", which never held the stone, leaves it with "a", so player 2 is
            // still refused until "a" releases it.
            book.Release(2L, "stone", "b");
            Assert.False(book.Reserve(2L, "stone", "b"));
            book.Release(1L, "stone", "a");
            Assert.True(book.Reserve(2L, "stone", "b"));
        }
    }
}
