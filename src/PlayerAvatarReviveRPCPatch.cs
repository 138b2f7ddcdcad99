/*
 * After a player's ReviveRPC runs, clears that player's carry state on the local
 * CarryFriendBehaviour instance, keyed by Photon view ID. A null avatar, a missing PhotonView or a
 * non-positive ID is ignored, and any exception is logged with its message instead of being
 * thrown.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace LordaBex
{
    // ==============================================================
    // PLAYER REVIVE CLIENT-SIDE STATE CLEANUP
    //
    // Clears client-side carry state for a player when that player is revived.
    // ==============================================================
    [HarmonyPatch(typeof(PlayerAvatar), "ReviveRPC")]
    internal static class PlayerAvatarReviveRPCPatch
    {
        [HarmonyPostfix]
        static void Postfix(PlayerAvatar __instance)
        {
            try
            {
                if (__instance == null || __instance.photonView == null)
                    return;

                int viewID = __instance.photonView.ViewID;
                // Photon view IDs of zero or below mean no view is assigned, so there is nothing
                // to clear.
                if (viewID <= 0)
                    return;

                if (CarryFriendBehaviour.Instance != null)
                {
                    CarryFriendBehaviour.Instance.ClearPlayerCarryState(viewID);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Error in PlayerAvatar.ReviveRPC Postfix: " + ex.Message);
            }
        }
    }
}
