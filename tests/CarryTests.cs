/*
 * Drives the carry feature through key holds and taps in a World and checks what it exposes: who
 * carries whom by view id, where passengers end up, their collider and tumble state, and the
 * labels of the bars drawn each frame. Every test starts from Pair and disposes that World when
 * done; extra avatars are spawned with a distance where placement matters. View ids in the
 * assertions are the spawn number times 1000 plus one, so 1001 is Alice, 2001 Bob and 4001 the
 * fourth avatar.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LordaBex.Tests
{
    /// <summary>Jobs 5 to 10 and 15, offline: the local avatar is Alice (view 1001), the others are spawned beside her.</summary>
    public class CarryTests
    {
        /// <summary>
        /// Positions come out of float sums and trigonometry, so they are compared within 1 cm
        /// rather than exactly, and a failure prints both vectors.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"expected {expected}, got {actual}");

        /// <summary>
        /// Bob is the one given to Look, so a bare E or R in a test acts on him; the World is
        /// returned undisposed and each caller disposes it with a using block.
        /// </summary>
        private static (World, PlayerAvatar, PlayerAvatar) Pair()
        {
            var world = new World().Load();
            PlayerAvatar alice = world.Spawn(1, "Alice");
            PlayerAvatar bob = world.Spawn(2, "Bob");
            world.Look(bob);
            return (world, alice, bob);
        }

        [Fact]
        public void HoldingEOnATeammateCarriesAndPosesItEveryFrame()
        {
            var (world, alice, bob) = Pair();
            using (world)
            {
                // 0.7 s is past the point where a hold completes: the switching test shows that
                // 0.65 s of one key is enough and 0.4 s is not.
                world.Hold(KeyCode.E, 0.7f);
                Assert.Equal(1001, world.CarrierOf(bob));
                // With the default Carry Height of 2.3 a lone passenger is expected exactly 2.3 m
                // above the carrier, with no forward or side offset.
                Near(alice.transform.position + Vector3.up * 2.3f, bob.transform.position);
                Assert.True(bob.isTumbling);
                Collider bobBody = bob.GetComponent<Collider>();
                Assert.True(bobBody.isTrigger);
                Assert.True(Physics.GetIgnoreCollision(alice.GetComponent<Collider>(), bobBody));

                // Moving Alice 3 m along x and running one step must bring Bob along in that same
                // step, which fails if the pose is only set when the carry starts.
                alice.transform.position += new Vector3(3f, 0f, 0f);
                world.Step();
                Near(alice.transform.position + Vector3.up * 2.3f, bob.transform.position);
            }
        }

        [Fact]
        public void HoldingROnATeammateSwapsTheRoles()
        {
            var (world, alice, bob) = Pair();
            using (world)
            {
                world.Hold(KeyCode.R, 0.7f);
                // R reverses the roles: the local Alice becomes the passenger of Bob's view 2001.
                Assert.Equal(2001, world.CarrierOf(alice));
                Assert.True(world.Runtime.IsPassengerLocal());
                Near(bob.transform.position + Vector3.up * 2.3f, alice.transform.position);
            }
        }

        [Fact]
        public void HoldingEWithNobodyInViewLandsEveryPassengerBehindOnTheFloor()
        {
            var (world, alice, bob) = Pair();
            using (world)
            {
                PlayerAvatar carol = world.Spawn(3, "Carol");
                world.Hold(KeyCode.X, 0.7f);
                Assert.Equal(2, world.Runtime.GetMyCarriedTargets().Count);

                world.Hold(KeyCode.E, 0.7f);
                Assert.Empty(world.Runtime.ActiveCarries);
                // Bob drops first, at -35 degrees of the two-passenger fan; Carol, then alone, straight behind.
                float a = -35f * Mathf.Deg2Rad;
                // Worked through: sin(-35°) is -0.574 and cos(-35°) is 0.819, so Bob is expected
                // near (-0.516, 0.05, -0.737), 0.9 m from Alice at the origin, while Carol,
                // dropped alone, lands only 0.8 m behind.
                Near(new Vector3(Mathf.Sin(a) * 0.9f, 0.05f, -Mathf.Cos(a) * 0.9f), bob.transform.position);
                Near(new Vector3(0f, 0.05f, -0.8f), carol.transform.position);
                Assert.False(bob.GetComponent<Collider>().isTrigger);
                Assert.False(bob.isTumbling);
            }
        }

        [Fact]
        public void PassengerGetsOffByHoldingEOrByJumping()
        {
            var (world, alice, bob) = Pair();
            using (world)
            {
                world.Hold(KeyCode.R, 0.7f);
                Assert.Equal(2001, world.CarrierOf(alice));
                world.Hold(KeyCode.E, 0.7f);
                Assert.Null(world.CarrierOf(alice));
                // Getting off with E is expected to put Alice 1.2 m along +z and just above the
                // floor, not behind as a carrier's release does.
                Near(new Vector3(0f, 0.05f, 1.2f), alice.transform.position);

                world.Look(bob);
                world.Hold(KeyCode.R, 0.7f);
                Assert.Equal(2001, world.CarrierOf(alice));
                world.Tap(KeyCode.Space);
                Assert.Null(world.CarrierOf(alice));
                Assert.False(world.Runtime.IsPassengerLocal());
            }
        }

        [Fact]
        public void HoldingXCarriesEveryoneAliveWithinTenMetresThenReleasesAll()
        {
            var (world, alice, bob) = Pair();
            using (world)
            {
                // With distances 5, 9 and 12: Dead is killed, Erin is inside ten metres and Far
                // outside, so only Bob and Erin, views 2001 and 4001, should end up under Alice.
                PlayerAvatar dead = world.Spawn(3, "Dead", 5f);
                PlayerAvatar erin = world.Spawn(4, "Erin", 9f);
                PlayerAvatar far = world.Spawn(5, "Far", 12f);
                GameWorld.Kill(dead);

                world.Hold(KeyCode.X, 0.7f);
                // ActiveCarries maps passenger view to carrier view; only pairs whose carrier is
                // 1001 are kept, and the keys are sorted so the table's order does not matter.
                Assert.Equal(new[] { 2001, 4001 }, world.Runtime.ActiveCarries.Where(kv => kv.Value == 1001).Select(kv => kv.Key).OrderBy(k => k));

                world.Hold(KeyCode.X, 0.7f);
                Assert.Empty(world.Runtime.ActiveCarries);

                // Carrying all again waits out the 3 s cooldown.
                world.Hold(KeyCode.X, 0.7f);
                // Only the 0.7 s of this hold passes after the release, well under the cooldown,
                // so nobody is picked up.
                Assert.Empty(world.Runtime.ActiveCarries);
            }
        }

        /// <summary>
        /// Bob, Carol at 3 m and Dave at 4 m make three passengers, with Carol expected in the
        /// second slot and Alice at the origin. In the 环绕飞行 row Carol sits 0.55 m from Alice's
        /// vertical axis, since 0.4763² + 0.275² = 0.3025 = 0.55²; in the 头顶上 row she is 0.6 m
        /// above the set height.
        /// </summary>
        [Theory]
        [InlineData("背上", "2.3", 0f, 2.3f, -0.52f)]
        [InlineData("头顶上", "2.3", 0f, 2.9f, 0f)]
        [InlineData("环绕飞行", "2.3", -0.4763f, 2.3f, -0.275f)]
        [InlineData("垂直背起", "2.3", 0.5f, 2.3f, 0f)]
        [InlineData("火车队列", "1.5", 0f, 1.5f, -1f)]
        [InlineData("身前怀抱", "2.3", 0.5f, 2.3f, 0.5f)]
        public void EachPositionPlacesTheSecondOfThreePassengers(string position, string height, float x, float y, float z)
        {
            var (world, alice, bob) = Pair();
            using (world)
            {
                world.Set("Carry Position", position);
                world.Set("Carry Height", height);
                PlayerAvatar carol = world.Spawn(3, "Carol", 3f);
                world.Spawn(4, "Dave", 4f);
                world.Hold(KeyCode.X, 0.7f);
                Near(new Vector3(x, y, z), carol.transform.position);
            }
        }

        [Fact]
        public void FullCarrierIsRefused()
        {
            var (world, alice, bob) = Pair();
            using (world)
            {
                // With room for one passenger, the E hold below fills Alice, so Carol, placed at
                // -2 and then put in view, has to be refused.
                world.Set("Max Carry Count", "1");
                world.Hold(KeyCode.E, 0.7f);
                PlayerAvatar carol = world.Spawn(3, "Carol", -2f);
                world.Look(carol);
                // Full, nobody is scanned: E fills the release bar instead of a carry bar.
                Input.SetKey(KeyCode.E, true);
                // 0.4 s is short of a full hold, so letting go and stepping leaves Bob still
                // carried and Carol free.
                world.Seconds(0.4f);
                Assert.Equal(new[] { "Releasing Bob" }, world.Labels);
                Input.SetKey(KeyCode.E, false);
                world.Step();
                Assert.Null(world.CarrierOf(carol));
                Assert.Equal(1001, world.CarrierOf(bob));
            }
        }

        [Fact]
        public void CarryingACarrierHandsItsPassengersOver()
        {
            var (world, alice, bob) = Pair();
            using (world)
            {
                PlayerAvatar carol = world.Spawn(3, "Carol", -2f);
                world.Look(carol);
                world.Hold(KeyCode.E, 0.7f);
                Assert.Equal(1001, world.CarrierOf(carol));

                world.Look(bob);
                world.Hold(KeyCode.R, 0.7f);
                Assert.Equal(2001, world.CarrierOf(alice));
                // Alice's passenger moves with her: Carol's carrier changes from 1001 to 2001, so
                // Bob ends up carrying both.
                Assert.Equal(2001, world.CarrierOf(carol));
            }
        }

        [Fact]
        public void SwitchingBetweenEAndRRestartsTheHold()
        {
            var (world, alice, bob) = Pair();
            using (world)
            {
                Input.SetKey(KeyCode.E, true);
                world.Seconds(0.4f);
                Input.SetKey(KeyCode.E, false);
                Input.SetKey(KeyCode.R, true);
                world.Seconds(0.4f);
                // E for 0.4 s then R for 0.4 s sums to 0.8 s, more than a full hold, yet nothing
                // is carried; only 0.25 s more, 0.65 s of R alone, finishes it, so changing key
                // starts the hold over.
                Assert.Empty(world.Runtime.ActiveCarries);
                Assert.Contains("Requesting carry by Bob", world.Labels);
                world.Seconds(0.25f);
                Input.SetKey(KeyCode.R, false);
                Assert.Equal(2001, world.CarrierOf(alice));
            }
        }

        [Fact]
        public void BarsAreLabelledInTheChosenLanguage()
        {
            var (world, alice, bob) = Pair();
            using (world)
            {
                Input.SetKey(KeyCode.E, true);
                world.Seconds(0.3f);
                Assert.Equal(new[] { "Carrying Bob" }, world.Labels);
                // The second Box drawn this frame must be 160 wide, compared to one decimal place.
                Assert.Equal(160f, GUI.Frame.Where(d => d.Kind == "Box").ElementAt(1).Rect.width, 1);
                Input.SetKey(KeyCode.E, false);
                world.Step();

                // 0.3 s here plus the 0.4 s below makes 0.7 s, enough to finish the carry of Bob
                // before the release check.
                world.Set("Carry Friend Language", "中文");
                Input.SetKey(KeyCode.E, true);
                world.Seconds(0.3f);
                Assert.Equal(new[] { "正在背起 Bob" }, world.Labels);
                world.Seconds(0.4f);
                Input.SetKey(KeyCode.E, false);
                world.Step();

                // Carrying, E with nobody in view fills the release bar.
                alice.localCamera.transform.rotation = Quaternion.LookRotation(Vector3.down);
                Input.SetKey(KeyCode.E, true);
                world.Seconds(0.3f);
                Assert.Equal(new[] { "正在放下 Bob" }, world.Labels);
                Input.SetKey(KeyCode.E, false);
            }
        }
    }
}
