using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LordaBex
{
    // ==============================================================
    // TUMBLE GUARD
    // ==============================================================

    // Ensure passenger's tumble body remains kinematic.
    [HarmonyPatch(typeof(PlayerTumble), "Update")]
    internal static class PlayerTumbleUpdatePatch
    {
        /// <summary>
        /// Runs after the game's own Update so anything it did to the body this frame is overridden
        /// while the player is carried.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(PlayerTumble __instance)
        {
            // Runs every frame on every tumble; any exception is swallowed so a failure here never
            // breaks the game's Update.
            try
            {
                if (__instance == null) return;
                if (__instance.playerAvatar == null || __instance.playerAvatar.photonView == null) return;

                var viewID = __instance.playerAvatar.photonView.ViewID;
                // Non-positive view IDs are not looked up as passengers.
                if (viewID <= 0) return;

                if (CarryFriendBehaviour.IsPassenger(viewID))
                {
                    // The tumble rigidbody is reached through a reflection accessor; if it was not
                    // resolved the guard does nothing.
                    var rb = Plugin.Ref_TumbleRb != null ? Plugin.Ref_TumbleRb(__instance) : null;
                    // Only writes when needed, so the flag is not set again every frame.
                    if (rb != null && !rb.isKinematic)
                    {
                        rb.isKinematic = true;
                    }
                }
            }
            catch { }
        }
    }

    // Main damage guard: block passengers (alive) and their death heads from
    // receiving damage while being carried.
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    internal static class HurtColliderPlayerHurtPatch
    {
        /// <summary>
        /// Starts false, so the prefix passes every hit through unchanged until this is set true.
        /// </summary>
        internal static bool PatchValidated = false;

        // ==============================================================
        // ALIVE GUARD -- HurtCollider.PlayerHurt
        // ==============================================================
        [HarmonyPrefix]
        static bool Prefix(HurtCollider __instance,
                           PlayerAvatar _player)
        {
            // With the patch not validated, damage always proceeds as normal.
            if (!PatchValidated) return true;

            // The hit player, not the HurtCollider's owner, is looked up as the passenger.
            // The alive check runs before the death head check; either match alone blocks the hit.
            if (_player != null && _player.photonView != null)
            {
                int viewID = _player.photonView.ViewID;
                if (CarryFriendBehaviour.IsPassenger(viewID))
                {
                    return false; // Block: player is alive and being carried
                }
            }

            // ==============================================================
            // DEATH HEAD GUARD -- HurtCollider.PlayerHurt
            // ==============================================================
            var deathHead = __instance.GetComponentInParent<PlayerDeathHead>();
            if (deathHead != null)
            {
                // The head's own PhotonView ID is what gets looked up as the passenger key.
                var photonView = deathHead.GetComponent<PhotonView>();
                if (photonView != null && CarryFriendBehaviour.IsPassenger(photonView.ViewID))
                {
                    return false; // Block: player is dead and being carried
                }
            }

            return true; // Normal execution
        }
    }
}
