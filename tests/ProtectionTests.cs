/*
 * Runs the plugin offline with two avatars, the local one as view 1001 and the other as 2001. The
 * tests check what happens to a carry when the carrier or passenger is hurt, dies, goes inactive,
 * grabs, is revived or destroyed, when a level loads, and when collisions come back. Carry sets up
 * each case by looking at the other avatar and holding a key past the hold time, then asserting
 * which view carries which. Each test then drives frames with Step and Seconds and reads the
 * plugin's carry table through the World helpers.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace LordaBex.Tests
{
    /// <summary>Jobs 13 and 14, offline: Alice (local, view 1001) and Bob (view 2001).</summary>
    public class ProtectionTests
    {
        /// <summary>Alice looks at Bob and holds E (she carries him) or R (he carries her).</summary>
        private static (World, PlayerAvatar, PlayerAvatar) Carry(KeyCode key)
        {
            var world = new World().Load();
            PlayerAvatar alice = world.Spawn(1, "Alice");
            PlayerAvatar bob = world.Spawn(2, "Bob");
            world.Look(bob);
            // 0.7 s is 35 frames, longer than the default 0.6 s hold time.
            world.Hold(key, 0.7f);
            // With E the local view 1001 holds 2001; with R view 2001 holds the local avatar.
            if (key == KeyCode.E) Assert.Equal(1001, world.CarrierOf(bob));
            else Assert.Equal(2001, world.CarrierOf(alice));
            return (world, alice, bob);
        }

        private static (World, PlayerAvatar, PlayerAvatar) AliceCarriesBob() => Carry(KeyCode.E);

        /// <summary>
        /// Unity calls OnCollisionStay only from physics, so the non-public method is invoked by
        /// reflection with an empty Collision to register an impact.
        /// </summary>
        private static void Impact(PhysGrabObjectImpactDetector detector)
            => typeof(PhysGrabObjectImpactDetector).GetMethod("OnCollisionStay", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(detector, new object[] { new Collision() });

        [Fact]
        public void PassengerIsGuardedWhileCarriedAndNotAfterTheDrop()
        {
            var (world, alice, bob) = Carry(KeyCode.R);
            using (world)
            {
                // A grabbed crate, wings in state 0 and a held W key are set up so each guard
                // checked below has something to suppress.
                var crate = new GameObject("Crate").AddComponent<PhysGrabObject>();
                crate.impactDetector = crate.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
                var wings = alice.GetComponent<ItemUpgradePlayerTumbleWingsLogic>();
                wings.currentState = 0;
                alice.physGrabber.grabbed = true;
                alice.physGrabber.grabbedPhysGrabObject = crate;
                Input.SetKey(KeyCode.W, true);
                world.Step();

                // Hurt from the avatar's own tumble collider and from an unrelated hazard both
                // leave health at 100 while carried.
                alice.tumble.hurtCollider.PlayerHurt(alice);
                new GameObject("Hazard").AddComponent<HurtCollider>().PlayerHurt(alice);
                Impact(crate.impactDetector);
                Assert.Equal(100, alice.health);
                Assert.Equal(0, crate.impactDetector.impactCount);
                // While carried, the tumble body stays kinematic, the wings stay hidden and
                // silent, and forward input reads zero although W is still held.
                Assert.True(alice.tumble.rb.isKinematic);
                Assert.False(wings.transformWings.gameObject.activeSelf);
                Assert.False(wings.soundWingsLoop.isPlaying);
                Assert.Equal(0f, SemiFunc.InputMovementY());
                Assert.Equal(Vector2.zero.y, SemiFunc.InputMovement().y);

                // Space makes the passenger leave the carry.
                world.Tap(KeyCode.Space);
                Assert.Null(world.CarrierOf(alice));
                // After the drop a tumble is started so its collider can hurt again: one hit takes
                // health to 90, the crate counts one impact, and with W still held forward input
                // is back to 1.
                alice.tumble.TumbleRequest(true, false);
                world.Step();
                alice.tumble.hurtCollider.PlayerHurt(alice);
                Impact(crate.impactDetector);
                Assert.Equal(90, alice.health);
                Assert.Equal(1, crate.impactDetector.impactCount);
                Assert.False(alice.tumble.rb.isKinematic);
                Assert.True(wings.transformWings.gameObject.activeSelf);
                Assert.True(wings.soundWingsLoop.isPlaying);
                Assert.Equal(1f, SemiFunc.InputMovementY());
            }
        }

        [Fact]
        public void CarrierThatDiesDropsEveryone()
        {
            var (world, alice, bob) = AliceCarriesBob();
            using (world)
            {
                // Killing the carrier must clear every entry in the carry table within 1.1 s,
                // which is 55 frames.
                GameWorld.Kill(alice);
                world.Seconds(1.1f);
                Assert.Empty(world.Runtime.ActiveCarries);
            }
        }

        [Fact]
        public void PassengerOfACarrierThatGoesInactiveOrAwayCanMoveAgain()
        {
            var (world, alice, bob) = Carry(KeyCode.R);
            using (world)
            {
                // Being carried keeps the local player's body kinematic.
                Assert.True(PlayerController.instance.rb.isKinematic);
                // Deactivating the carrier without destroying it must also end the carry within
                // 1.1 s, releasing the body and any crouch.
                bob.gameObject.SetActive(false);
                world.Seconds(1.1f);
                Assert.False(world.Runtime.IsPassengerLocal());
                Assert.False(PlayerController.instance.rb.isKinematic);
                Assert.False(PlayerController.instance.Crouching);

                // The local avatar is moved back to the origin, and the new avatar is placed at z
                // 1.5 instead of the default 4 for actor 3.
                alice.transform.position = Vector3.zero;
                PlayerAvatar carol = world.Spawn(3, "Carol", 1.5f);
                world.Look(carol);
                world.Hold(KeyCode.R, 0.7f);
                Assert.True(PlayerController.instance.rb.isKinematic);
                // Destroying the carrier frees the passenger after a single frame.
                Object.Destroy(carol.gameObject);
                world.Step();
                Assert.False(world.Runtime.IsPassengerLocal());
                Assert.False(PlayerController.instance.rb.isKinematic);
                Assert.False(PlayerController.instance.Crouching);
            }
        }

        [Fact]
        public void PassengerThatDiesIsDropped()
        {
            var (world, alice, bob) = AliceCarriesBob();
            using (world)
            {
                GameWorld.Kill(bob);
                world.Seconds(1.1f);
                Assert.Null(world.CarrierOf(bob));
            }
        }

        [Fact]
        public void PassengerGrabbingItsCarriersHealthGrabIsDropped()
        {
            var (world, alice, bob) = Carry(KeyCode.R);
            using (world)
            {
                // A passenger grabbing its carrier's health grab ends both the carry and the grab
                // within one frame.
                alice.physGrabber.GrabStatic(bob.healthGrab.staticGrabObject);
                world.Step();
                Assert.Null(world.CarrierOf(alice));
                Assert.False(alice.physGrabber.grabbed);
            }
        }

        [Fact]
        public void RevivedPlayersCarriesAreCleared()
        {
            var (world, alice, bob) = AliceCarriesBob();
            using (world)
            {
                // Revive clears the carry with no frame stepped.
                GameWorld.Revive(bob);
                Assert.Null(world.CarrierOf(bob));
            }
        }

        [Fact]
        public void DestroyedAvatarsCarriesAreCleared()
        {
            var (world, alice, bob) = AliceCarriesBob();
            using (world)
            {
                Object.Destroy(bob.gameObject);
                world.Step();
                // Both the table of all carries and the local carrier's own list of targets are
                // emptied.
                Assert.Empty(world.Runtime.ActiveCarries);
                Assert.Empty(world.Runtime.GetMyCarriedTargets());
            }
        }

        [Fact]
        public void LevelLoadDropsEveryoneAndResetsTheHostsSettings()
        {
            var (world, alice, bob) = AliceCarriesBob();
            using (world)
            {
                // The host settings are changed so that their reset to 2.3 and 20 on scene load
                // can be seen.
                Plugin.HostCarryHeight = 5f;
                Plugin.HostMaxCarryCount = 2;
                SceneManager.LoadScene("Level");
                Assert.Empty(world.Runtime.ActiveCarries);
                // The passenger is put down at y 0.05 and its collider leaves trigger mode.
                Assert.Equal(0.05f, bob.transform.position.y, 3);
                Assert.False(bob.GetComponent<Collider>().isTrigger);
                Assert.Equal(2.3f, Plugin.HostCarryHeight);
                Assert.Equal(20, Plugin.HostMaxCarryCount);
            }
        }

        [Fact]
        public void TriggerCollidersOfALostCarryAreRestoredWithinFiveSeconds()
        {
            var (world, alice, bob) = AliceCarriesBob();
            using (world)
            {
                // Removing the entry directly skips the normal drop, so the collider stays a
                // trigger until the plugin restores it within 5.1 s.
                world.Runtime.ActiveCarries.Remove(2001);
                world.Step();
                Assert.True(bob.GetComponent<Collider>().isTrigger);
                world.Seconds(5.1f);
                Assert.False(bob.GetComponent<Collider>().isTrigger);
            }
        }

        [Fact]
        public void CollisionsComeBackOneAndAHalfSecondsAfterTheDrop()
        {
            var (world, alice, bob) = AliceCarriesBob();
            using (world)
            {
                Collider a = alice.GetComponent<Collider>(), b = bob.GetComponent<Collider>();
                // With the camera looking straight down, holding E again ends the carry instead of
                // starting one.
                alice.localCamera.transform.rotation = Quaternion.LookRotation(Vector3.down);
                world.Hold(KeyCode.E, 0.7f);
                Assert.Null(world.CarrierOf(bob));
                Assert.True(Physics.GetIgnoreCollision(a, b));
                // Collision between the two stays ignored 1.3 s after the release frame and is
                // back by 1.7 s.
                world.Seconds(1.3f);
                Assert.True(Physics.GetIgnoreCollision(a, b));
                world.Seconds(0.4f);
                Assert.False(Physics.GetIgnoreCollision(a, b));
            }
        }
    }
}
