/*
 * Keeps the tumble-wings upgrade silent and hidden for players who are passengers. The LoopSound
 * prefix stops the loop audio and skips the original while the wearer's view ID is a passenger.
 * The Update postfix runs after the original each frame. It deactivates the wings object for
 * passengers, and for non-passengers it reactivates the object only when a reflected current-state
 * field reads 0 or 2.
 */
using HarmonyLib;
using UnityEngine;

namespace LordaBex
{
    // ==============================================================
    // WINGS GUARD -- ItemUpgradePlayerTumbleWingsLogic.LoopSound
    // Stops the wing loop sound and skips the original routine while
    // the player is a passenger.
    // ==============================================================
    [HarmonyPatch(typeof(ItemUpgradePlayerTumbleWingsLogic), "LoopSound")]
    internal static class ItemUpgradePlayerTumbleWingsLogicLoopSoundPatch
    {
        [HarmonyPrefix]
        static bool Prefix(ItemUpgradePlayerTumbleWingsLogic __instance)
        {
            // Instance must exist even though IsPassenger is static, so without the behaviour the
            // original always runs.
            if (CarryFriendBehaviour.Instance != null && __instance.playerAvatar != null && __instance.playerAvatar.photonView != null)
            {
                if (CarryFriendBehaviour.IsPassenger(__instance.playerAvatar.photonView.ViewID))
                {
                    // Stop is called on every LoopSound call for as long as the player stays a
                    // passenger.
                    __instance.soundWingsLoop.Stop();
                    return false; // skip original LoopSound body for passenger
                }
            }
            return true;
        }
    }

    // ==============================================================
    // WINGS GUARD -- ItemUpgradePlayerTumbleWingsLogic.Update
    // Keeps wing visuals hidden for passengers.
    // ==============================================================
    [HarmonyPatch(typeof(ItemUpgradePlayerTumbleWingsLogic), "Update")]
    internal static class ItemUpgradePlayerTumbleWingsLogicUpdatePatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemUpgradePlayerTumbleWingsLogic __instance)
        {
            if (CarryFriendBehaviour.Instance != null && __instance.playerAvatar != null
                && __instance.playerAvatar.photonView != null && __instance.transformWings != null)
            {
                if (CarryFriendBehaviour.IsPassenger(__instance.playerAvatar.photonView.ViewID))
                {
                    // The activeSelf check keeps SetActive from being called every frame.
                    if (__instance.transformWings.gameObject.activeSelf)
                    {
                        __instance.transformWings.gameObject.SetActive(false);
                    }
                }
                else if (!__instance.transformWings.gameObject.activeSelf && Plugin.F_WingsCurrentState != null)
                {
                    try
                    {
                        // Only state values 0 and 2 bring the wings back; any other value, a null
                        // read or a swallowed exception leaves them hidden.
                        object val = Plugin.F_WingsCurrentState.GetValue(__instance);
                        if (val != null)
                        {
                            int state = (int)val;
                            if (state == 0 || state == 2)
                            {
                                __instance.transformWings.gameObject.SetActive(true);
                            }
                        }
                    }
                    catch { }
                }
            }
        }
    }
}
