/*
 * Loads the plugin through World and inspects what it leaves behind: the keys and version written
 * to the config file, the methods Harmony has patched under the plugin's id, and the object named
 * LordaBex_Runtime that a local avatar's spawn creates. Each test disposes its World through a
 * using declaration, and the disabled case supplies its own config text before loading.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace LordaBex.Tests
{
    /// <summary>Jobs 1 and 4: load, and the runtime made by the local avatar's Start.</summary>
    public class LoadTests
    {
        /// <summary>
        /// The exact set expected, as declaring type and method name: a missing or an extra patch
        /// fails the test, so adding or dropping a patch means editing this list.
        /// </summary>
        private static readonly string[] PatchedTargets =
        {
            "PlayerAvatar.Start", "PlayerAvatar.OnDestroy", "PlayerAvatar.ReviveRPC", "PlayerDeathHead.OnDestroy",
            "HurtCollider.PlayerHurt", "PhysGrabObjectImpactDetector.OnCollisionStay", "PlayerTumble.Update",
            "ItemUpgradePlayerTumbleWingsLogic.LoopSound", "ItemUpgradePlayerTumbleWingsLogic.Update",
            "SemiFunc.InputMovementX", "SemiFunc.InputMovementY", "SemiFunc.InputMovement",
        };

        [Fact]
        public void LoadWritesEverySettingAndPatchesEveryTarget()
        {
            using var world = new World().Load();

            string file = File.ReadAllText(world.ConfigPath);
            // Searching for the key followed by " = " matches a written setting line rather than
            // the bare name appearing elsewhere in the file.
            foreach (string key in new[] { "Carry Friend Language", "Carry Friend Mod Name", "Carry Friend Mod Version", "Mod Enabled",
                                           "Interact Hold Duration (s)", "Max Carry Count", "Carry Height", "Carry Position" })
                Assert.Contains(key + " = ", file);
            Assert.Contains("Carry Friend Mod Version = 1.0.4", file);

            // MenuLib's methods are patched too once another test has loaded it.
            var patched = new Harmony(Plugin.PluginGuid).GetPatchedMethods().Where(m => m.DeclaringType.Namespace != "MenuLib")
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            Assert.Equal(PatchedTargets.OrderBy(n => n), patched.OrderBy(n => n));
            Assert.True(HurtColliderPlayerHurtPatch.PatchValidated);
            Assert.NotNull(Plugin.Delegate_ImpactDisable);
        }

        [Fact]
        public void ModDisabledAppliesNoPatchAndMakesNoRuntime()
        {
            // Version 1.0.4, the value Load writes, with Mod Enabled false: even after the local
            // avatar spawns, no method may be patched and no runtime object may exist.
            using var world = new World().WithConfig("[A.Mod Info]\nCarry Friend Mod Version = 1.0.4\n[B.Global]\nMod Enabled = false\n").Load();
            world.Spawn(1, "Alice");

            Assert.Empty(new Harmony(Plugin.PluginGuid).GetPatchedMethods());
            Assert.Null(GameObject.Find("LordaBex_Runtime"));
        }

        [Fact]
        public void LocalStartMakesTheRuntimeOnceAndRespawnResetsIt()
        {
            using var world = new World().Load();
            PlayerAvatar alice = world.Spawn(1, "Alice");
            PlayerAvatar bob = world.Spawn(2, "Bob");
            GameObject runtime = GameObject.Find("LordaBex_Runtime");
            Assert.NotNull(world.Runtime);
            Assert.Same(runtime, world.Runtime.gameObject);

            world.Look(bob);
            world.Hold(KeyCode.E, 0.7f);
            Assert.Equal(1001, world.CarrierOf(bob));

            // The local avatar spawns again: the same runtime is kept and its carries are cleared.
            Object.Destroy(alice.gameObject);
            world.Spawn(1, "Alice");
            // After the respawn there is still exactly one CarryFriendBehaviour, on the same
            // object as before, and Bob's carry is gone.
            Assert.Single(Object.FindObjectsOfType<CarryFriendBehaviour>());
            Assert.Same(runtime, GameObject.Find("LordaBex_Runtime"));
            Assert.Empty(world.Runtime.ActiveCarries);
        }

        [Fact]
        public void RemoteStartClearsThatViewsCarries()
        {
            using var world = new World().Load();
            world.Spawn(1, "Alice");
            PlayerAvatar bob = world.Spawn(2, "Bob");
            world.Look(bob);
            world.Hold(KeyCode.E, 0.7f);
            Assert.Equal(1001, world.CarrierOf(bob));

            // A remote avatar that spawns under a view id still in the table clears that id's carry.
            bob.gameObject.SetActive(false);
            // Bob is deactivated rather than destroyed, so the old reference can still be asked
            // about; the new avatar spawns under the same actor number 2, hence view 2001.
            world.Spawn(2, "Bob again", 2f);
            Assert.Null(world.CarrierOf(bob));
        }
    }
}
