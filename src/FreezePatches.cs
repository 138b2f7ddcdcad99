/*
 * Suppresses collision impacts and movement input for players who are being carried. A shared
 * helper decides whether an impact detector belongs to a passenger by checking, in turn, a parent
 * tumble body, a parent death head, and the object any passenger is currently grabbing. It caches
 * the parent lookups by detector instance ID in dictionaries kept on CarryFriendBehaviour. The
 * OnCollisionStay prefix skips the original whenever the helper matches, and three input prefixes
 * return zero movement while the local player is a passenger.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LordaBex
{
    // ==============================================================
    // FREEZE GUARD
    // ==============================================================
    public static class CarryFriendPhysHelper
    {
        /// <summary>
        /// Returns true when the detector sits under a passenger's tumble body, under a passenger's
        /// death head, or on the object a passenger is grabbing; the first match wins, and a null
        /// detector returns false.
        /// </summary>
        public static bool IsPassengerImpactDetector(PhysGrabObjectImpactDetector detector)
        {
            if (detector == null) return false;

            // The instance ID keys both caches, so each detector's parent searches run only once.
            int id = detector.GetInstanceID();

            PlayerTumble tumble;
            if (!CarryFriendBehaviour.DetectorTumbleCache.TryGetValue(id, out tumble))
            {
                tumble = detector.GetComponentInParent<PlayerTumble>();
                // A null result is cached too, so a detector with no tumble parent is not searched
                // again.
                CarryFriendBehaviour.DetectorTumbleCache[id] = tumble;
            }

            if (tumble != null && tumble.playerAvatar != null && tumble.playerAvatar.photonView != null)
            {
                if (CarryFriendBehaviour.IsPassenger(tumble.playerAvatar.photonView.ViewID))
                {
                    return true;
                }
            }

            PlayerDeathHead head;
            if (!CarryFriendBehaviour.DetectorHeadCache.TryGetValue(id, out head))
            {
                head = detector.GetComponentInParent<PlayerDeathHead>();
                CarryFriendBehaviour.DetectorHeadCache[id] = head;
            }

            if (head != null)
            {
                var photonView = head.GetComponent<PhotonView>();
                if (photonView != null && CarryFriendBehaviour.IsPassenger(photonView.ViewID))
                {
                    return true;
                }
            }

            // This lookup is not cached, and the loop visits every player on each call but checks
            // only passengers.
            var grabObj = detector.GetComponentInParent<PhysGrabObject>();
            if (grabObj != null && GameDirector.instance != null && GameDirector.instance.PlayerList != null)
            {
                foreach (var player in GameDirector.instance.PlayerList)
                {
                    if (player != null && player.photonView != null && player.physGrabber != null)
                    {
                        int playerViewID = player.photonView.ViewID;
                        if (CarryFriendBehaviour.IsPassenger(playerViewID))
                        {
                            // Both reflected accessors are null-checked; if either is missing,
                            // this path cannot match.
                            if (Plugin.Ref_PhysGrabberGrabbed != null && Plugin.Ref_PhysGrabberGrabbed(player.physGrabber))
                            {
                                PhysGrabObject grabbedObj = Plugin.Ref_PhysGrabberGrabbedPhysGrabObject != null ? Plugin.Ref_PhysGrabberGrabbedPhysGrabObject(player.physGrabber) : null;
                                if (grabbedObj != null && grabbedObj == grabObj)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
    internal static class PhysGrabObjectImpactDetectorOnCollisionStayPatch
    {
        [HarmonyPrefix]
        static bool Prefix(PhysGrabObjectImpactDetector __instance, Collision collision)
        {
            // Returning false from a Harmony prefix skips the original OnCollisionStay, so no
            // impact is processed for that contact.
            if (CarryFriendPhysHelper.IsPassengerImpactDetector(__instance))
            {
                return false; // Skip impulse while carried
            }
            return true;
        }
    }

    // ==============================================================
    // INPUT GUARD
    // ==============================================================
    [HarmonyPatch(typeof(SemiFunc), "InputMovementX")]
    internal static class SemiFuncInputMovementXPatch
    {
        [HarmonyPrefix]
        static bool Prefix(ref float __result)
        {
            // Setting __result and returning false makes callers read zero movement while the
            // local player is a passenger; the Y-axis and vector patches below follow the same
            // pattern.
            if (CarryFriendBehaviour.Instance != null && CarryFriendBehaviour.Instance.IsPassengerLocal())
            {
                __result = 0f;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(SemiFunc), "InputMovementY")]
    internal static class SemiFuncInputMovementYPatch
    {
        [HarmonyPrefix]
        static bool Prefix(ref float __result)
        {
            if (CarryFriendBehaviour.Instance != null && CarryFriendBehaviour.Instance.IsPassengerLocal())
            {
                __result = 0f;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(SemiFunc), "InputMovement")]
    internal static class SemiFuncInputMovementPatch
    {
        [HarmonyPrefix]
        static bool Prefix(ref Vector2 __result)
        {
            if (CarryFriendBehaviour.Instance != null && CarryFriendBehaviour.Instance.IsPassengerLocal())
            {
                __result = Vector2.zero;
                return false;
            }
            return true;
        }
    }
}
