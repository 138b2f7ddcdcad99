/*
 * Lets players carry other players or death heads: a carrier moves and each passenger rides in a
 * slot computed around it. ActiveCarries maps each passenger view ID to its carrier view ID, and
 * CarryStartTimes orders the passengers into slots, earliest first. Key input in Update becomes
 * requests. The master client checks them in ProcessCarryTransfer and broadcasts carry (1) and
 * drop (2) events, which every client applies in HandleCarryAction. FixedUpdate steers rigidbodies
 * this client drives toward their slots, LateUpdate snaps every avatar passenger into place and
 * turns its colliders into triggers, and timed sweeps drop entries whose objects are gone. Scene
 * loads and destruction call ResetState, and OnGUI draws the hold bars.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine.SceneManagement;

namespace LordaBex
{
    public partial class CarryFriendBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Set in Start and cleared in OnDestroy only while it still points at this component.
        /// Static IsPassenger reads through it and answers false whenever it is null.
        /// </summary>
        public static CarryFriendBehaviour Instance;

        // Network event code
        private const byte CarryEventCode = 188;

        /// <summary>
        /// Counts down on the master client only. When it reaches zero the settings array is
        /// broadcast and the timer restarts at 5 seconds. Because it starts at 0, the first
        /// broadcast goes out on the master's first Update.
        /// </summary>
        private float _configSyncTimer = 0f;

        // Internal mapping: maps target ViewID (passenger) to carrier ViewID (backpack owner).
        internal readonly Dictionary<int, int> ActiveCarries = new Dictionary<int, int>();

        /// <summary>
        /// For each passenger view ID, the colliders this component switched to triggers. Drop,
        /// cleanup, reset and quit set exactly these back. Entries whose passenger has left
        /// ActiveCarries are reverted by ScanOrphanTriggerColliders.
        /// </summary>
        private readonly Dictionary<int, List<Collider>> CarryTriggerColliders = new Dictionary<int, List<Collider>>();
        /// <summary>
        /// Time.time at which each passenger was carried. Every pose routine sorts passengers by it
        /// into slots. A missing entry reads as 0, so that passenger sorts into slot 0.
        /// </summary>
        private readonly Dictionary<int, float> CarryStartTimes = new Dictionary<int, float>();

        // Allocation-free buffers to avoid per-frame GC pressure
        private readonly List<int> _myCarriedTargets = new List<int>();
        /// <summary>
        /// Rebuilt in every LateUpdate: carrier view ID to its passenger IDs. The lists are
        /// borrowed from _listPool rather than allocated.
        /// </summary>
        private readonly Dictionary<int, List<int>> _carrierGroups = new Dictionary<int, List<int>>();
        /// <summary>
        /// Grows when a frame needs more lists than before and is never shrunk. _listPoolIndex goes
        /// back to 0 at the start of each LateUpdate, so a list handed out in one frame is reused
        /// in the next.
        /// </summary>
        private readonly List<List<int>> _listPool = new List<List<int>>();
        private int _listPoolIndex = 0;

        private List<int> GetPoolList()
        {
            // When every pooled list is already handed out this frame, a new one is appended. It
            // is then handed out by the index increment below. Clearing on the way out means a
            // borrowed list never carries the last frame's IDs.
            if (_listPoolIndex >= _listPool.Count)
            {
                _listPool.Add(new List<int>());
            }
            List<int> list = _listPool[_listPoolIndex++];
            list.Clear();
            return list;
        }

        // Helper to get the ordered list of targets carried by the local player
        public List<int> GetMyCarriedTargets()
        {
            // Returns the one shared _myCarriedTargets buffer, so every call overwrites the list
            // an earlier caller received; a caller that must keep it across another call has to
            // copy it. Without a local avatar or view it returns the buffer empty.
            _myCarriedTargets.Clear();
            PlayerAvatar local = PlayerAvatar.instance;
            if (local == null || local.photonView == null) return _myCarriedTargets;

            int localViewId = local.photonView.ViewID;
            foreach (var kvp in ActiveCarries)
            {
                if (kvp.Value == localViewId)
                {
                    _myCarriedTargets.Add(kvp.Key);
                }
            }

            // Sort by carry start time (ascending order: first is the earliest carried)
            if (_myCarriedTargets.Count > 1)
            {
                // Bubble sort by start time: times 5.0, 2.0 and 3.5 come out as 2.0, 3.5, 5.0, so
                // the passenger carried at 2.0 gets slot 0. FixedUpdate, LateUpdate,
                // HandleCarryAction and ExecuteDistributedHeadCarryDummy repeat this same
                // comparison, so they all derive the same slot for a passenger. The strict > keeps
                // tied entries in dictionary order.
                for (int i = 0; i < _myCarriedTargets.Count - 1; i++)
                {
                    for (int j = 0; j < _myCarriedTargets.Count - i - 1; j++)
                    {
                        float timeJ = CarryStartTimes.TryGetValue(_myCarriedTargets[j], out var t1) ? t1 : 0f;
                        float timeJ1 = CarryStartTimes.TryGetValue(_myCarriedTargets[j + 1], out var t2) ? t2 : 0f;
                        if (timeJ > timeJ1)
                        {
                            int temp = _myCarriedTargets[j];
                            _myCarriedTargets[j] = _myCarriedTargets[j + 1];
                            _myCarriedTargets[j + 1] = temp;
                        }
                    }
                }
            }

            return _myCarriedTargets;
        }

        // Designated Raycast Layer Mask: Default, Player, PhysGrabObject
        // Allocation-free cached static mask getter
        private static int _scanLayerMask = -1;
        /// <summary>
        /// Built on first read; -1 marks a mask not yet built. The three layer names are resolved
        /// once and then reused by every ScanTarget raycast.
        /// </summary>
        private static int ScanLayerMask
        {
            get
            {
                if (_scanLayerMask == -1)
                {
                    // LayerMask.GetMask ORs the bits of the named layers. Once stored, the value
                    // replaces -1 and this branch is not taken again for the session.
                    _scanLayerMask = LayerMask.GetMask("Default", "Player", "PhysGrabObject");
                }
                return _scanLayerMask;
            }
        }

        // Key hold trackers
        private bool _isCarrying = false;
        /// <summary>
        /// On a carrier, one representative passenger: an avatar here, or a head in _myCarriedHead.
        /// It drives the release label in OnGUI and the liveness check in Update. The full set of
        /// passengers is always read from ActiveCarries.
        /// </summary>
        private PlayerAvatar _myCarriedPlayer = null;
        private PlayerDeathHead _myCarriedHead = null;
        /// <summary>
        /// True on the client whose own avatar is a passenger, with _myCarrier holding the carrier.
        /// A carry event sets it. Drops, the sweeps in Update and CleanupOfflineCarries,
        /// ClearPlayerCarryState and ResetState clear it.
        /// </summary>
        private bool _isBeingCarried = false;
        private PlayerAvatar _myCarrier = null;
        /// <summary>
        /// Seconds E or R has been held on the target now under the crosshair. It returns to 0 when
        /// the target changes, when the key switches between E and R, when both keys are up, or
        /// once a request is sent.
        /// </summary>
        private float _holdTimer = 0f;
        /// <summary>
        /// The PlayerAvatar or PlayerDeathHead under the crosshair, compared by reference to notice
        /// a target switch. OnGUI draws the hold bar only while it is set and _holdTimer is
        /// positive.
        /// </summary>
        private object _currentTargetObj = null; 
        private string _currentTargetName = "";
        /// <summary>
        /// True when the running hold is R, which asks the target to carry the local player, rather
        /// than E, which makes the local player carry the target.
        /// </summary>
        private bool _isRKeyHold = false;
        /// <summary>
        /// _xKeyHoldTimer times a hold of X. _xKeyIsRelease is latched on the hold's first frame
        /// from _isCarrying and decides whether the completed hold releases everyone or carries
        /// everyone nearby.
        /// </summary>
        private float _xKeyHoldTimer = 0f;
        private bool _xKeyIsRelease = false;
        /// <summary>
        /// After a carry-all, further completed X holds carry nothing for 3 seconds. Update counts
        /// it down and clamps it at 0.
        /// </summary>
        private float _xKeyCarryCooldown = 0f;
        /// <summary>
        /// Radius in metres around the local avatar within which TryCarryAllNearbyPlayers takes
        /// candidates.
        /// </summary>
        private const float NearbyCarryRadius = 10f;

        /// <summary>
        /// View ID to PlayerAvatar, filled lazily by LateUpdate, FixedUpdate, UpdateCarryLogic and
        /// HandleCarryAction. An entry whose object has been destroyed compares equal to null under
        /// Unity's rules and is looked up again.
        /// </summary>
        private readonly Dictionary<int, PlayerAvatar> _lateAvatarCache = new Dictionary<int, PlayerAvatar>();
        /// <summary>
        /// View ID to PlayerDeathHead, filled by FixedUpdate, UpdateCarryLogic and
        /// HandleCarryAction. It is evicted on the same occasions as _lateAvatarCache.
        /// </summary>
        private readonly Dictionary<int, PlayerDeathHead> _lateHeadCache = new Dictionary<int, PlayerDeathHead>();
        /// <summary>
        /// Whether each passenger was already tumbling at the moment it was carried. It is written
        /// on a carry and removed on drops and clears.
        /// </summary>
        private readonly Dictionary<int, bool> _wasTumblingOnCarryStart = new Dictionary<int, bool>();

        // Cache for player names to eliminate Managed->Native P/Invoke boundary crossings
        private readonly Dictionary<int, string> _playerNameCache = new Dictionary<int, string>();

        /// <summary>
        /// View ID to PlayerTumble, used by GetPlayerTumble. Null results are not stored, so a
        /// player without a tumble yet is looked up again next time.
        /// </summary>
        private readonly Dictionary<int, PlayerTumble> _avatarTumbleCache = new Dictionary<int, PlayerTumble>();

        /// <summary>
        /// One delayed undo of Physics.IgnoreCollision. Once Time.time reaches RestoreTime, Update
        /// re-enables collisions between the carrier and the avatar, or the death head when IsHead
        /// is set.
        /// </summary>
        private struct PendingCollisionRestore
        {
            public int CarrierViewId;
            public int CarriedViewId;
            public float RestoreTime;
            public bool IsHead;
        }

        /// <summary>
        /// Hurt colliders that LateUpdate disabled, keyed by passenger view ID. RestoreHurtCollider
        /// switches one back on and forgets it. Being static, entries outlive this instance until
        /// they are restored.
        /// </summary>
        internal static readonly Dictionary<int, Collider> CarriedHurtColliderCache = new Dictionary<int, Collider>();
        /// <summary>
        /// Static, so restores queued during ResetState or OnDestroy can still be processed by a
        /// later instance's Update. QueueCollisionRestore keeps at most one entry per carrier and
        /// passenger pair.
        /// </summary>
        private static readonly List<PendingCollisionRestore> PendingRestores = new List<PendingCollisionRestore>();

        // Cache to store tumble and PhysGrabObject properties of wild entities, preventing per-frame overhead.
        // Prevents GC spikes from scene scanning in real time.
        internal static readonly Dictionary<int, PlayerTumble> DetectorTumbleCache = new Dictionary<int, PlayerTumble>();
        /// <summary>
        /// Here these two caches are only evicted from, by view ID, whenever a player's carry state
        /// is cleared, and emptied in ResetState.
        /// </summary>
        internal static readonly Dictionary<int, PlayerDeathHead> DetectorHeadCache = new Dictionary<int, PlayerDeathHead>();

        // Utility statics
        private static PhysicMaterial _slipperyMat = null;
        /// <summary>
        /// Fetched from SemiFunc once and reused for every OverrideMaterial call on carried tumble
        /// bodies and heads, so no new material is requested per physics step.
        /// </summary>
        private static PhysicMaterial SlipperyMat
        {
            // ?? assigns and returns in one step, so only the first read calls
            // SemiFunc.PhysicMaterialSlippery.
            get { return _slipperyMat ?? (_slipperyMat = SemiFunc.PhysicMaterialSlippery()); }
        }

        /// <summary>
        /// One-pixel textures created on first use by Get1x1Tex and shared by the box styles. They
        /// are static and never destroyed here.
        /// </summary>
        private static Texture2D _bgTex1x1 = null;
        private static Texture2D _fillTex1x1 = null;
        private static Texture2D _fillReleaseTex1x1 = null;
        private static Texture2D _warnBgTex1x1 = null;

        // Caching GUIStyles to prevent per-frame allocations
        private static GUIStyle _boxBgStyle = null;
        /// <summary>
        /// Built once by InitGUIStyles on the first draw and reused by every later OnGUI call.
        /// </summary>
        private static GUIStyle _boxFillStyle = null;
        private static GUIStyle _boxFillReleaseStyle = null;
        private static GUIStyle _boxWarnBgStyle = null;
        private static GUIStyle _labelStyle = null;
        private static GUIStyle _shadowStyle = null;
        private static GUIStyle _warnLabelStyle = null;
        private static GUIStyle _warnShadowStyle = null;

        /// <summary>
        /// Seconds a drop key has been held: as passenger E or R for dismounting, as carrier E with
        /// no target in view for releasing. It resets when the key is let go or a drop is sent, and
        /// OnGUI shows it as the release bar.
        /// </summary>
        private float _releaseTimer = 0f;
        /// <summary>
        /// Set to 2.5 seconds when a client tries to carry before the host confirmed the handshake.
        /// Update counts it down, and OnGUI shows the warning while it is positive.
        /// </summary>
        private float _hostModMissingPromptTimer = 0f;
        /// <summary>
        /// True on the master client, and on a client once a code-4 reply naming its actor number
        /// arrives from the master. While false, a client sends no carry (5) or drop (6) requests
        /// and shows the warning instead.
        /// </summary>
        private bool _isHostModInstalled = false;
        /// <summary>
        /// _offlineCleanupTimer triggers CleanupOfflineCarries every 3 s, _orphanCheckTimer the
        /// once-per-second liveness check in Update, and _collisionIgnoreRefreshTimer the
        /// reapplication of IgnoreCollision in UpdateCarryLogic.
        /// </summary>
        private float _offlineCleanupTimer = 0f;
        private float _orphanCheckTimer = 0f;
        private float _collisionIgnoreRefreshTimer = 0f;

        // Cached references, avoiding repeated GetComponent / Find allocations in FixedUpdate/LateUpdate loops
        private Rigidbody _myCarrierRb = null;
        /// <summary>
        /// Head components cached when the local player carries a head, and cleared on its drop or
        /// on a new carry.
        /// </summary>
        private PhysGrabObject _myCarriedHeadPgo = null;
        private Photon.Pun.PhotonView _myCarriedHeadPv = null;
        /// <summary>
        /// The local passenger's tumble and its grab object, cached by FixedUpdate on first use.
        /// Every path that ends passenger mode clears them, so a new carry fetches them again.
        /// </summary>
        private PlayerTumble _localTumble = null;
        private PhysGrabObject _localTumblePgo = null;
        /// <summary>
        /// Accumulates while the local player is a passenger. Each full second UpdateCarryLogic
        /// checks that ActiveCarries still lists the local view ID.
        /// </summary>
        private float _passengerStateTick = 0f;
        /// <summary>
        /// LateUpdate countdowns. The first opens a once-per-second gate for the hurt collider and
        /// trigger passes; the second a 0.1 s gate for tumble override refreshes.
        /// </summary>
        private float _lateUpdateTick = 0f;
        private float _lateUpdateOverrideTick = 0f;
        /// <summary>
        /// Adds fixedDeltaTime each FixedUpdate. When it reaches PhysThrottleInterval the timed
        /// overrides run and it restarts at 0, so they refresh roughly every 0.1 s of physics time,
        /// whatever the fixed step.
        /// </summary>
        private float _physThrottle = 0f;
        private const float PhysThrottleInterval = 0.1f;

        // Cached DeadSet property for _isCarrying self-death checks
        private float _deadCheckTimer = 0f;
        /// <summary>
        /// Both are sampled once a second in UpdateCarryLogic. While either is true no carry input
        /// is read, and a dead carrier releases all passengers.
        /// </summary>
        private bool _cachedSelfDead = false;
        private bool _cachedSelfTumbling = false;

        // Handshake retry timer for deferred join
        private float _handshakeRetryTimer = 0f;

        // Detector box scanner throttle timer
        private float _triggerOrphanScanTimer = 0f;

        /// <summary>
        /// Registers this instance and sets _isHostModInstalled from master status. It then
        /// subscribes to Photon events and scene loads. A non-host in multiplayer also sends an
        /// immediate handshake (code 3) to the master. Update keeps resending the handshake every 2
        /// s until the reply arrives.
        /// </summary>
        private void Start()
        {
            // Assigned before anything else, so IsPassenger and other callers see this instance
            // from the first frame.
            Instance = this;

            // If this instance is the Master Client/Host, it is considered to have the host mod installed
            _isHostModInstalled = PhotonNetwork.IsMasterClient;

            _releaseTimer = 0f;
            _hostModMissingPromptTimer = 0f;
            _offlineCleanupTimer = 0f;

            try
            {
                // Register Photon network event listener
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

                if (!PhotonNetwork.IsMasterClient && SemiFunc.IsMultiplayer())
                {
                    // Handshake arguments: the local actor number in the carrier slot, two zeros,
                    // and code 3. The master answers with code 4, its settings, and a replay of
                    // current carries.
                    SendCarryEventToHost(PhotonNetwork.LocalPlayer.ActorNumber, 0, 0, 3);
                }

                // Register scene load listeners for state cleanup and respawn synchronization
                SceneManager.sceneLoaded += OnSceneLoaded;
            }
            catch { }
        }

        /// <summary>
        /// Unsubscribes first so no Photon event or scene load reaches a torn-down state. It then
        /// drops everyone through ResetState and clears Instance only if no newer instance has
        /// replaced it.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                // The -= calls mirror the += in Start. Removing a handler that was never added
                // leaves the event unchanged.
                PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }
            catch { }
            ResetState();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Only reverts trigger colliders at quit. The remaining state is left to OnDestroy.
        /// </summary>
        private void OnApplicationQuit()
        {
            try
            {
                RestoreAllTriggerColliders();
            }
            catch { }
        }

        /// <summary>
        /// Every 5 seconds of Update time, reverts and forgets trigger sets whose passenger no
        /// longer has an ActiveCarries entry. Keys are collected first because the dictionary
        /// cannot be changed while it is enumerated.
        /// </summary>
        private void ScanOrphanTriggerColliders()
        {
            _triggerOrphanScanTimer += Time.deltaTime;
            if (_triggerOrphanScanTimer < 5f) return;
            _triggerOrphanScanTimer = 0f;

            try
            {
                // Returns before allocating the key list when nothing is recorded, which is the
                // usual case with no carries.
                if (CarryTriggerColliders.Count == 0) return;

                List<int> orphanedKeys = new List<int>();
                foreach (var kvp in CarryTriggerColliders)
                {
                    int passengerViewId = kvp.Key;
                    if (!ActiveCarries.ContainsKey(passengerViewId))
                    {
                        orphanedKeys.Add(passengerViewId);
                    }
                }

                foreach (int key in orphanedKeys)
                {
                    if (CarryTriggerColliders.TryGetValue(key, out var colliders) && colliders != null)
                    {
                        foreach (var col in colliders)
                        {
                            // Only colliders still flagged as triggers are set back. A destroyed
                            // collider compares equal to null and is skipped.
                            if (col != null && col.isTrigger)
                            {
                                col.isTrigger = false;
                            }
                        }
                    }
                    // Removed even when the list was null or held only destroyed colliders, so the
                    // entry cannot be found again.
                    CarryTriggerColliders.Remove(key);
                }
                if (orphanedKeys.Count > 0)
                    Plugin.Log.LogDebug($"[CarryFriend] Recovered {orphanedKeys.Count} orphan trigger collider entries.");
            }
            catch { }
        }

        /// <summary>
        /// Sets every recorded collider back to a solid collider and empties the table, whether or
        /// not its passenger is still carried.
        /// </summary>
        private void RestoreAllTriggerColliders()
        {
            try
            {
                foreach (var kvp in CarryTriggerColliders)
                {
                    if (kvp.Value != null)
                    {
                        foreach (var col in kvp.Value)
                        {
                            if (col != null && col.isTrigger)
                            {
                                col.isTrigger = false;
                            }
                        }
                    }
                }
                // Cleared after the loop, because clearing during enumeration would invalidate the
                // enumerator.
                CarryTriggerColliders.Clear();
            }
            catch { }
        }

        // Helper to calculate carry pose
        private void CalcCarryPose(PlayerAvatar carrier, int passengerIndex, int passengerCount,
            out Vector3 targetPos, out Quaternion targetRot)
        {
            // Picks one of six layouts by the Plugin mode checks in this order, falling through to
            // the arc backpack layout. Each returns a world position and rotation built from the
            // carrier's transform, for slot passengerIndex of passengerCount, where slot 0 is the
            // earliest carried. A count of 0 behaves like one passenger in every layout.
            if (Plugin.IsHeadTopMode())
            {
                // --- Head Top Mode ---
                float verticalSpacing = 0.6f;
                // Each further passenger stacks 0.6 m higher: with carry height h, slot 2 sits at
                // h + 1.2 m above the carrier. The passenger count is not used in this layout.
                float height = Plugin.CarryHeight() + (passengerIndex * verticalSpacing);

                // Passengers are stacked straight up above the carrier
                float backOffset = 0f;
                float rightOffset = 0f;

                // Calculate world position from carrier
                targetPos = carrier.transform.position
                    - (carrier.transform.forward * backOffset)
                    + (carrier.transform.up * height)
                    + (carrier.transform.right * rightOffset);

                // Match carrier body rotation perfectly (no inversion, no rotation)
                targetRot = carrier.transform.rotation;
                return;
            }
            else if (Plugin.IsOrbitMode())
            {
                // --- 180-Degree Orbital Flight Mode ---
                float height = Plugin.CarryHeight();
                float orbitRadius = 0.55f; // Max radius to 1.10m

                // Slots spread evenly round a circle starting at 180 degrees, and Mathf.Max keeps
                // the division away from zero. Slot 0 at 180 degrees gives back = -0.55, which
                // places it 0.55 m in front. With 3 passengers, slot 1 sits at 300 degrees: right
                // = sin(300°)·0.55 ≈ -0.48 m and back = cos(300°)·0.55 ≈ 0.28 m.
                float angleRad = (180f + (passengerIndex * 360f / Mathf.Max(1, passengerCount))) * Mathf.Deg2Rad;

                float right = Mathf.Sin(angleRad) * orbitRadius;
                float back = Mathf.Cos(angleRad) * orbitRadius;

                targetPos = carrier.transform.position
                    - (carrier.transform.forward * back)
                    + (carrier.transform.up * height)
                    + (carrier.transform.right * right);

                // Look outwards from the carrier center (Inverted by 180 degrees to face outward)
                Vector3 forwardDir = (carrier.transform.right * Mathf.Sin(angleRad)) + (carrier.transform.forward * Mathf.Cos(angleRad));
                // The look direction is right·sin + forward·cos of the slot angle, with the
                // carrier's up as up, so it turns with the slot round the circle.
                targetRot = Quaternion.LookRotation(forwardDir, carrier.transform.up);
                return;
            }
            else if (Plugin.IsVerticalLineMode())
            {
                // --- Vertical Line Mode ---
                float height = Plugin.CarryHeight();
                float verticalSpacing = 0.5f;

                float lateralOffset = 0f;
                // Slots alternate right and left of centre: index 1 gives +0.5 m, 2 gives -0.5 m,
                // 3 gives +1.0 m, 4 gives -1.0 m. Integer division runs before scaling, so (3 + 1)
                // / 2 is 2. All slots share one height.
                if (passengerIndex > 0)
                {
                    if (passengerIndex % 2 == 1)
                    {
                        lateralOffset = ((passengerIndex + 1) / 2) * verticalSpacing;
                    }
                    else
                    {
                        lateralOffset = -(passengerIndex / 2) * verticalSpacing;
                    }
                }

                // Calculate world position centered exactly overhead
                targetPos = carrier.transform.position + (carrier.transform.up * height) + (carrier.transform.right * lateralOffset);

                // Look exactly towards the carrier orientation
                targetRot = carrier.transform.rotation;
                return;
            }
            else if (Plugin.IsTrainMode())
            {
                // --- Train Mode ---
                float height = Plugin.CarryHeight();
                float trainSpacing = 0.5f; // Fixed spacing of 0.5 meters

                // Slot 0 sits 0.5 m behind the carrier and each further slot 0.5 m more, so slot 3
                // is 2.0 m back at the same height.
                float backwardOffset = 0.5f + (passengerIndex * trainSpacing);

                // Calculate world position directly, stacked sequentially directly behind the carrier
                targetPos = carrier.transform.position - (carrier.transform.forward * backwardOffset) + (carrier.transform.up * height);

                // Look exactly towards the carrier orientation, facing directly forward
                targetRot = carrier.transform.rotation;
                return;
            }
            else if (Plugin.IsFrontMode())
            {
                // --- Front Embracing Mode ---
                float height = Plugin.CarryHeight();
                float frontOffset = 0.5f;

                float lateralOffset = 0f;
                // The same alternating lateral pattern as the vertical line, placed 0.5 m in front
                // of the carrier instead of overhead.
                if (passengerIndex > 0)
                {
                    if (passengerIndex % 2 == 1)
                    {
                        lateralOffset = ((passengerIndex + 1) / 2) * 0.5f;
                    }
                    else
                    {
                        lateralOffset = -(passengerIndex / 2) * 0.5f;
                    }
                }

                // Calculate world position directly in front of the carrier
                targetPos = carrier.transform.position + (carrier.transform.forward * frontOffset) + (carrier.transform.up * height) + (carrier.transform.right * lateralOffset);

                // Look exactly towards inverted carrier orientation (Inverted by 180 degrees to face face-to-face)
                targetRot = carrier.transform.rotation * Quaternion.Euler(0f, 180f, 0f);
                return;
            }

            // --- Arc Backpack Mode ---
            float backpackHeight = Plugin.CarryHeight();

            float passengerLateralOffset;
            float backwardsOffset;
            float inwardYaw;
            // A single passenger sits 0.45 m straight behind the carrier with no lateral shift.
            // The rotation below adds the fixed 15 degree X tilt and a 180 degree yaw.
            if (passengerCount <= 1)
            {
                passengerLateralOffset = 0f;
                backwardsOffset = 0.45f;
                inwardYaw = 180.0f; // standard 180-degree inverted yaw
            }
            else
            {
                // The arc radius stays 0.52 m up to 5 passengers and grows linearly to 2.0 m at 20
                // or more. For 10 passengers, Clamp01(5/15) ≈ 0.333 gives about 1.01 m.
                float maxArcRadius = Mathf.Lerp(0.52f, 2.00f, Mathf.Clamp01((passengerCount - 5) / 15f));

                float maxAngle;
                if (passengerCount == 2)
                {
                    maxAngle = 70f;
                }
                else if (passengerCount == 3)
                {
                    maxAngle = 100f;
                }
                else if (passengerCount == 4)
                {
                    maxAngle = 120f;
                }
                else if (passengerCount == 5)
                {
                    maxAngle = 135f;
                }
                else
                {
                    // From 6 passengers on, the arc widens by 3 degrees per passenger beyond five,
                    // capped at 180: 10 passengers give 150 degrees, 20 give 180.
                    maxAngle = Mathf.Min(180f, 135f + (passengerCount - 5) * 3f);
                }

                // Slots spread evenly from -maxAngle/2 to +maxAngle/2. With 3 passengers (100
                // degrees, radius 0.52 m), slot 0 is at -50 degrees: lateral sin(-50°)·0.52 ≈
                // -0.40 m and back cos(-50°)·0.52 ≈ 0.33 m. Slot 1 is at 0 degrees, 0.52 m
                // straight behind.
                float angle = (passengerCount <= 1 ? 0f : (((float)passengerIndex / (passengerCount - 1)) - 0.5f) * maxAngle);
                float angleRad = angle * Mathf.Deg2Rad;

                passengerLateralOffset = Mathf.Sin(angleRad) * maxArcRadius;
                backwardsOffset = Mathf.Cos(angleRad) * maxArcRadius;

                // Each passenger's yaw moves 55% of its slot angle away from 180: at -50 degrees
                // the yaw is 180 + 27.5 = 207.5.
                inwardYaw = 180.0f - (angle * 0.55f);
            }

            // Calculate world position directly according to the carrier's translation and rotation
            targetPos = carrier.transform.position - (carrier.transform.forward * backwardsOffset) + (carrier.transform.up * backpackHeight) + (carrier.transform.right * passengerLateralOffset);
            targetRot = carrier.transform.rotation * Quaternion.Euler(15f, inwardYaw, 0f);
        }

        /// <summary>
        /// Every scene load, whatever the load mode, drops passengers and wipes all carry state.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ResetState();
        }

        // Check if a target viewId is currently carried
        public static bool IsPassenger(int viewId)
        {
            // Static, so code without a reference to the component can ask. It answers true for
            // carried avatars and carried heads alike.
            if (Instance == null) return false;
            return Instance.ActiveCarries.ContainsKey(viewId);
        }

        // Lazy cleanup, fallback for scene transitions where OnDestroy isn't called
        private void CleanupOfflineCarries()
        {
            // 1. Check if local player's carry state is still valid
            if (_isCarrying)
            {
                // Runs every 3 s from Update. If the local player still has targets, the
                // representative passenger is picked again; if none resolve, the local carrying
                // flag goes off.
                var targets = GetMyCarriedTargets();
                if (targets.Count == 0)
                {
                    // We lost all targets somehow, clear carrying state
                    _isCarrying = false;
                    _myCarriedPlayer = null;
                    _myCarriedHead = null;
                    _releaseTimer = 0f;
                }
                else
                {
                    // Verify we still have a valid target object, otherwise clear carrying state
                    _myCarriedPlayer = null;
                    _myCarriedHead = null;
                    // Targets are tried in slot order, each first as an avatar and then as a head,
                    // and the loop stops at the first that resolves.
                    foreach (int targetViewId in targets)
                    {
                        PlayerAvatar targetPlayer = FindPlayerAvatarByViewID(targetViewId);
                        if (targetPlayer != null)
                        {
                            _myCarriedPlayer = targetPlayer;
                            break;
                        }
                        PlayerDeathHead targetHead = FindPlayerDeathHeadByViewID(targetViewId);
                        if (targetHead != null)
                        {
                            _myCarriedHead = targetHead;
                            break;
                        }
                    }
                    
                    if (_myCarriedPlayer == null && _myCarriedHead == null)
                    {
                        _isCarrying = false;
                        _releaseTimer = 0f;
                    }
                }
            }

            // 2. Check if local passenger's carrying state is still valid
            if (_isBeingCarried && _myCarrier == null)
            {
                // A passenger flag without a carrier object is cleared and the local avatar stood
                // up again: tumble released, controller enabled, state flags all false.
                _isBeingCarried = false;
                _myCarrier = null;
                PlayerAvatar localPlayer = PlayerAvatar.instance;
                if (localPlayer != null)
                {
                    PlayerTumble localTumble = GetPlayerTumble(localPlayer);
                    if (localTumble != null)
                        localTumble.TumbleRequest(false, false);
                    localPlayer.TumbleStop();
                    if (PlayerController.instance != null)
                    {
                        PlayerController.instance.enabled = true;
                    }
                    localPlayer.UpdateState(false, false, false, false, false);
                }
            }

            // 3. Clean up dead/loaded carriers and passengers in ActiveCarries
            if (ActiveCarries.Count == 0) return;

            // Entries are collected and removed after the loop. A pair goes when its carrier is
            // missing or disabled, when neither avatar nor head resolves, when an avatar passenger
            // is dead or disabled without tumbling, when a head's owner is not dead, or when it
            // names the local player while the local client is not in passenger mode.
            List<int> loadedKeysToRemove = new List<int>();
            foreach (var kvp in ActiveCarries)
            {
                int passengerViewId = kvp.Key;
                int carrierViewId = kvp.Value;

                // Verify carrier exists and is valid
                PlayerAvatar carrier = FindPlayerAvatarByViewID(carrierViewId);
                if (carrier == null || GetPlayerIsDisabled(carrier))
                {
                    loadedKeysToRemove.Add(passengerViewId);
                    continue;
                }

                // Find target avatar or head
                PlayerAvatar passenger = FindPlayerAvatarByViewID(passengerViewId);
                PlayerDeathHead head = FindPlayerDeathHeadByViewID(passengerViewId);

                // If target object is completely gone, remove from list
                if (passenger == null && head == null)
                {
                    loadedKeysToRemove.Add(passengerViewId);
                    continue;
                }

                // If passenger is disabled (and not just tumbling stunned), or head was cleared,
                // or carrier is dying, mark for cleanup
                if (passenger != null)
                {
                    // Being disabled alone is tolerated while the player counts as tumbling, so a
                    // carried player who is knocked over stays on.
                    if ((GetPlayerIsDisabled(passenger) && !GetPlayerIsTumbling(passenger)) || GetPlayerDeadSet(passenger))
                    {
                        loadedKeysToRemove.Add(passengerViewId);
                        continue;
                    }
                }
                // A head stays a passenger only while GetPlayerDeadSet reports its owner avatar as
                // dead. A head whose owner is not dead is removed.
                if (head != null && head.playerAvatar != null)
                {
                    if (!GetPlayerDeadSet(head.playerAvatar))
                    {
                        loadedKeysToRemove.Add(passengerViewId);
                        continue;
                    }
                }

                // Computed again for every entry; a local ID of 0 (no local avatar or view) skips
                // this test.
                int localViewId = (PlayerAvatar.instance != null && PlayerAvatar.instance.photonView != null) ? PlayerAvatar.instance.photonView.ViewID : 0;
                if (localViewId != 0 && passengerViewId == localViewId)
                {
                    if (!_isBeingCarried)
                    {
                        loadedKeysToRemove.Add(passengerViewId);
                        continue;
                    }
                }
            }
            
            if (loadedKeysToRemove.Count > 0)
            {
                PlayerAvatar local = PlayerAvatar.instance;
                int localViewId = (local != null && local.photonView != null) ? local.photonView.ViewID : 0;

                foreach (int keyId in loadedKeysToRemove)
                {
                    // Everything keyed by the removed passenger is evicted, including the static
                    // caches shared with Plugin. Its hurt collider and trigger colliders are
                    // restored, so nothing still refers to the old pair.
                    ActiveCarries.Remove(keyId);
                    CarryStartTimes.Remove(keyId);
                    RestoreHurtCollider(keyId);

                    // Cleanup persistent LateUpdate cache to prevent memory leaks
                    _lateAvatarCache.Remove(keyId);
                    _lateHeadCache.Remove(keyId);

                    // Evict cached components and strings/collider references of the removed players to prevent memory leaks
                    _avatarTumbleCache.Remove(keyId);
                    _playerNameCache.Remove(keyId);
                    _colliderCache.Remove(keyId);
                    Plugin.CarriedTumbleCache.Remove(keyId);
                    Plugin.CarriedAvatarRbCache.Remove(keyId);
                    Plugin.CarriedTumbleRbCache.Remove(keyId);
                    DetectorTumbleCache.Remove(keyId);
                    DetectorHeadCache.Remove(keyId);

                    // Restore trigger colliders on expired passenger and clean up dictionary entry
                    if (CarryTriggerColliders.TryGetValue(keyId, out var triggers))
                    {
                        if (triggers != null)
                        {
                            foreach (var col in triggers)
                            {
                                if (col != null)
                                {
                                    col.isTrigger = false;
                                }
                            }
                        }
                        CarryTriggerColliders.Remove(keyId);
                    }

                    // If the removed passenger is the local player, passenger mode ends. If it is
                    // the local carrier's representative passenger, carrying ends even when other
                    // passengers remain; UpdateCarryLogic recomputes _isCarrying from the table on
                    // its next frame.
                    if (local != null)
                    {
                        if (keyId == localViewId)
                        {
                            // Local player was removed from ActiveCarries
                            if (_isBeingCarried)
                            {
                                _isBeingCarried = false;
                                _myCarrier = null;
                                PlayerTumble localTumble = GetPlayerTumble(local);
                                if (localTumble != null)
                                    localTumble.TumbleRequest(false, false);
                                local.TumbleStop();
                                if (PlayerController.instance != null)
                                {
                                    PlayerController.instance.enabled = true;
                                }
                                local.UpdateState(false, false, false, false, false);
                            }
                        }
                        else
                        {
                            // Check if removed entity is a player carried by local player
                            if (_myCarriedPlayer != null && _myCarriedPlayer.photonView != null && _myCarriedPlayer.photonView.ViewID == keyId)
                            {
                                if (_isCarrying)
                                {
                                    _isCarrying = false;
                                    _myCarriedPlayer = null;
                                    _myCarriedHead = null;
                                    _releaseTimer = 0f;
                                }
                            }
                            // Check if removed entity is a corpse carried by local player
                            else if (_myCarriedHead != null && _myCarriedHead.GetComponent<PhotonView>() != null && _myCarriedHead.GetComponent<PhotonView>().ViewID == keyId)
                            {
                                if (_isCarrying)
                                {
                                    _isCarrying = false;
                                    _myCarriedPlayer = null;
                                    _myCarriedHead = null;
                                    _releaseTimer = 0f;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs every frame while the mod is enabled: cooldowns, handshake retries, the master's
        /// settings broadcast, due collision restores, the timed sweeps, then UpdateCarryLogic.
        /// Because the sweeps run first, flags they clear are already false when input is handled
        /// in the same frame.
        /// </summary>
        private void Update()
        {
            // Check master switch at top of Update, skip logic if disabled
            if (!Plugin.IsStaticModEnabled()) return;

            // Tick down X-key short tap cooldown
            if (_xKeyCarryCooldown > 0f)
            {
                // Clamped at 0 so UpdateCarryLogic's <= 0 test passes as soon as the 3 s have
                // elapsed.
                _xKeyCarryCooldown -= Time.deltaTime;
                if (_xKeyCarryCooldown < 0f) _xKeyCarryCooldown = 0f;
            }

            // 防止由于模组加载乱序导致客户端缺失，在房间内如果客户端未确认安装则周期发送握手请求
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
            {
                // The master always counts as having the mod. A client without a confirmed reply
                // resends the handshake whenever the 2 s countdown runs out. The timer starts at
                // 0, so the first retry goes out on the first frame in a room.
                if (PhotonNetwork.IsMasterClient)
                {
                    _isHostModInstalled = true;
                }
                else
                {
                    if (!_isHostModInstalled)
                    {
                        _handshakeRetryTimer -= Time.deltaTime;
                        if (_handshakeRetryTimer <= 0f)
                        {
                            _handshakeRetryTimer = 2f; // Check every 2 seconds
                            SendCarryEventToHost(PhotonNetwork.LocalPlayer.ActorNumber, 0, 0, 3);
                        }
                    }
                    else
                    {
                        // Held at 0 while confirmed, so if ResetState later withdraws the
                        // confirmation the next frame retries at once.
                        _handshakeRetryTimer = 0f;
                    }
                }
            }

            // Periodic configuration sync broadcast from host (Reliable event, min interval 5 seconds)
            if (PhotonNetwork.IsMasterClient)
            {
                // The master copies its own settings into the Host* values every frame, so what it
                // broadcasts always matches its current config.
                Plugin.HostMaxCarryCount = Plugin.MaxCarryCount();
                Plugin.HostCarryPosition = Plugin.CarryPositionMode();
                Plugin.HostCarryHeight = Plugin.CarryHeight();
                
                _configSyncTimer -= Time.deltaTime;
                if (_configSyncTimer <= 0f)
                {
                    _configSyncTimer = 5f; // Set minimal interval of 5 seconds
                    
                    // Settings payload: max count, hold time, position mode as an int, height, and
                    // 7 as the action code. OnEvent reads the code from the last slot, which tells
                    // this 5-element message apart from the 4-element carry messages.
                    object[] configData = new object[5]
                    {
                        Plugin.HostMaxCarryCount,
                        Plugin.RequiredHoldTime(),
                        (int)Plugin.HostCarryPosition,
                        Plugin.HostCarryHeight,
                        7
                    };
                    
                    RaiseEventOptions options = new RaiseEventOptions
                    {
                        Receivers = ReceiverGroup.All
                    };
                    try
                    {
                        // Sent to everyone including the master itself. OnEvent accepts code 7
                        // only from the master, so the master's own copy just reapplies the same
                        // values.
                        PhotonNetwork.RaiseEvent(CarryEventCode, configData, options, SendOptions.SendReliable);
                    }
                    catch { }
                }
            }

            // Process due collision restorations
            for (int i = PendingRestores.Count - 1; i >= 0; i--)
            {
                // Walked from the end so RemoveAt never shifts an entry not yet visited. An entry
                // is removed before the restore is tried, so one whose carrier or passenger no
                // longer resolves is discarded.
                var restore = PendingRestores[i];
                if (Time.time >= restore.RestoreTime)
                {
                    PendingRestores.RemoveAt(i);
                    try
                    {
                        var carrier = FindPlayerAvatarByViewID(restore.CarrierViewId);
                        if (restore.IsHead)
                        {
                            var head = FindPlayerDeathHeadByViewID(restore.CarriedViewId);
                            if (carrier != null && head != null)
                            {
                                SetCollisionIgnoreHead(carrier, head, false);
                            }
                        }
                        else
                        {
                            var carried = FindPlayerAvatarByViewID(restore.CarriedViewId);
                            if (carrier != null && carried != null)
                            {
                                SetCollisionIgnore(carrier, carried, false);
                            }
                        }
                    }
                    catch { }
                }
            }

            // Every 3 s rather than every frame, because each carry entry in the sweep searches
            // the player list.
            _offlineCleanupTimer += Time.deltaTime;
            if (_offlineCleanupTimer >= 3f)
            {
                _offlineCleanupTimer = 0f;
                CleanupOfflineCarries();
            }

            ScanOrphanTriggerColliders();

            // Once a second, checks that the objects behind the local passenger and carrier flags
            // are still active and have a positive view ID.
            _orphanCheckTimer += Time.deltaTime;
            if (_orphanCheckTimer >= 1f)
            {
                _orphanCheckTimer = 0f;
                PlayerAvatar local = PlayerAvatar.instance;
                if (local != null)
                {
                    if (_isBeingCarried)
                    {
                        // A carrier that is destroyed, inactive or has a view ID of 0 or less ends
                        // the carry on this client alone; no event is sent.
                        if (_myCarrier == null || _myCarrier.gameObject == null || !_myCarrier.gameObject.activeInHierarchy || (_myCarrier.photonView != null && _myCarrier.photonView.ViewID <= 0))
                        {
                            _isBeingCarried = false;
                            _myCarrier = null;
                            // Its table entry goes too, so the carrier's pose no longer holds it.
                            if (local.photonView != null)
                                ActiveCarries.Remove(local.photonView.ViewID);
                            PlayerTumble localTumble = GetPlayerTumble(local);
                            if (localTumble != null)
                                localTumble.TumbleRequest(false, false);
                            // The bodies made kinematic and the crouch forced at the carry are released too.
                            Rigidbody localTumbleRb = localTumble != null ? GetTumbleRb(localTumble) : null;
                            if (localTumbleRb != null)
                                localTumbleRb.isKinematic = false;
                            Rigidbody localAvatarRb = local.GetComponent<Rigidbody>();
                            if (localAvatarRb != null)
                                localAvatarRb.isKinematic = false;
                            local.TumbleStop();
                            if (PlayerController.instance != null)
                            {
                                PlayerController.instance.enabled = true;
                                PlayerController.instance.Crouching = false;
                                if (Plugin.Ref_PlayerControllerToggleCrouch != null)
                                    Plugin.Ref_PlayerControllerToggleCrouch.Invoke(PlayerController.instance) = false;
                                if (Plugin.Ref_PlayerControllerCrouchOverrideTimer != null)
                                    Plugin.Ref_PlayerControllerCrouchOverrideTimer.Invoke(PlayerController.instance) = 0f;
                                if (PlayerController.instance.rb != null)
                                    PlayerController.instance.rb.isKinematic = false;
                            }
                            local.UpdateState(false, false, false, false, false);
                        }
                    }

                    if (_isCarrying && _myCarriedPlayer != null)
                    {
                        // The same liveness test for the carrier's representative passenger. On
                        // failure carrying ends, and the healthGrab StaticGrabObject that
                        // HandleCarryAction enabled at carry start is disabled again.
                        if (_myCarriedPlayer.gameObject == null || !_myCarriedPlayer.gameObject.activeInHierarchy || (_myCarriedPlayer.photonView != null && _myCarriedPlayer.photonView.ViewID <= 0))
                        {
                            _isCarrying = false;
                            _myCarriedPlayer = null;
                            _myCarriedHead = null;
                            _releaseTimer = 0f;
                            try
                            {
                                if (local.healthGrab != null)
                                {
                                    StaticGrabObject healthGrabObj = Plugin.Ref_HealthGrabStaticGrabObject != null ? Plugin.Ref_HealthGrabStaticGrabObject.Invoke(local.healthGrab) : null;
                                    if (healthGrabObj != null)
                                    {
                                        healthGrabObj.enabled = false;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }

            // Tick down reminder prompt
            if (_hostModMissingPromptTimer > 0)
            {
                _hostModMissingPromptTimer -= Time.deltaTime;
            }

            // Input and per-frame carry upkeep run last, after all the sweeps above.
            UpdateCarryLogic();
        }

        /// <summary>
        /// Steers rigidbodies this client drives. Section 1 moves the local passenger's own tumble
        /// body, section 2 heads carried by the local player, and section 3 heads this client owns
        /// while someone else carries them. Timed overrides are refreshed every
        /// PhysThrottleInterval, while velocity steering runs on every physics step.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Plugin.IsStaticModEnabled()) return;

            _physThrottle += Time.fixedDeltaTime;
            bool shouldUpdatePhysics = _physThrottle >= PhysThrottleInterval;
            if (shouldUpdatePhysics)
            {
                _physThrottle = 0f;
            }

            // 1. Local passenger physics (only when _isBeingCarried)
            if (_isBeingCarried && _myCarrier != null)
            {
                PlayerAvatar local = PlayerAvatar.instance;
                if (local != null)
                {
                    // Cached on first use and cleared whenever passenger mode ends, so a carry
                    // after a respawn fetches fresh components.
                    if (_localTumble == null)
                    {
                        _localTumble = GetPlayerTumble(local);
                    }
                    PlayerTumble localTumble = _localTumble;
                    if (localTumble != null)
                    {
                        if (shouldUpdatePhysics)
                        {
                            // Refreshed every 0.1 s with a 0.5 s duration, so the override never
                            // lapses while the carry lasts.
                            SetPassengerTumbleOverrideTime(localTumble, 0.5f);
                        }

                        if (_localTumblePgo == null)
                        {
                            _localTumblePgo = GetTumblePhysGrabObject(localTumble);
                        }
                        PhysGrabObject localPgo = _localTumblePgo;

                        int targetViewId = (local.photonView != null) ? local.photonView.ViewID : 0;
                        // Prefers the tumble body LateUpdate cached for this view ID. The carrier
                        // body is kept in _myCarrierRb and fetched again once that object is
                        // destroyed.
                        Rigidbody victimRb = Plugin.CarriedTumbleRbCache.TryGetValue(targetViewId, out var cachedTumbleRb) && cachedTumbleRb != null
                            ? cachedTumbleRb
                            : GetTumbleRb(localTumble);
                        Rigidbody carrierRb = (_myCarrierRb != null && _myCarrierRb.gameObject != null) ? _myCarrierRb : (_myCarrierRb = _myCarrier.GetComponent<Rigidbody>());

                        // Without all three components this step is skipped, and the passenger is
                        // held only by LateUpdate's kinematic placement.
                        if (localPgo != null && victimRb != null && carrierRb != null)
                        {
                            // Render static physics restrictions throttled at 0.1s to prevent dragging heat and resources
                            if (shouldUpdatePhysics)
                            {
                                // Material, zero gravity, impact, enemy hurt, tumble UI and mass
                                // overrides each last 0.1 to 0.2 s, so refreshing them every 0.1 s
                                // keeps them in force continuously.
                                localPgo.OverrideMaterial(SlipperyMat, 0.1f);
                                localPgo.OverrideZeroGravity(0.2f);
                                DisablePhysGrabObjectImpact(localPgo, 0.2f);
                                localTumble.OverrideEnemyHurt(0.1f);
                                if (local.physGrabber != null)
                                    localTumble.OverrideTumbleUIDisable(0.2f);
                                localPgo.OverrideMass(0.05f, 0.1f);
                            }

                            int passengerIndex = 0;
                            int passengerCount = 1;

                            int carrierViewId = (_myCarrier.photonView != null) ? _myCarrier.photonView.ViewID : 0;
                            if (carrierViewId != 0 && targetViewId != 0)
                            {
                                // Builds this carrier's passengers sorted by start time to find
                                // the local slot in the same order LateUpdate uses. An ID missing
                                // from the list falls back to slot 0. The count is then 0, which
                                // every layout treats like a single passenger.
                                List<int> sortedTargets = new List<int>();
                                foreach (var kvp in ActiveCarries)
                                {
                                    if (kvp.Value == carrierViewId)
                                    {
                                        sortedTargets.Add(kvp.Key);
                                    }
                                }

                                if (sortedTargets.Count > 1)
                                {
                                    for (int i = 0; i < sortedTargets.Count - 1; i++)
                                    {
                                        for (int j = 0; j < sortedTargets.Count - i - 1; j++)
                                        {
                                            float timeI = CarryStartTimes.TryGetValue(sortedTargets[j], out var t1) ? t1 : 0f;
                                            float timeI1 = CarryStartTimes.TryGetValue(sortedTargets[j + 1], out var t2) ? t2 : 0f;
                                            if (timeI > timeI1)
                                            {
                                                int temp = sortedTargets[j];
                                                sortedTargets[j] = sortedTargets[j + 1];
                                                sortedTargets[j + 1] = temp;
                                            }
                                        }
                                    }
                                }

                                passengerCount = sortedTargets.Count;
                                passengerIndex = sortedTargets.IndexOf(targetViewId);
                                if (passengerIndex < 0) passengerIndex = 0;
                            }

                            // Pose of this passenger's slot
                            Vector3 targetPos;
                            Quaternion targetRot;
                            CalcCarryPose(_myCarrier, passengerIndex, passengerCount, out targetPos, out targetRot);

                            // Restore general physical forces
                            if (GetPlayerIsTumbling(local))
                            {
                                if (victimRb.isKinematic)
                                {
                                    victimRb.isKinematic = false;
                                }
                                Vector3 carrierVelocity = carrierRb.GetPointVelocity(victimRb.position);
                                victimRb.velocity = carrierVelocity;
                                Vector3 dPos = targetPos - victimRb.position;
                                victimRb.velocity += (dPos / Time.fixedDeltaTime) * 0.08f;
                                victimRb.angularVelocity = carrierRb.angularVelocity;
                                // The torque from SemiFunc.PhysFollowRotation toward targetRot is
                                // applied as a velocity change, which ignores the body's mass.
                                Vector3 torque = SemiFunc.PhysFollowRotation(localTumble.transform, targetRot, victimRb, 0.5f);
                                victimRb.AddTorque(torque, ForceMode.VelocityChange);
                            }
                            else
                            {
                                // Not tumbling: the body is made kinematic and placed exactly at
                                // the slot, and the avatar transform is moved there too.
                                if (!victimRb.isKinematic)
                                {
                                    victimRb.isKinematic = true;
                                }
                                victimRb.position = targetPos;
                                victimRb.rotation = targetRot;

                                local.transform.position = targetPos;
                                local.transform.rotation = targetRot;
                            }
                        }
                    }
                }
            }

            // 2. Carried corpse head physics (only when _isCarrying)
            if (_isCarrying)
            {
                PlayerAvatar local = PlayerAvatar.instance;
                if (local != null)
                {
                    // The shared buffer is read in this loop without another call to
                    // GetMyCarriedTargets in between, so its contents stay stable for the loop.
                    List<int> myTargets = GetMyCarriedTargets();
                    int passengerCountVal = myTargets.Count;

                    for (int passengerIndex = 0; passengerIndex < passengerCountVal; passengerIndex++)
                    {
                        int passengerViewId = myTargets[passengerIndex];

                        PlayerDeathHead passengerHead = null;
                        // Only heads are steered here. An avatar passenger's view has no
                        // PlayerDeathHead, so it resolves to null and is skipped.
                        if (!_lateHeadCache.TryGetValue(passengerViewId, out passengerHead) || passengerHead == null)
                        {
                            passengerHead = FindPlayerDeathHeadByViewID(passengerViewId);
                            if (passengerHead != null)
                            {
                                _lateHeadCache[passengerViewId] = passengerHead;
                            }
                        }
                            
                        // The head is steered only when its grab object, that object's rigidbody
                        // and a carrier body are all present.
                        if (passengerHead != null)
                        {
                            PhysGrabObject headPgo = passengerHead.GetComponent<PhysGrabObject>();
                            Rigidbody headRb = headPgo != null ? headPgo.rb : null;
                            // The local PlayerController body is the velocity source when
                            // available, otherwise the avatar's own Rigidbody.
                            Rigidbody carrierRb = (PlayerController.instance != null && PlayerController.instance.rb != null) 
                                ? PlayerController.instance.rb 
                                : local.GetComponent<Rigidbody>();
                            
                            if (headPgo != null && headRb != null && carrierRb != null)
                            {
                                PhotonView headPv = passengerHead.GetComponent<PhotonView>();
                                // Ownership of the head's view is requested on every step until
                                // this client owns it.
                                if (headPv != null && !headPv.IsMine)
                                {
                                    headPv.RequestOwnership();
                                }

                                // Render static physics restrictions throttled at 0.1s to prevent dragging heat and resources
                                if (shouldUpdatePhysics)
                                {
                                    headPgo.OverrideMaterial(SlipperyMat, 0.1f);
                                    headPgo.OverrideZeroGravity(0.2f);
                                    DisablePhysGrabObjectImpact(headPgo, 0.2f);
                                    headPgo.OverrideMass(0.05f, 0.1f);
                                }

                                // Pose of this passenger's slot
                                Vector3 targetPos;
                                Quaternion targetRot;
                                // The slot index counts all of the local player's targets, avatars
                                // included, so a head keeps the slot the other pose code gives it.
                                CalcCarryPose(local, passengerIndex, passengerCountVal, out targetPos, out targetRot);

                                // Velocity / Angular Velocity to calibrate physics without drag
                                Vector3 carrierVelocity = carrierRb.GetPointVelocity(headRb.position);
                                headRb.velocity = carrierVelocity;
                                Vector3 dPos = targetPos - headRb.position;
                                // The same steering as for the local passenger: the carrier's
                                // point velocity plus 8% of the gap per step, and the carrier's
                                // angular velocity.
                                headRb.velocity += (dPos / Time.fixedDeltaTime) * 0.08f;
                                headRb.angularVelocity = carrierRb.angularVelocity;
                                Vector3 torque = SemiFunc.PhysFollowRotation(passengerHead.transform, targetRot, headRb, 0.5f);
                                headRb.AddTorque(torque, ForceMode.VelocityChange);
                            }
                        }
                    }
                }
            }

            // 3. Distributed dummy models for "online players who installed CarryFriend carrying the head dummy."
            ExecuteDistributedHeadCarryDummy();
        }

        /// <summary>
        /// Runs each frame after Update on every client. It groups ActiveCarries by carrier and
        /// forces every avatar passenger into its slot: transform, the values behind the Plugin
        /// position and rotation accessors, kinematic rigidbodies, tumble state and colliders.
        /// Heads are not placed here.
        /// </summary>
        private void LateUpdate()
        {
            if (!Plugin.IsStaticModEnabled()) return;

            _lateUpdateTick -= Time.deltaTime;
            bool shouldUpdatePoses = _lateUpdateTick <= 0f;
            if (shouldUpdatePoses)
            {
                // Once-per-second gate for the hurt collider and trigger passes below.
                _lateUpdateTick = 1f;
            }

            // Throttled tumbling state override at 0.1s to minimize per-frame Managed to Native overhead
            _lateUpdateOverrideTick -= Time.deltaTime;
            bool shouldUpdatePhysics = _lateUpdateOverrideTick <= 0f;
            if (shouldUpdatePhysics)
            {
                _lateUpdateOverrideTick = PhysThrottleInterval;
            }

            // Resetting the index lets GetPoolList reuse last frame's lists. Clearing
            // _carrierGroups drops carriers that no longer have passengers.
            _listPoolIndex = 0;
            _carrierGroups.Clear();
            foreach (var kvp in ActiveCarries)
            {
                int passengerViewId = kvp.Key;
                int carrierViewId = kvp.Value;
                if (!_carrierGroups.TryGetValue(carrierViewId, out var list))
                {
                    // A carrier's first passenger borrows a pooled list, and later passengers of
                    // the same carrier append to it.
                    list = GetPoolList();
                    _carrierGroups[carrierViewId] = list;
                }
                list.Add(passengerViewId);
            }

            foreach (var group in _carrierGroups)
            {
                List<int> passengers = group.Value;

                // The same start-time order as GetMyCarriedTargets, so the slot a passenger gets
                // here matches the slot its own client computes in FixedUpdate.
                if (passengers.Count > 1)
                {
                    for (int i = 0; i < passengers.Count - 1; i++)
                    {
                        for (int j = 0; j < passengers.Count - i - 1; j++)
                        {
                            float timeJ = CarryStartTimes.TryGetValue(passengers[j], out var t1) ? t1 : 0f;
                            float timeJ1 = CarryStartTimes.TryGetValue(passengers[j + 1], out var t2) ? t2 : 0f;
                            if (timeJ > timeJ1)
                            {
                                int temp = passengers[j];
                                passengers[j] = passengers[j + 1];
                                passengers[j + 1] = temp;
                            }
                        }
                    }
                }
            }

            // Batch process positions per carrier group
            foreach (var group in _carrierGroups)
            {
                int carrierViewId = group.Key;
                List<int> passengers = group.Value;

                // Find carrier avatar
                PlayerAvatar carrier = null;
                // The carrier is taken from the cache, or looked up and cached when missing or
                // destroyed.
                if (!_lateAvatarCache.TryGetValue(carrierViewId, out carrier) || carrier == null)
                {
                    carrier = FindPlayerAvatarByViewID(carrierViewId);
                    if (carrier != null)
                    {
                        _lateAvatarCache[carrierViewId] = carrier;
                    }
                }
                // Without a resolvable carrier, the whole group stays where it is this frame.
                if (carrier == null) continue;

                int passengerCount = passengers.Count;
                for (int passengerIndex = 0; passengerIndex < passengerCount; passengerIndex++)
                {
                    int targetViewId = passengers[passengerIndex];

                    // Find the passenger player avatar
                    if (!ActiveCarries.ContainsKey(targetViewId)) continue;

                    PlayerAvatar carried = null;
                    if (!_lateAvatarCache.TryGetValue(targetViewId, out carried) || carried == null)
                    {
                        carried = FindPlayerAvatarByViewID(targetViewId);
                        if (carried != null)
                        {
                            _lateAvatarCache[targetViewId] = carried;
                        }
                    }
                    // Head passengers never resolve as avatars, so they are skipped here and moved
                    // in FixedUpdate instead.
                    if (carried == null) continue;

                    // Pose of this passenger's slot
                    Vector3 targetPos;
                    Quaternion targetRot;
                    CalcCarryPose(carrier, passengerIndex, passengerCount, out targetPos, out targetRot);

                    // Force physics synchronization
                    carried.transform.position = targetPos;
                    carried.transform.rotation = targetRot;

                    // The slot pose is also written through the four Plugin position and rotation
                    // accessors, each skipped while its accessor is null.
                    if (Plugin.Ref_ClientPosition != null)
                    {
                        Plugin.Ref_ClientPosition.Invoke(carried) = targetPos;
                    }
                    if (Plugin.Ref_ClientPositionCurrent != null)
                    {
                        Plugin.Ref_ClientPositionCurrent.Invoke(carried) = targetPos;
                    }
                    if (Plugin.Ref_ClientRotation != null)
                    {
                        Plugin.Ref_ClientRotation.Invoke(carried) = targetRot;
                    }
                    if (Plugin.Ref_ClientRotationCurrent != null)
                    {
                        Plugin.Ref_ClientRotationCurrent.Invoke(carried) = targetRot;
                    }

                    // Runs every frame, so any passenger collider found solid again is turned back
                    // into a trigger within a frame.
                    EnsurePassengerCollidersAreTriggers(carried);

                    // Kinematic sync for passenger avatar rigidbody
                    if (!Plugin.CarriedAvatarRbCache.TryGetValue(targetViewId, out Rigidbody avatarRb) || avatarRb == null)
                    {
                        avatarRb = carried.GetComponent<Rigidbody>();
                        if (avatarRb != null)
                            Plugin.CarriedAvatarRbCache[targetViewId] = avatarRb;
                    }

                    // The avatar body is held kinematic and placed at the slot, so physics cannot
                    // push the passenger away between frames.
                    if (avatarRb != null)
                    {
                        if (!avatarRb.isKinematic)
                        {
                            avatarRb.isKinematic = true;
                        }
                        // Rigidbody position and rotation are set alongside the transform, so the
                        // kinematic body and the transform agree.
                        avatarRb.position = targetPos;
                        avatarRb.rotation = targetRot;
                    }
                    if (!GetPlayerIsLocal(carried))
                    {
                        try
                        {
                            if (Plugin.Ref_ClientPosition != null) Plugin.Ref_ClientPosition.Invoke(carried) = targetPos;
                            if (Plugin.Ref_ClientPositionCurrent != null) Plugin.Ref_ClientPositionCurrent.Invoke(carried) = targetPos;
                        }
                        catch { }
                    }

                    // Keep passenger's tumbling state and colliders active (throttled)
                    if (!Plugin.CarriedTumbleCache.TryGetValue(targetViewId, out PlayerTumble tumble) || tumble == null)
                    {
                        // The tumble is looked up once per view ID and cached in
                        // Plugin.CarriedTumbleCache for later frames.
                        tumble = GetPlayerTumble(carried);
                        if (tumble != null)
                            Plugin.CarriedTumbleCache[targetViewId] = tumble;
                    }
                    if (tumble != null)
                    {
                        // Enforce forced active tumbling state by periodically toggling tumble request (throttled to 0.8s)
                        if (!GetPlayerIsTumbling(carried))
                        {
                            // A passenger that is not tumbling gets a tumble request at most every
                            // 0.8 s, timed per view ID in Plugin.TumbleEnforceTimers. The request
                            // and its debug log therefore do not repeat every frame.
                            if (!Plugin.TumbleEnforceTimers.TryGetValue(targetViewId, out float enforceTimestamp) || Time.time - enforceTimestamp >= 0.8f)
                            {
                                Plugin.TumbleEnforceTimers[targetViewId] = Time.time;
                                tumble.TumbleRequest(true, false);
                                Plugin.Log.LogDebug($"[CarryFriend] Enforced tumble state on passenger {targetViewId}");
                            }
                        }

                        // The tumble override is refreshed every 0.1 s with a 0.5 s duration. The
                        // move sound override below is set every frame for 0.2 s.
                        if (shouldUpdatePhysics)
                        {
                            SetPassengerTumbleOverrideTime(tumble, 0.5f);
                        }

                        tumble.OverrideDisableTumbleMoveSound(0.2f);

                        // Sync Rigidbody
                        if (!Plugin.CarriedTumbleRbCache.TryGetValue(targetViewId, out Rigidbody cachedRb) || cachedRb == null)
                        {
                            // The tumble's rigidbody is fetched through the Plugin accessor once
                            // and cached per view ID.
                            cachedRb = GetTumbleRb(tumble);
                            if (cachedRb != null)
                                Plugin.CarriedTumbleRbCache[targetViewId] = cachedRb;
                        }

                        // The tumble body is also made kinematic and pinned to the slot, like the
                        // avatar body above.
                        if (cachedRb != null)
                        {
                            if (!cachedRb.isKinematic)
                            {
                                cachedRb.isKinematic = true;
                            }
                            cachedRb.position = targetPos;
                            cachedRb.rotation = targetRot;
                        }

                        // Once a second the tumble's hurt collider object is deactivated, and its
                        // Collider is disabled and cached, so RestoreHurtCollider can switch both
                        // back on drop.
                        if (shouldUpdatePoses)
                        {
                            if (tumble.hurtCollider != null)
                            {
                                tumble.hurtCollider.gameObject.SetActive(false);
                                Collider hurtColl;
                                if (CarriedHurtColliderCache.TryGetValue(targetViewId, out var cachedColl) && cachedColl != null)
                                {
                                    hurtColl = cachedColl;
                                }
                                else
                                {
                                    // The Collider is fetched from the hurt collider object only
                                    // when no live cached one exists.
                                    hurtColl = tumble.hurtCollider.GetComponent<Collider>();
                                    if (hurtColl != null)
                                    {
                                        CarriedHurtColliderCache[targetViewId] = hurtColl;
                                    }
                                }
                                
                                if (hurtColl != null && hurtColl.enabled)
                                {
                                    hurtColl.enabled = false;
                                }
                            }
                        }
                    }

                    // If carried player is the local player, synchronize PlayerController transform/rigidbody to prevent RPC oscillation
                    if (GetPlayerIsLocal(carried) && PlayerController.instance != null)
                    {
                        try
                        {
                            // On the passenger's own client the controller sits 0.3 m below the
                            // slot and is made kinematic. Its fall loop override is refreshed each
                            // frame for 0.2 s.
                            Vector3 pcPos = targetPos + (Vector3.down * 0.3f);
                            PlayerController.instance.transform.position = pcPos;
                            PlayerController.instance.transform.rotation = targetRot;
                            Rigidbody pcRb = PlayerController.instance.rb;
                            if (pcRb != null)
                            {
                                if (!pcRb.isKinematic) pcRb.isKinematic = true;
                                pcRb.position = pcPos;
                                pcRb.rotation = targetRot;
                            }
                            if (PlayerController.instance.CollisionController != null)
                            {
                                PlayerController.instance.CollisionController.OverrideDisableFallLoop(0.2f);
                            }
                        }
                        catch { }
                    }

                    // Absolute Detector Physics Silencing Layer in LateUpdate (throttled at 1s)
                    if (shouldUpdatePoses)
                    {
                        try
                        {
                            // Once a second, this pass records any enabled solid collider under
                            // the avatar as a trigger. It covers only the avatar's hierarchy,
                            // while EnsurePassengerCollidersAreTriggers also covers the tumble
                            // object.
                            if (!CarryTriggerColliders.TryGetValue(targetViewId, out var colliderList))
                            {
                                colliderList = new List<Collider>();
                                CarryTriggerColliders[targetViewId] = colliderList;
                            }
                            // The true argument includes colliders on inactive children, so they
                            // are converted too.
                            Collider[] colliders = carried.GetComponentsInChildren<Collider>(true);
                            foreach (var col in colliders)
                            {
                                if (col != null && col.enabled && !col.isTrigger)
                                {
                                    col.isTrigger = true;
                                    if (!colliderList.Contains(col))
                                    {
                                        colliderList.Add(col);
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Turns every enabled solid collider into a trigger: under the avatar, under its
        /// PlayerTumble and in the tumble's colliders list. Each one is recorded in
        /// CarryTriggerColliders so drops and resets can undo exactly those. Colliders that were
        /// already triggers or disabled are not recorded, so they are never reverted by this code.
        /// </summary>
        private void EnsurePassengerCollidersAreTriggers(PlayerAvatar carriedPlayer)
        {
            if (carriedPlayer == null || carriedPlayer.photonView == null) return;
            int viewId = carriedPlayer.photonView.ViewID;

            try
            {
                if (!CarryTriggerColliders.TryGetValue(viewId, out var colliderList))
                {
                    colliderList = new List<Collider>();
                    CarryTriggerColliders[viewId] = colliderList;
                }

                // The avatar's colliders come first; the tumble's hierarchy and its colliders list
                // follow, adding only colliders not yet recorded.
                Collider[] carriedPlayerColliders = carriedPlayer.GetComponentsInChildren<Collider>(true);
                foreach (var col in carriedPlayerColliders)
                {
                    if (col != null && col.enabled && !col.isTrigger)
                    {
                        col.isTrigger = true;
                        // Contains keeps a collider from being listed twice across the three
                        // sources and repeated frames. The check is linear in the list's length.
                        if (!colliderList.Contains(col))
                        {
                            colliderList.Add(col);
                        }
                    }
                }

                PlayerTumble carriedTumble = GetPlayerTumble(carriedPlayer);
                if (carriedTumble != null)
                {
                    // The tumble object's own hierarchy, which may hold colliders outside the
                    // avatar's.
                    Collider[] tumbleColliders = carriedTumble.GetComponentsInChildren<Collider>(true);
                    foreach (var col in tumbleColliders)
                    {
                        if (col != null && col.enabled && !col.isTrigger)
                        {
                            col.isTrigger = true;
                            if (!colliderList.Contains(col))
                            {
                                colliderList.Add(col);
                            }
                        }
                    }

                    // The tumble's colliders list is scanned too, for colliders the hierarchy
                    // search did not reach.
                    if (carriedTumble.colliders != null)
                    {
                        foreach (var col in carriedTumble.colliders)
                        {
                            if (col != null && col.enabled && !col.isTrigger)
                            {
                                col.isTrigger = true;
                                if (!colliderList.Contains(col))
                                {
                                    colliderList.Add(col);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-enables the cached hurt collider and reactivates its object when inactive. An ID
        /// without an entry changes nothing.
        /// </summary>
        internal void RestoreHurtCollider(int viewId)
        {
            try
            {
                if (CarriedHurtColliderCache.TryGetValue(viewId, out var col) && col != null)
                {
                    if (!col.enabled)
                    {
                        col.enabled = true;
                    }
                    if (col.gameObject != null && !col.gameObject.activeInHierarchy)
                    {
                        col.gameObject.SetActive(true);
                    }
                }
            }
            catch { }
            // Removed after the try, so the entry is forgotten even when the collider was
            // destroyed or the restore threw.
            CarriedHurtColliderCache.Remove(viewId);
        }

        // Send network event
        // 0 = CarrierViewId, 1 = TargetViewId, 2 = TargetType (1=Player, 2=Head), 3 = ActionType (1=Carry/Sync, 2=Drop)
        private void SendCarryEvent(int carrierViewId, int targetViewId, int targetType, int actionType)
        {
            // Offline, the action is applied straight away on this machine. Online it is broadcast
            // reliably to everyone including the sender, so every client, this one included,
            // applies it in OnEvent. There only the master's messages, or drops from the pair's
            // owners, are accepted.
            if (!SemiFunc.IsMultiplayer())
            {
                HandleCarryAction(carrierViewId, targetViewId, targetType, actionType);
                return;
            }

            try
            {
                // Payload layout: carrier view ID, target view ID, target type, and action code
                // last.
                object[] eventData = new object[] { carrierViewId, targetViewId, targetType, actionType };
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
                PhotonNetwork.RaiseEvent(CarryEventCode, eventData, options, SendOptions.SendReliable);
            }
            catch { }
        }

        // Client requests to the Master Client for carry modes (avoiding others intercepting synchronization packets)
        private void SendCarryEventToHost(int carrierViewId, int targetViewId, int targetType, int actionType)
        {
            // Offline the action is applied locally; codes other than 1 and 2 change no carry
            // state in HandleCarryAction.
            if (!SemiFunc.IsMultiplayer())
            {
                HandleCarryAction(carrierViewId, targetViewId, targetType, actionType);
                return;
            }

            try
            {
                object[] eventData = new object[] { carrierViewId, targetViewId, targetType, actionType };
                // Online only the master client receives it, so a client's request is checked by
                // the master before anything is broadcast.
                RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };
                PhotonNetwork.RaiseEvent(CarryEventCode, eventData, options, SendOptions.SendReliable);
            }
            catch { }
        }

        // Send sync code to target player
        private void SendCarryEventToPlayer(int targetActorNumber, int carrierViewId, int targetViewId, int targetType, int actionType)
        {
            // Used by the master to replay carries to one actor; offline it does nothing.
            if (!SemiFunc.IsMultiplayer()) return;

            try
            {
                object[] eventData = new object[] { carrierViewId, targetViewId, targetType, actionType };
                // TargetActors limits delivery to the one actor number given.
                RaiseEventOptions options = new RaiseEventOptions { TargetActors = new int[] { targetActorNumber } };
                PhotonNetwork.RaiseEvent(CarryEventCode, eventData, options, SendOptions.SendReliable);
            }
            catch { }
        }

        /// <summary>
        /// Handles this component's Photon messages by the action code in the last array slot. Code
        /// 7 carries settings, 3 is the handshake, 4 its reply, and 5 and 6 are carry and drop
        /// requests handled on the master. Every other code, 1 and 2 among them, goes to
        /// HandleCarryAction when the sender is allowed. Malformed payloads throw inside the try
        /// and are ignored.
        /// </summary>
        private void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code == CarryEventCode)
            {
                try
                {
                    // Messages with fewer than four elements are ignored.
                    object[] data = (object[])photonEvent.CustomData;
                    if (data != null && data.Length >= 4)
                    {
                        // The code is read from the last element because the settings message has
                        // 5 elements and the others 4.
                        int actionType = Convert.ToInt32(data[data.Length - 1]);
                        int senderActor = photonEvent.Sender;
                        // Sender authority is judged by comparing the sender's actor number with
                        // the current master's.
                        bool fromMaster = PhotonNetwork.MasterClient != null && senderActor == PhotonNetwork.MasterClient.ActorNumber;

                        if (actionType == 7)
                        {
                            if (!fromMaster) return;
                            // Configuration sync code: [maxCarryCount, requiredHoldTime, carryPositionMode, carryHeight, 7]
                            Plugin.HostMaxCarryCount = Convert.ToInt32(data[0]);
                            try
                            {
                                // An unconvertible hold time keeps the previous value; the max
                                // count above has no such guard, so a bad value there ends the
                                // handling.
                                Plugin.HostRequiredHoldTime = Convert.ToSingle(data[1]);
                            }
                            catch { }
                            
                            if (data.Length >= 4)
                            {
                                try
                                {
                                    // Mode numbers map to the CarryPosition values listed. Any
                                    // other number, 1 included, becomes CarryPosition.头顶上.
                                    int posModeInt = Convert.ToInt32(data[2]);
                                    if (posModeInt == 0) Plugin.HostCarryPosition = CarryPosition.背上;
                                    else if (posModeInt == 2) Plugin.HostCarryPosition = CarryPosition.环绕飞行;
                                    else if (posModeInt == 3) Plugin.HostCarryPosition = CarryPosition.垂直背起;
                                    else if (posModeInt == 4) Plugin.HostCarryPosition = CarryPosition.火车队列;
                                    else if (posModeInt == 5) Plugin.HostCarryPosition = CarryPosition.身前怀抱;
                                    else Plugin.HostCarryPosition = CarryPosition.头顶上;
                                }
                                catch { }
                            }
                            
                            // A code-7 message of only 4 elements leaves the current height
                            // unchanged.
                            if (data.Length >= 5)
                            {
                                try
                                {
                                    Plugin.HostCarryHeight = Convert.ToSingle(data[3]);
                                }
                                catch { }
                            }
                            return;
                        }

                        int carrierViewId = Convert.ToInt32(data[0]);
                        int targetViewId = Convert.ToInt32(data[1]);
                        int targetType = Convert.ToInt32(data[2]);

                        if (actionType == 3)
                        {
                            // Handshake (mod installed check): the Master Client answers the sender and pushes the current state to it only
                            if (PhotonNetwork.IsMasterClient)
                            {
                                // The reply goes to everyone, but its second slot holds the
                                // requesting actor number, and only that client treats it as
                                // confirmation.
                                SendCarryEvent(PhotonNetwork.LocalPlayer.ActorNumber, senderActor, 0, 4);

                                // Push global settings config and active carry list state to the joining player
                                object[] configData = new object[5]
                                {
                                    Plugin.HostMaxCarryCount,
                                    Plugin.RequiredHoldTime(),
                                    (int)Plugin.HostCarryPosition,
                                    Plugin.HostCarryHeight,
                                    7
                                };
                                try
                                {
                                    // The settings go only to the joining actor, in the same
                                    // layout as the periodic broadcast.
                                    PhotonNetwork.RaiseEvent(CarryEventCode, configData, 
                                        new RaiseEventOptions { TargetActors = new int[] { senderActor } }, 
                                        SendOptions.SendReliable);
                                }
                                catch { }

                                // Replays every current carry to the new joiner only, so it sees
                                // passengers that were picked up before it arrived. A passenger
                                // that is not a findable avatar is sent as a head (type 2).
                                foreach (var kvp in ActiveCarries)
                                {
                                    SendCarryEventToPlayer(senderActor, kvp.Value, kvp.Key, FindPlayerAvatarByViewID(kvp.Key) == null ? 2 : 1, 1);
                                }
                            }
                        }
                        else if (actionType == 4)
                        {
                            // 码 4: Master Client 发送安装校验响应，确认房主已安装模组
                            int senderId = targetViewId;
                            if (fromMaster && PhotonNetwork.LocalPlayer != null && senderId == PhotonNetwork.LocalPlayer.ActorNumber)
                            {
                                _isHostModInstalled = true;
                            }
                        }
                        else if (actionType == 5)
                        {
                            // Client requests Master Client to transfer/relay carry (intercepts all RPC sync packets, preventing packet races between players)
                            if (PhotonNetwork.IsMasterClient && (IsViewOwnedBy(carrierViewId, senderActor) || IsViewOwnedBy(targetViewId, senderActor)))
                            {
                                // The master accepts a transfer only when the sender owns the
                                // carrier's or the target's view. A client can thus ask to carry
                                // someone or ask to be carried, but not pair two other players.
                                ProcessCarryTransfer(carrierViewId, targetViewId, targetType);
                            }
                        }
                        else if (actionType == 6)
                        {
                            // Forwarded drop request [carrierViewId, targetViewId, targetType, 6] from a client,
                            // for a pair that the host's table holds
                            if (PhotonNetwork.IsMasterClient && (IsViewOwnedBy(carrierViewId, senderActor) || IsViewOwnedBy(targetViewId, senderActor))
                                && ActiveCarries.TryGetValue(targetViewId, out int pairedCarrierId) && pairedCarrierId == carrierViewId)
                            {
                                // Rebroadcast as a real drop (code 2) only for a pair the master's
                                // own table holds, so a drop for a stale pair is ignored.
                                if (carrierViewId != 0 && targetViewId != 0)
                                {
                                    SendCarryEvent(carrierViewId, targetViewId, targetType, 2);
                                }
                            }
                        }
                        else
                        {
                            // Carry syncs come from the Master Client; a drop may also come from the carrier or passenger themselves,
                            // for a pair that this client's table holds
                            bool allowed = fromMaster ||
                                (actionType == 2 && (IsViewOwnedBy(carrierViewId, senderActor) || IsViewOwnedBy(targetViewId, senderActor))
                                 && ActiveCarries.TryGetValue(targetViewId, out int pairedCarrierId) && pairedCarrierId == carrierViewId);
                            // A carry (1) is accepted only from the master. A drop (2) may also
                            // come straight from the carrier's or passenger's owner, but only for
                            // a pair this client's table holds.
                            if (allowed)
                            {
                                HandleCarryAction(carrierViewId, targetViewId, targetType, actionType);
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// False for view 0 or an unknown view; otherwise it compares the view's owner actor
        /// number.
        /// </summary>
        private static bool IsViewOwnedBy(int viewId, int actorNumber)
        {
            // View 0 is checked before the lookup, so it never matches an actor.
            if (viewId == 0) return false;
            PhotonView view = PhotonView.Find(viewId);
            return view != null && view.OwnerActorNr == actorNumber;
        }

        /// <summary>
        /// Applies a carry (1) or drop (2) on this client. A drop forgets the pair, re-picks the
        /// local carrier's representative, or frees the local passenger. A carry wipes earlier
        /// traces of both players, evicts the earliest passengers over the limit, records the pair,
        /// then sets up triggers, ignored collisions and tumble, plus passenger or carrier mode
        /// when either is local. Both stop once the carrier avatar cannot be found, after a drop's
        /// table edits.
        /// </summary>
        private void HandleCarryAction(int carrierViewId, int targetViewId, int targetType, int actionType)
        {
            PlayerAvatar local = PlayerAvatar.instance;

            int passengerIndex = 0;
            int passengerCount = 1;

            // Pre-sort targets before removal to preserve animation slots
            if (actionType == 2 && targetType == 1)
            {
                // The dropped avatar's slot is computed before its entry goes. It is added if
                // missing so it still gets an index, and DropPlayerPositioning uses that index to
                // land passengers on an arc behind the carrier.
                List<int> sortedTargets = new List<int>();
                foreach (var kvp in ActiveCarries)
                {
                    if (kvp.Value == carrierViewId)
                    {
                        sortedTargets.Add(kvp.Key);
                    }
                }
                if (!sortedTargets.Contains(targetViewId))
                {
                    sortedTargets.Add(targetViewId);
                }

                if (sortedTargets.Count > 1)
                {
                    for (int i = 0; i < sortedTargets.Count - 1; i++)
                    {
                        for (int j = 0; j < sortedTargets.Count - i - 1; j++)
                        {
                            float timeJ = CarryStartTimes.TryGetValue(sortedTargets[j], out var t1) ? t1 : 0f;
                            float timeJ1 = CarryStartTimes.TryGetValue(sortedTargets[j + 1], out var t2) ? t2 : 0f;
                            if (timeJ > timeJ1)
                            {
                                int temp = sortedTargets[j];
                                sortedTargets[j] = sortedTargets[j + 1];
                                sortedTargets[j + 1] = temp;
                            }
                        }
                    }
                }

                // For a drop, the count includes the dropped passenger, so the landing arc matches
                // the layout it just left.
                passengerCount = sortedTargets.Count;
                passengerIndex = sortedTargets.IndexOf(targetViewId);
                if (passengerIndex < 0) passengerIndex = 0;
            }

            // Mapping update
            if (actionType == 2)
            {
                // Drop: the pair and everything keyed by the passenger are forgotten, and its
                // trigger colliders are reverted.
                ActiveCarries.Remove(targetViewId);
                CarryStartTimes.Remove(targetViewId);
                _lateAvatarCache.Remove(targetViewId);
                _lateHeadCache.Remove(targetViewId);
                RestoreHurtCollider(targetViewId);
                _wasTumblingOnCarryStart.Remove(targetViewId);

                if (CarryTriggerColliders.TryGetValue(targetViewId, out var triggers))
                {
                    if (triggers != null)
                    {
                        foreach (var col in triggers)
                        {
                            if (col != null)
                            {
                                col.isTrigger = false;
                            }
                        }
                    }
                    // The record is removed after the colliders are set back, so none stays a
                    // trigger without an entry to restore it.
                    CarryTriggerColliders.Remove(targetViewId);
                }

                // If local player is the carrier, check remaining targets in ActiveCarries
                if (local != null && local.photonView != null && local.photonView.ViewID == carrierViewId)
                {
                    // Counts what the local carrier still holds. The first avatar and the first
                    // head found become the new representatives.
                    int remainingTargets = 0;
                    PlayerAvatar nextTargetPlayer = null;
                    PlayerDeathHead nextTargetHead = null;

                    foreach (var kvp in ActiveCarries)
                    {
                        if (kvp.Value == carrierViewId)
                        {
                            remainingTargets++;
                            if (nextTargetPlayer == null)
                            {
                                nextTargetPlayer = FindPlayerAvatarByViewID(kvp.Key);
                            }
                            if (nextTargetHead == null)
                            {
                                nextTargetHead = FindPlayerDeathHeadByViewID(kvp.Key);
                            }
                        }
                    }

                    if (remainingTargets == 0)
                    {
                        _myCarriedPlayer = null;
                        _myCarriedHead = null;
                        _myCarriedHeadPv = null;
                        _myCarriedHeadPgo = null;
                        _isCarrying = false;
                        try
                        {
                            // With nothing left carried, the healthGrab StaticGrabObject enabled
                            // at carry start is disabled again.
                            if (local != null && local.healthGrab != null)
                            {
                                StaticGrabObject healthGrabObj = Plugin.Ref_HealthGrabStaticGrabObject != null ? Plugin.Ref_HealthGrabStaticGrabObject.Invoke(local.healthGrab) : null;
                                if (healthGrabObj != null)
                                {
                                    healthGrabObj.enabled = false;
                                }
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // With passengers left, the representatives point at the survivors so
                        // labels and checks still have a target.
                        _myCarriedPlayer = nextTargetPlayer;
                        _myCarriedHead = nextTargetHead;
                        if (nextTargetHead != null)
                        {
                            _myCarriedHeadPv = nextTargetHead.GetComponent<PhotonView>();
                            _myCarriedHeadPgo = nextTargetHead.GetComponent<PhysGrabObject>();
                        }
                        else
                        {
                            _myCarriedHeadPv = null;
                            _myCarriedHeadPgo = null;
                        }
                    }
                    
                    _releaseTimer = 0f;
                }

                if (local != null && local.photonView != null && local.photonView.ViewID == targetViewId)
                {
                    // On the dropped passenger's own client, tumble and kinematic bodies are
                    // released, crouch is undone, the controller is enabled, and a velocity kick
                    // follows.
                    PlayerTumble localTumble = local != null ? GetPlayerTumble(local) : null;

                    if (localTumble != null)
                    {
                        localTumble.TumbleRequest(false, false);

                        // The tumble body was kinematic during the carry and is handed back to
                        // physics here.
                        Rigidbody tumbleVictimRb = GetTumbleRb(localTumble);
                        if (tumbleVictimRb != null)
                        {
                            tumbleVictimRb.isKinematic = false;
                        }
                    }

                    if (local != null)
                    {
                        local.TumbleStop();
                        
                        try
                        {
                            Rigidbody avatarRb = local.GetComponent<Rigidbody>();
                            if (avatarRb != null)
                            {
                                avatarRb.isKinematic = false;
                            }
                        }
                        catch { }

                        if (PlayerController.instance != null)
                        {
                            PlayerController.instance.enabled = true;

                            PlayerController.instance.Crouching = false;
                            if (Plugin.Ref_PlayerControllerToggleCrouch != null)
                            {
                                Plugin.Ref_PlayerControllerToggleCrouch.Invoke(PlayerController.instance) = false;
                            }
                            if (Plugin.Ref_PlayerControllerCrouchOverrideTimer != null)
                            {
                                Plugin.Ref_PlayerControllerCrouchOverrideTimer.Invoke(PlayerController.instance) = 0f;
                            }
                        }

                        local.UpdateState(false, false, false, false, false);

                        Rigidbody pcRb = PlayerController.instance != null ? PlayerController.instance.rb : null;
                        if (pcRb != null)
                        {
                            pcRb.isKinematic = false;

                            // 施加与释放方向反向的水平 + 竖直弹射力，模拟被支撑后弹跳/跳起的视觉效果
                            PlayerAvatar carrierObj = FindPlayerAvatarByViewID(carrierViewId);
                            if (carrierObj != null)
                            {
                                // The kick is 2.5 m/s opposite the carrier's facing plus 1.2 m/s
                                // upward, applied as an instant velocity change.
                                Vector3 bounceForce = -carrierObj.transform.forward * 2.5f + Vector3.up * 1.2f;
                                pcRb.AddForce(bounceForce, ForceMode.VelocityChange);
                            }
                        }
                    }
                    // Local passenger references are cleared whatever components were found, so
                    // the next FixedUpdate no longer steers the old body.
                    _myCarrier = null;
                    _myCarrierRb = null;
                    _isBeingCarried = false;
                    _localTumble = null;
                    _localTumblePgo = null;
                    _passengerStateTick = 0f;
                }
            }

            // Both actions need the carrier object. For a drop, the table edits above have already
            // happened even when this returns.
            PlayerAvatar carrierObjAvatar = FindPlayerAvatarByViewID(carrierViewId);
            if (carrierObjAvatar == null) return;

            if (actionType == 1)
            {
                // Evict expired cache entries referencing old players to prevent memory leaks in high-traffic multiplayer
                Plugin.CarriedTumbleCache.Remove(targetViewId);
                Plugin.CarriedTumbleCache.Remove(carrierViewId);
                Plugin.CarriedAvatarRbCache.Remove(targetViewId);
                Plugin.CarriedAvatarRbCache.Remove(carrierViewId);
                Plugin.CarriedTumbleRbCache.Remove(targetViewId);
                Plugin.CarriedTumbleRbCache.Remove(carrierViewId);
                _lateAvatarCache.Remove(targetViewId);
                _lateAvatarCache.Remove(carrierViewId);
                _lateHeadCache.Remove(targetViewId);
                _lateHeadCache.Remove(carrierViewId);
                RestoreHurtCollider(targetViewId);
                RestoreHurtCollider(carrierViewId);
                _wasTumblingOnCarryStart.Remove(targetViewId);
                _wasTumblingOnCarryStart.Remove(carrierViewId);
                _avatarTumbleCache.Remove(targetViewId);
                _avatarTumbleCache.Remove(carrierViewId);
                _playerNameCache.Remove(targetViewId);
                _playerNameCache.Remove(carrierViewId);
                _colliderCache.Remove(targetViewId);
                _colliderCache.Remove(carrierViewId);
                DetectorTumbleCache.Remove(targetViewId);
                DetectorTumbleCache.Remove(carrierViewId);
                DetectorHeadCache.Remove(targetViewId);
                DetectorHeadCache.Remove(carrierViewId);

                if (CarryTriggerColliders.TryGetValue(targetViewId, out var trigsForTarget))
                {
                    if (trigsForTarget != null)
                    {
                        foreach (var col in trigsForTarget)
                        {
                            if (col != null)
                            {
                                col.isTrigger = false;
                            }
                        }
                    }
                    // The target's old trigger set is reverted before the new carry records its
                    // own.
                    CarryTriggerColliders.Remove(targetViewId);
                }
                
                if (CarryTriggerColliders.TryGetValue(carrierViewId, out var trigsForCarrier))
                {
                    if (trigsForCarrier != null)
                    {
                        foreach (var col in trigsForCarrier)
                        {
                            if (col != null)
                            {
                                col.isTrigger = false;
                            }
                        }
                    }
                    CarryTriggerColliders.Remove(carrierViewId);
                }
                
                // Removes the target's own entry and every passenger the target was carrying, so
                // after this carry no player is both carrier and passenger. Keys are gathered
                // first because ActiveCarries is being enumerated.
                List<int> keysToRemove = new List<int>();
                foreach (var kvp in ActiveCarries)
                {
                    if (kvp.Key == targetViewId)
                    {
                        keysToRemove.Add(kvp.Key);
                    }
                    if (kvp.Value == targetViewId)
                    {
                        keysToRemove.Add(kvp.Key);
                    }
                }
                foreach (int kId in keysToRemove)
                {
                    ActiveCarries.Remove(kId);
                    CarryStartTimes.Remove(kId);
                    _lateAvatarCache.Remove(kId);
                    _lateHeadCache.Remove(kId);
                    RestoreHurtCollider(kId);
                    Plugin.CarriedTumbleCache.Remove(kId);
                    Plugin.CarriedTumbleRbCache.Remove(kId);
                    Plugin.CarriedAvatarRbCache.Remove(kId);

                    if (CarryTriggerColliders.TryGetValue(kId, out var trigsForCleanup))
                    {
                        if (trigsForCleanup != null)
                        {
                            foreach (var col in trigsForCleanup)
                            {
                                if (col != null)
                                {
                                    col.isTrigger = false;
                                }
                            }
                        }
                        CarryTriggerColliders.Remove(kId);
                    }
                }

                // Other passengers already on this carrier. If they fill the limit, the earliest
                // carried are evicted on this client to make room for one more, without any event
                // being sent.
                List<int> existingPassengers = new List<int>();
                foreach (var kvp in ActiveCarries)
                {
                    if (kvp.Value == carrierViewId && kvp.Key != targetViewId)
                    {
                        existingPassengers.Add(kvp.Key);
                    }
                }
                // The limit is read twice, here and in dropCount, so both use the same current
                // value unless it changes in between.
                if (existingPassengers.Count >= Plugin.EffectiveCarryLimit())
                {
                    if (existingPassengers.Count > 1)
                    {
                        for (int i = 0; i < existingPassengers.Count - 1; i++)
                        {
                            for (int j = 0; j < existingPassengers.Count - i - 1; j++)
                            {
                                float timeJ = CarryStartTimes.TryGetValue(existingPassengers[j], out var t1) ? t1 : 0f;
                                float timeJ1 = CarryStartTimes.TryGetValue(existingPassengers[j + 1], out var t2) ? t2 : 0f;
                                if (timeJ > timeJ1)
                                {
                                    int temp = existingPassengers[j];
                                    existingPassengers[j] = existingPassengers[j + 1];
                                    existingPassengers[j + 1] = temp;
                                }
                            }
                        }
                    }
                    // Example: limit 3 with 3 existing passengers drops 3 - 3 + 1 = 1, the
                    // earliest carried; with the limit lowered to 2 it drops 2.
                    int dropCount = existingPassengers.Count - Plugin.EffectiveCarryLimit() + 1;
                    for (int i = 0; i < dropCount && i < existingPassengers.Count; i++)
                    {
                        int dropId = existingPassengers[i];
                        try
                        {
                            if (CarryTriggerColliders.TryGetValue(dropId, out var trigsToReset))
                            {
                                if (trigsToReset != null)
                                {
                                    foreach (var col in trigsToReset)
                                    {
                                        if (col != null)
                                        {
                                            col.isTrigger = false;
                                        }
                                    }
                                }
                                CarryTriggerColliders.Remove(dropId);
                            }
                        }
                        catch { }

                        ActiveCarries.Remove(dropId);
                        CarryStartTimes.Remove(dropId);
                        _lateAvatarCache.Remove(dropId);
                        _lateHeadCache.Remove(dropId);
                        RestoreHurtCollider(dropId);
                        Plugin.CarriedTumbleCache.Remove(dropId);
                        Plugin.CarriedTumbleRbCache.Remove(dropId);
                        Plugin.CarriedAvatarRbCache.Remove(dropId);
                    }
                }

                // Reset any previous passenger state of the local target before the new carry
                if (GetPlayerIsLocal(FindPlayerAvatarByViewID(targetViewId)))
                {
                    // If the local player is being carried anew, any earlier passenger state is
                    // torn down first, so the binding to the new carrier starts clean.
                    if (_isBeingCarried)
                    {
                        try
                        {
                            // Uses the cached tumble when one exists, otherwise looks it up.
                            PlayerTumble localTumble = _localTumble ?? GetPlayerTumble(local);
                            if (localTumble != null) localTumble.TumbleRequest(false, false);
                        }
                        catch { }
                        try
                        {
                            local?.TumbleStop();
                        }
                        catch { }
                    }
                    _isBeingCarried = false;
                    _myCarrier = null;
                    _myCarrierRb = null;
                    _localTumble = null;
                    _localTumblePgo = null;
                    _passengerStateTick = 0f;
                    _cachedSelfDead = false;
                    _deadCheckTimer = 0f;
                    try
                    {
                        if (PlayerController.instance != null)
                        {
                            PlayerController.instance.enabled = true;
                            PlayerController.instance.Crouching = false;
                            if (Plugin.Ref_PlayerControllerToggleCrouch != null)
                            {
                                Plugin.Ref_PlayerControllerToggleCrouch.Invoke(PlayerController.instance) = false;
                            }
                            if (Plugin.Ref_PlayerControllerCrouchOverrideTimer != null)
                            {
                                Plugin.Ref_PlayerControllerCrouchOverrideTimer.Invoke(PlayerController.instance) = 0f;
                            }
                            if (PlayerController.instance.rb != null)
                            {
                                PlayerController.instance.rb.isKinematic = false;
                            }
                        }
                    }
                    catch { }
                }

                // If the local player is the new carrier, its carrying state is reset here and
                // rebuilt below from this carry.
                if (GetPlayerIsLocal(carrierObjAvatar))
                {
                    if (_isCarrying)
                    {
                        try
                        {
                            if (carrierObjAvatar.healthGrab != null)
                            {
                                StaticGrabObject healthGrabObj = Plugin.Ref_HealthGrabStaticGrabObject != null ? Plugin.Ref_HealthGrabStaticGrabObject.Invoke(carrierObjAvatar.healthGrab) : null;
                                if (healthGrabObj != null)
                                {
                                    healthGrabObj.enabled = false;
                                }
                            }
                        }
                        catch { }
                    }
                    _isCarrying = false;
                    _myCarriedPlayer = null;
                    _myCarriedHead = null;
                    _myCarriedHeadPgo = null;
                    _myCarriedHeadPv = null;
                    _cachedSelfDead = false;
                    _deadCheckTimer = 0f;
                    _releaseTimer = 0f;
                }

                // The pair is recorded with the current time, which places the new passenger in
                // the last slot.
                ActiveCarries[targetViewId] = carrierViewId;
                CarryStartTimes[targetViewId] = Time.time;
                _lateAvatarCache[carrierViewId] = carrierObjAvatar;

                // Any pending collision restore for this pair is cancelled, so collisions are not
                // re-enabled during the new carry.
                PendingRestores.RemoveAll(x => x.CarrierViewId == carrierViewId && x.CarriedViewId == targetViewId);
            }

            // Entity state sync
            if (targetType == 1)
            {
                PlayerAvatar victimAvatar = FindPlayerAvatarByViewID(targetViewId);
                int localId = (local != null && local.photonView != null) ? local.photonView.ViewID : 0;

                // Set before the avatar lookup below, so the local passenger is bound even when
                // victimAvatar then fails to resolve.
                if (actionType == 1 && localId != 0 && targetViewId == localId)
                {
                    // Bind the local passenger to its carrier as soon as the carry sync arrives
                    _myCarrier = carrierObjAvatar;
                    _myCarrierRb = carrierObjAvatar != null ? carrierObjAvatar.GetComponent<Rigidbody>() : null;
                    _isBeingCarried = true;
                }

                // Without the passenger avatar none of the physical setup below runs.
                if (victimAvatar == null) return;

                if (actionType == 1)
                {
                    // 注册客户端进行碰撞检测的触发器盒子，一劳永逸解决物理弹跳！
                    try
                    {
                        // Replaces this passenger's trigger record with the colliders switched
                        // now. Colliders that were already triggers are not recorded and so are
                        // never reverted here.
                        List<Collider> trigs = new List<Collider>();
                        Collider[] allCols = victimAvatar.GetComponentsInChildren<Collider>(true);
                        foreach (var col in allCols)
                        {
                            if (col != null && col.enabled && !col.isTrigger)
                            {
                                col.isTrigger = true;
                                trigs.Add(col);
                            }
                        }
                        // Assigned after the loop, so a throw partway through leaves the previous
                        // record in place.
                        CarryTriggerColliders[targetViewId] = trigs;
                        Plugin.Log.LogDebug($"[CarryFriend] Set {trigs.Count} colliders of player {targetViewId} to triggers.");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"[CarryFriend] Error setting triggers: {ex.Message}");
                    }

                    // Continuously and persistently ignore collisions during carry and refresh cache
                    SetCollisionIgnore(carrierObjAvatar, victimAvatar, true);
                    // UpdateCarryLogic re-applies IgnoreCollision after 0.5 s, then every second
                    // while carrying or carried.
                    _collisionIgnoreRefreshTimer = 0.5f;

                    // Eliminate physical bounce: set victim's tumble to stunned/tumbling state, preventing PlayerController from actively pushing colliders
                    PlayerTumble victimTumbleLogic = GetPlayerTumble(victimAvatar);
                    // Whether the passenger was already tumbling is stored before the tumble
                    // request below changes it.
                    bool isAlreadyTumbling = victimTumbleLogic != null && GetPlayerIsTumbling(victimAvatar);
                    _wasTumblingOnCarryStart[targetViewId] = isAlreadyTumbling;

                    if (victimTumbleLogic != null)
                    {
                        // The tumble request is sent on every client that applies this carry, not
                        // only on the passenger's own.
                        victimTumbleLogic.TumbleRequest(true, false);
                    }

                    Rigidbody victimRbLogic = victimAvatar.GetComponent<Rigidbody>();
                    if (victimRbLogic != null)
                    {
                        Plugin.CarriedAvatarRbCache[targetViewId] = victimRbLogic;
                    }

                    _lateAvatarCache[targetViewId] = victimAvatar;

                    // Passenger side: crouch is turned on and the controller body made kinematic.
                    // FixedUpdate and LateUpdate then hold the passenger in its slot.
                    if (GetPlayerIsLocal(victimAvatar))
                    {
                        _myCarrier = carrierObjAvatar;
                        _myCarrierRb = carrierObjAvatar.GetComponent<Rigidbody>();
                        _isBeingCarried = true;

                        if (PlayerController.instance != null)
                        {
                            // Crouch is set here on carry; drops, sweeps and resets turn it off
                            // again.
                            PlayerController.instance.Crouching = true;
                            if (Plugin.Ref_PlayerControllerToggleCrouch != null)
                            {
                                Plugin.Ref_PlayerControllerToggleCrouch.Invoke(PlayerController.instance) = true;
                            }
                            if (PlayerController.instance.rb != null)
                            {
                                PlayerController.instance.rb.isKinematic = true;
                            }
                        }

                        _cachedSelfDead = false;
                        _deadCheckTimer = 0f;
                    }
                    else if (GetPlayerIsLocal(carrierObjAvatar))
                    {
                        // Carrier side: the healthGrab StaticGrabObject is enabled (disabled again
                        // on the last drop) and whatever the carrier's grabber holds is released.
                        _myCarriedPlayer = victimAvatar;
                        _isCarrying = true;
                        _myCarriedHead = null;
                        _cachedSelfDead = false;
                        _deadCheckTimer = 0f;

                        try
                        {
                            if (carrierObjAvatar.healthGrab != null)
                            {
                                StaticGrabObject healthGrabObj = Plugin.Ref_HealthGrabStaticGrabObject != null ? Plugin.Ref_HealthGrabStaticGrabObject.Invoke(carrierObjAvatar.healthGrab) : null;
                                if (healthGrabObj != null)
                                {
                                    healthGrabObj.enabled = true;
                                }
                            }
                        }
                        catch { }

                        if (carrierObjAvatar.physGrabber != null)
                        {
                            try 
                            { 
                                // ReleaseObject is called with the same arguments wherever this
                                // code releases a grab.
                                carrierObjAvatar.physGrabber.ReleaseObject(-1, 0.2f); 
                            } 
                            catch { }
                        }
                    }
                }
                else if (actionType == 2)
                {
                    // Collisions come back 1.5 s after the drop, once the passenger has been
                    // placed on the ground behind the carrier.
                    QueueCollisionRestore(carrierObjAvatar, victimAvatar, false);
                    DropPlayerPositioning(carrierObjAvatar, victimAvatar, passengerIndex, passengerCount);
                }
            }
            else if (targetType == 2)
            {
                // Heads are found by Photon view; their physics is steered in FixedUpdate, not
                // LateUpdate.
                PlayerDeathHead headObj = FindPlayerDeathHeadByViewID(targetViewId);
                if (headObj == null) return;

                if (actionType == 1)
                {
                    // Headless corpse carrying collision immunity (only ignore carrier avatar colliders + ALL internal physical sub-objects' detectors)
                    SetCollisionIgnoreHead(carrierObjAvatar, headObj, true);
                    _lateHeadCache[targetViewId] = headObj;

                    // The local carrier caches the head's grab object and view, asks for
                    // ownership, and releases its grabber.
                    if (GetPlayerIsLocal(carrierObjAvatar))
                    {
                        _myCarriedHead = headObj;
                        _myCarriedPlayer = null;
                        _isCarrying = true;

                        _myCarriedHeadPgo = headObj.GetComponent<PhysGrabObject>();
                        _myCarriedHeadPv = headObj.GetComponent<PhotonView>();
                        if (_myCarriedHeadPv != null && !_myCarriedHeadPv.IsMine)
                        {
                            // Requested once here, and again in every FixedUpdate while the head
                            // stays carried and not owned.
                            _myCarriedHeadPv.RequestOwnership();
                        }

                        if (carrierObjAvatar.physGrabber != null)
                        {
                            try 
                            { 
                                carrierObjAvatar.physGrabber.ReleaseObject(-1, 0.2f); 
                            } 
                            catch { }
                        }
                    }
                }
                else if (actionType == 2)
                {
                    // Head drop restoration queuing and position reset
                    QueueCollisionRestoreHead(carrierObjAvatar, headObj);
                    try
                    {
                        // Drop: the head is placed 0.35 m behind and 0.4 m above the carrier, at
                        // rest and no longer kinematic.
                        headObj.transform.position = carrierObjAvatar.transform.position - carrierObjAvatar.transform.forward * 0.35f + carrierObjAvatar.transform.up * 0.4f;
                        headObj.transform.rotation = carrierObjAvatar.transform.rotation;
                        Rigidbody headRb = headObj.GetComponent<Rigidbody>();
                        if (headRb != null)
                        {
                            // The rigidbody is moved with the transform so physics does not pull
                            // the head back to its old pose.
                            headRb.position = headObj.transform.position;
                            headRb.rotation = headObj.transform.rotation;
                            headRb.velocity = Vector3.zero;
                            headRb.angularVelocity = Vector3.zero;
                            headRb.isKinematic = false;
                        }
                    }
                    catch { }

                    // Re-enable headless collision detection (restore detector colliders)
                    try
                    {
                        // Every collider under the head is enabled on drop, including any that
                        // were disabled before the carry.
                        Collider[] headColliders = headObj.GetComponentsInChildren<Collider>(true);
                        foreach (var col in headColliders)
                        {
                            if (col != null) col.enabled = true;
                        }
                    }
                    catch { }
                }
            }
        }

        // Helper to transition person to the ground during carry drops
        private void DropPlayerPositioning(PlayerAvatar carrier, PlayerAvatar carriedPlayer, int passengerIndex = 0, int totalPassengers = 1)
        {
            // Places a dropped avatar on the ground behind the carrier, zeroes its velocities, and
            // releases tumble, kinematic and crouch state. One passenger lands 0.8 m behind; two
            // or more spread over a 0.9 m arc. Example, 3 passengers, index 2: 0.5 · 100 = 50
            // degrees, lateral sin(50°)·0.9 ≈ 0.69 m right, back cos(50°)·0.9 ≈ 0.58 m.
            if (carrier == null || carriedPlayer == null) return;

            try
            {
                float lateralOffset = 0f;
                // Defaults for one passenger: straight behind with no lateral shift.
                float backwardsOffset = 0.8f;
                if (totalPassengers >= 2)
                {
                    float dropRadius = 0.9f;
                    float maxAngle;
                    if (totalPassengers == 2)
                    {
                        maxAngle = 70f;
                    }
                    else if (totalPassengers == 3)
                    {
                        maxAngle = 100f;
                    }
                    else if (totalPassengers == 4)
                    {
                        maxAngle = 120f;
                    }
                    else
                    {
                        maxAngle = 135f;
                    }

                    float angle = (float)passengerIndex / (totalPassengers - 1) - 0.5f;
                    float angleRad = angle * maxAngle * Mathf.Deg2Rad;
                    lateralOffset = Mathf.Sin(angleRad) * dropRadius;
                    backwardsOffset = Mathf.Cos(angleRad) * dropRadius;
                }

                // Calculate landing position behind the carrier, raised 0.15 meter.
                Vector3 carrierPos = carrier.transform.position;
                Vector3 landingPos = carrierPos - (carrier.transform.forward * backwardsOffset) + (carrier.transform.right * lateralOffset) + (Vector3.up * 0.15f);

                // Raycast to find exact physical ground below and above
                RaycastHit groundHit;
                // Casts 3 m down from 1 m above the spot. On a hit the passenger stands 5 cm above
                // the ground; otherwise the raised spot is kept. This mask is built on each call,
                // unlike ScanLayerMask.
                bool hitGround = Physics.Raycast(landingPos + (Vector3.up * 1.0f), Vector3.down, out groundHit, 3.0f, LayerMask.GetMask("Default", "Terrain", "Level"));
                if (hitGround)
                {
                    // A hit replaces both the 0.15 m raise and the carrier's height with the
                    // ground height.
                    landingPos = groundHit.point + (Vector3.up * 0.05f);
                }

                // 1. Immediately set client's network physical synchronization target position to prevent future ClientUpdateRPC reverts
                if (Plugin.Ref_ClientPosition != null)
                {
                    try { Plugin.Ref_ClientPosition.Invoke(carriedPlayer) = landingPos; } catch { }
                }
                if (Plugin.Ref_ClientPositionCurrent != null)
                {
                    try { Plugin.Ref_ClientPositionCurrent.Invoke(carriedPlayer) = landingPos; } catch { }
                }
                // The transform moves after the position accessors are written, so both hold the
                // landing spot.
                carriedPlayer.transform.position = landingPos;

                // Physics sync validation: disable Rigidbody temporarily and set speed to zero to avoid pitching/slamming after dropping
                Rigidbody carriedRb = carriedPlayer.GetComponent<Rigidbody>();
                if (carriedRb != null)
                {
                    carriedRb.isKinematic = false; // Release backpack kinematic lock
                    carriedRb.position = landingPos;
                    carriedRb.velocity = Vector3.zero;
                    carriedRb.angularVelocity = Vector3.zero;
                }

                // 2. Proactively release victim avatar's PlayerTumble/PhysGrabObject grabbing and force recovery
                PlayerTumble victimTumble = GetPlayerTumble(carriedPlayer);
                if (victimTumble != null)
                {
                    // The tumble is released before its body is moved, so the request and the
                    // placement act on the same body.
                    victimTumble.TumbleRequest(false, false);

                    Rigidbody tumbleRb = GetTumbleRb(victimTumble);
                    if (tumbleRb != null)
                    {
                        tumbleRb.isKinematic = false;
                        tumbleRb.position = landingPos;
                        tumbleRb.velocity = Vector3.zero;
                        tumbleRb.angularVelocity = Vector3.zero;
                    }

                    PhysGrabObject victimPgo = GetTumblePhysGrabObject(victimTumble);
                    if (victimPgo != null)
                    {
                        try
                        {
                            // The tumble's grab object is teleported too, facing the carrier's
                            // direction.
                            victimPgo.Teleport(landingPos, carrier.transform.rotation);
                        }
                        catch { }
                    }
                }

                // Force Avatar state to upright normality
                carriedPlayer.TumbleStop();
                // All five state flags are cleared on whichever client runs the drop.
                carriedPlayer.UpdateState(false, false, false, false, false);

                // Avatar Crouching uncrouch validation
                if (GetPlayerIsLocal(carriedPlayer) && PlayerController.instance != null)
                {
                    // Only on the dropped player's own client is its controller freed, uncrouched
                    // and placed at the landing spot.
                    PlayerController.instance.enabled = true;
                    PlayerController.instance.Crouching = false;
                    if (Plugin.Ref_PlayerControllerToggleCrouch != null)
                    {
                        Plugin.Ref_PlayerControllerToggleCrouch.Invoke(PlayerController.instance) = false;
                    }
                    if (Plugin.Ref_PlayerControllerCrouchOverrideTimer != null)
                    {
                        Plugin.Ref_PlayerControllerCrouchOverrideTimer.Invoke(PlayerController.instance) = 0f;
                    }

                    // Force PlayerController position synchronization and release
                    PlayerController.instance.transform.position = landingPos;
                    // The controller takes the carrier's rotation, so the dropped player faces
                    // where the carrier faced.
                    PlayerController.instance.transform.rotation = carrier.transform.rotation;
                    if (PlayerController.instance.rb != null)
                    {
                        PlayerController.instance.rb.isKinematic = false;
                        PlayerController.instance.rb.position = landingPos;
                        PlayerController.instance.rb.rotation = carrier.transform.rotation;
                        PlayerController.instance.rb.velocity = Vector3.zero;
                        PlayerController.instance.rb.angularVelocity = Vector3.zero;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on the master or offline. It checks a request against the master's table and then
        /// broadcasts it. It rejects zero IDs, a target already carried, a carrier that is itself
        /// carried, and a full carrier. If the target was carrying people, they are dropped and
        /// then re-carried by the new carrier, in table order, while room remains. Example, limit 2
        /// and a target holding two: the target and the first follow, the second stays on the
        /// ground.
        /// </summary>
        private void ProcessCarryTransfer(int carrierId, int targetId, int targetType)
        {
            if (carrierId == 0 || targetId == 0) return;

            // Cannot be picked up if the target is standing on someone's back (globally idempotent to prevent duplicate broadcasts)
            if (ActiveCarries.ContainsKey(targetId)) return;

            // Cannot pick up anyone if the carrier is itself being carried
            if (ActiveCarries.ContainsKey(carrierId)) return;

            // Counts the carrier's passengers by scanning every table value.
            int actualPassengerCount = 0;
            foreach (var val in ActiveCarries.Values)
            {
                if (val == carrierId)
                {
                    actualPassengerCount++;
                }
            }
            // A carrier already at its limit makes the whole request a no-op, with nothing sent.
            if (actualPassengerCount >= Plugin.EffectiveCarryLimit()) return;

            // Passengers currently riding on the target, collected before any change.
            List<int> oldPassengers = new List<int>();
            foreach (var kvp in ActiveCarries)
            {
                if (kvp.Value == targetId)
                {
                    oldPassengers.Add(kvp.Key);
                }
            }
            
            foreach (int pId in oldPassengers)
            {
                int pType = 1;
                if (FindPlayerAvatarByViewID(pId) == null)
                {
                    pType = 2;
                }
                // Each drop is broadcast and also removed from the master's table at once, so the
                // later checks see the new state before the events come back.
                SendCarryEvent(targetId, pId, pType, 2);
                ActiveCarries.Remove(pId);
                CarryStartTimes.Remove(pId);
            }

            // The master updates its own table at once instead of waiting for its broadcast to
            // return. A second request arriving before the echo is therefore already rejected by
            // the checks above.
            SendCarryEvent(carrierId, targetId, targetType, 1);
            ActiveCarries[targetId] = carrierId;
            CarryStartTimes[targetId] = Time.time;
            actualPassengerCount++;

            foreach (int pId in oldPassengers)
            {
                if (actualPassengerCount < Plugin.EffectiveCarryLimit())
                {
                    int pType = 1;
                    if (FindPlayerAvatarByViewID(pId) == null)
                    {
                        pType = 2;
                    }
                    // Re-carried passengers get fresh start times, so they take the slots after
                    // the target.
                    SendCarryEvent(carrierId, pId, pType, 1);
                    ActiveCarries[pId] = carrierId;
                    CarryStartTimes[pId] = Time.time;
                    actualPassengerCount++;
                }
            }
        }

        /// <summary>
        /// Per-frame input and state upkeep for the local player. As a passenger it keeps the
        /// forced state, watches for death, for grabbing the carrier, for a dismount hold or Jump,
        /// and sends a drop. Otherwise it recomputes _isCarrying from the table, releases everyone
        /// when its own or a passenger's state calls for it, and turns E, R and X holds into carry
        /// or release requests.
        /// </summary>
        private void UpdateCarryLogic()
        {
            PlayerAvatar local = PlayerAvatar.instance;
            if (local == null) return;

            // Cool-down update for anti-fake bounce: continuously and persistently ignore collisions while active.
            if (_isCarrying || _isBeingCarried)
            {
                // While carrying or carried, IgnoreCollision is re-applied every second.
                // SetCollisionIgnore gathers colliders afresh, so colliders created since the
                // carry began are covered too.
                _collisionIgnoreRefreshTimer -= Time.deltaTime;
                if (_collisionIgnoreRefreshTimer <= 0f)
                {
                    // The first refresh after a carry comes 0.5 s in, because HandleCarryAction
                    // sets the timer to 0.5.
                    _collisionIgnoreRefreshTimer = 1.0f; // Refresh collider caches every 1s
                    if (_isBeingCarried && _myCarrier != null)
                    {
                        SetCollisionIgnore(_myCarrier, local, true);
                    }
                    else if (_isCarrying)
                    {
                        var myTargets = GetMyCarriedTargets();
                        foreach (int targetId in myTargets)
                        {
                            // Avatars are taken from _lateAvatarCache when possible; head
                            // passengers resolve to null and are skipped.
                            if (!_lateAvatarCache.TryGetValue(targetId, out PlayerAvatar carried) || carried == null)
                            {
                                carried = FindPlayerAvatarByViewID(targetId);
                                if (carried != null)
                                {
                                    _lateAvatarCache[targetId] = carried;
                                }
                            }
                            if (carried != null)
                            {
                                SetCollisionIgnore(local, carried, true);
                            }
                        }
                    }
                }
            }
            else
            {
                _collisionIgnoreRefreshTimer = 0f;
            }

            // Letting go of both E and R cancels any hold in progress, the release hold included.
            if (!Input.GetKey(KeyCode.E) && !Input.GetKey(KeyCode.R))
            {
                _holdTimer = 0f;
                _currentTargetObj = null;
                _releaseTimer = 0f;
                _isRKeyHold = false;
            }

            // A carrier already at its limit cannot start a new carry hold.
            bool passengerLimitReached = false;
            if (_isCarrying)
            {
                var targets = GetMyCarriedTargets();
                // The limit comes from Plugin.EffectiveCarryLimit on every frame, so a changed
                // setting applies at once.
                int actualLimit = Plugin.EffectiveCarryLimit();
                
                if (targets != null && targets.Count >= actualLimit)
                {
                    passengerLimitReached = true;
                }
            }

            if (_isBeingCarried || passengerLimitReached)
            {
                _holdTimer = 0f;
                _currentTargetObj = null;
            }

            if (!_isCarrying && !_isBeingCarried)
            {
                _releaseTimer = 0f;
            }

            if (_isBeingCarried)
            {
                // Once a second, a passenger whose entry is gone from ActiveCarries clears its
                // state and stands up, and the frame ends there.
                _passengerStateTick += Time.deltaTime;
                if (_passengerStateTick >= 1f)
                {
                    _passengerStateTick = 0f;

                    int localViewId = (local.photonView != null) ? local.photonView.ViewID : 0;
                    // A local view ID of 0 skips the check, since no entry could be keyed by it.
                    if (localViewId != 0 && !ActiveCarries.ContainsKey(localViewId))
                    {
                        _isBeingCarried = false;
                        _myCarrier = null;
                        ClearPlayerCarryState(localViewId);
                        PlayerTumble localTumble = GetPlayerTumble(local);
                        if (localTumble != null)
                            localTumble.TumbleRequest(false, false);
                        local.TumbleStop();
                        if (PlayerController.instance != null)
                        {
                            PlayerController.instance.enabled = true;
                            PlayerController.instance.Crouching = false;
                            if (Plugin.Ref_PlayerControllerToggleCrouch != null)
                            {
                                Plugin.Ref_PlayerControllerToggleCrouch.Invoke(PlayerController.instance) = false;
                            }
                            if (Plugin.Ref_PlayerControllerCrouchOverrideTimer != null)
                            {
                                Plugin.Ref_PlayerControllerCrouchOverrideTimer.Invoke(PlayerController.instance) = 0f;
                            }
                        }
                        local.UpdateState(false, false, false, false, false);
                        Rigidbody pcRb = PlayerController.instance != null ? PlayerController.instance.rb : null;
                        if (pcRb != null)
                        {
                            pcRb.isKinematic = false;
                        }
                        return;
                    }
                }

                if (_myCarrier != null && _myCarrier.photonView != null)
                {
                    // Maintain carry locks every frame to absorb carrier teleports or regrabs (throttled state hijack)
                    try
                    {
                        // Each Plugin accessor is skipped while null. The try keeps a failure here
                        // from stopping the checks below.
                        local.UpdateState(true, false, false, false, false);
                        if (Plugin.Ref_IsCrouching != null)
                            Plugin.Ref_IsCrouching.Invoke(local) = true;
                        if (Plugin.Ref_IsSprinting != null)
                            Plugin.Ref_IsSprinting.Invoke(local) = false;
                        if (Plugin.Ref_IsCrawling != null)
                            Plugin.Ref_IsCrawling.Invoke(local) = false;
                        if (Plugin.Ref_IsSliding != null)
                            Plugin.Ref_IsSliding.Invoke(local) = false;
                        if (Plugin.Ref_IsMoving != null)
                            Plugin.Ref_IsMoving.Invoke(local) = false;

                        if (PlayerController.instance != null)
                            PlayerController.instance.Crouching = true;
                    }
                    catch { }

                    // If the local player dies or the carrier dies/disconnects, passenger immediately queues position recovery
                    if (GetPlayerDeadSet(local) || GetPlayerDeadSet(_myCarrier) || GetPlayerIsDisabled(_myCarrier))
                    {
                        // The passenger sends the drop itself, which OnEvent allows because it
                        // owns its view. This happens when it dies or its carrier dies or is
                        // disabled.
                        SendCarryEvent(_myCarrier.photonView.ViewID, local.photonView.ViewID, 1, 2);
                        return;
                    }

                    if (local.physGrabber != null)
                    {
                        try
                        {
                            // If the passenger's grabber holds the carrier's own healthGrab
                            // object, the grab is released and the passenger dismounts.
                            if (Plugin.Ref_PhysGrabberGrabbed != null && Plugin.Ref_PhysGrabberGrabbed.Invoke(local.physGrabber))
                            {
                                StaticGrabObject grabbedStatic = Plugin.Ref_PhysGrabberGrabbedStaticGrabObject != null ? Plugin.Ref_PhysGrabberGrabbedStaticGrabObject.Invoke(local.physGrabber) : null;
                                if (grabbedStatic != null && _myCarrier.healthGrab != null)
                                {
                                    StaticGrabObject healthGrabStatic = Plugin.Ref_HealthGrabStaticGrabObject != null ? Plugin.Ref_HealthGrabStaticGrabObject.Invoke(_myCarrier.healthGrab) : null;
                                    if (healthGrabStatic != null && grabbedStatic == healthGrabStatic)
                                    {
                                        // If picked up by carrier, eliminate physical reactions by force-releasing
                                        try
                                        {
                                            local.physGrabber.ReleaseObject(-1, 0.2f);
                                        }
                                        catch { }
                                        SendCarryEvent(_myCarrier.photonView.ViewID, local.photonView.ViewID, 1, 2);
                                        return;
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // A passenger holding E or R for the required time dismounts. _releaseTimer is the
                // same field OnGUI shows as the dismount bar.
                bool isPassengerDropping = (Input.GetKey(KeyCode.E) || Input.GetKey(KeyCode.R));
                if (_myCarrier != null && isPassengerDropping)
                {
                    _releaseTimer += Time.deltaTime;
                    // The required time is read from Plugin on every frame.
                    if (_releaseTimer >= Plugin.RequiredHoldTime())
                    {
                        _releaseTimer = 0f;
                        SendCarryEvent(_myCarrier.photonView.ViewID, local.photonView.ViewID, 1, 2);
                        return;
                    }
                }
                else
                {
                    _releaseTimer = 0f;
                }

                // A passenger flag with no carrier object is cleared the same way as a drop, but
                // without the velocity kick and without sending an event.
                if (_myCarrier == null)
                {
                    _isBeingCarried = false;

                    int localViewId = (local.photonView != null) ? local.photonView.ViewID : 0;
                    if (localViewId != 0)
                    {
                        // Removes the local player's entries in both roles before its bodies are
                        // released.
                        ClearPlayerCarryState(localViewId);
                    }

                    PlayerTumble localTumble = GetPlayerTumble(local);
                    if (localTumble != null)
                    {
                        localTumble.TumbleRequest(false, false);

                        Rigidbody localVictimRb = GetTumbleRb(localTumble);
                        if (localVictimRb != null)
                        {
                            localVictimRb.isKinematic = false;
                        }
                    }

                    // TumbleStop runs after the tumble request, on the avatar itself.
                    local.TumbleStop();

                    try
                    {
                        Rigidbody avatarRb = local.GetComponent<Rigidbody>();
                        if (avatarRb != null)
                        {
                            avatarRb.isKinematic = false;
                        }
                    }
                    catch { }

                    if (PlayerController.instance != null)
                    {
                        PlayerController.instance.enabled = true;

                        PlayerController.instance.Crouching = false;
                        if (Plugin.Ref_PlayerControllerToggleCrouch != null)
                        {
                            Plugin.Ref_PlayerControllerToggleCrouch.Invoke(PlayerController.instance) = false;
                        }
                        if (Plugin.Ref_PlayerControllerCrouchOverrideTimer != null)
                        {
                            Plugin.Ref_PlayerControllerCrouchOverrideTimer.Invoke(PlayerController.instance) = 0f;
                        }

                        Rigidbody pcRb = PlayerController.instance.rb;
                        if (pcRb != null)
                        {
                            pcRb.isKinematic = false;
                        }
                    }
                    local.UpdateState(false, false, false, false, false);
                }

                // Jump (Space or the game's Jump input) dismounts at once. Input handling for this
                // frame ends here either way.
                if (Input.GetKeyDown(KeyCode.Space) || SemiFunc.InputDown(InputKey.Jump))
                {
                    if (_myCarrier != null)
                    {
                        SendCarryEvent(_myCarrier.photonView.ViewID, local.photonView.ViewID, 1, 2);
                    }
                    return;
                }
            }
            else
            {
                // _isCarrying is recomputed from the table every frame. Both calls return the same
                // shared buffer, so myTargets holds the list just rebuilt.
                _isCarrying = GetMyCarriedTargets().Count > 0;
                List<int> myTargets = GetMyCarriedTargets();
                // Whether the scan below may look for another target at all.
                bool canTakeMoreTargets = myTargets.Count < Plugin.EffectiveCarryLimit();
                
                if (_isCarrying)
                {
                    _deadCheckTimer += Time.deltaTime;
                    bool refreshedCache = false;

                    // Self dead and tumbling states are sampled once a second. The passenger
                    // checks below run only on those sampling frames.
                    if (_deadCheckTimer >= 1f)
                    {
                        _deadCheckTimer = 0f;
                        // Sampled here while carrying, and in the else branch below while not.
                        _cachedSelfDead = GetPlayerDeadSet(local);
                        _cachedSelfTumbling = GetPlayerIsTumbling(local);
                        refreshedCache = true;
                    }

                    // A dead carrier releases everything and reads no input this frame.
                    if (_cachedSelfDead)
                    {
                        ForceReleaseAllCarried();
                        return;
                    }

                    bool shouldForceRelease = false;
                    // A passenger avatar that died or grabbed the carrier's healthGrab, or a head
                    // whose owner is no longer dead, makes the carrier drop everyone, not only
                    // that passenger.
                    if (refreshedCache)
                    {
                        foreach (int targetViewId in myTargets)
                        {
                            PlayerAvatar targetPlayer = null;
                            if (!_lateAvatarCache.TryGetValue(targetViewId, out targetPlayer) || targetPlayer == null)
                            {
                                // Cached avatars are reused; a missing or destroyed one is looked
                                // up and cached again.
                                targetPlayer = FindPlayerAvatarByViewID(targetViewId);
                                if (targetPlayer != null)
                                {
                                    _lateAvatarCache[targetViewId] = targetPlayer;
                                }
                            }

                            if (targetPlayer != null)
                            {
                                if (GetPlayerDeadSet(targetPlayer))
                                {
                                    shouldForceRelease = true;
                                    break;
                                }
                                if (targetPlayer.physGrabber != null)
                                {
                                    try
                                    {
                                        if (Plugin.Ref_PhysGrabberGrabbed != null && Plugin.Ref_PhysGrabberGrabbed.Invoke(targetPlayer.physGrabber))
                                        {
                                            StaticGrabObject grabbedStatic = Plugin.Ref_PhysGrabberGrabbedStaticGrabObject != null ? Plugin.Ref_PhysGrabberGrabbedStaticGrabObject.Invoke(targetPlayer.physGrabber) : null;
                                            if (grabbedStatic != null && local.healthGrab != null)
                                            {
                                                StaticGrabObject healthGrabStatic = Plugin.Ref_HealthGrabStaticGrabObject != null ? Plugin.Ref_HealthGrabStaticGrabObject.Invoke(local.healthGrab) : null;
                                                if (healthGrabStatic != null && grabbedStatic == healthGrabStatic)
                                                {
                                                    shouldForceRelease = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                PlayerDeathHead targetHead = null;
                                if (!_lateHeadCache.TryGetValue(targetViewId, out targetHead) || targetHead == null)
                                {
                                    targetHead = FindPlayerDeathHeadByViewID(targetViewId);
                                    if (targetHead != null)
                                    {
                                        _lateHeadCache[targetViewId] = targetHead;
                                    }
                                }

                                // A head passenger forces a release once GetPlayerDeadSet no
                                // longer reports its owner as dead.
                                if (targetHead != null && targetHead.playerAvatar != null)
                                {
                                    if (!GetPlayerDeadSet(targetHead.playerAvatar))
                                    {
                                        shouldForceRelease = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (shouldForceRelease)
                    {
                        ForceReleaseAllCarried();
                        return;
                    }
                }
                else
                {
                    _deadCheckTimer += Time.deltaTime;
                    if (_deadCheckTimer >= 1f)
                    {
                        _deadCheckTimer = 0f;
                        _cachedSelfDead = GetPlayerDeadSet(local);
                        _cachedSelfTumbling = GetPlayerIsTumbling(local);
                    }
                }

                // Carry input is only handled while not carried, dead or tumbling
                if (!_isBeingCarried && !_cachedSelfDead && !_cachedSelfTumbling)
                {
                    // Long Press Key X 一键全部背起 / 一键放下全部
                    if (Input.GetKey(KeyCode.X))
                    {
                        // The mode is latched on the hold's first frame: release when already
                        // carrying, otherwise carry everyone nearby.
                        if (_xKeyHoldTimer == 0f)
                        {
                            _xKeyIsRelease = _isCarrying;
                        }
                        _xKeyHoldTimer += Time.deltaTime;
                        // Uses the same required hold time as the E and R holds.
                        if (_xKeyHoldTimer >= Plugin.RequiredHoldTime())
                        {
                            _xKeyHoldTimer = 0f;
                            if (_xKeyIsRelease)
                            {
                                ForceReleaseAllCarried();
                            }
                            else
                            {
                                // The 3 s cooldown starts only when a carry-all actually runs. The
                                // hold timer was just reset, so a held X starts a new hold.
                                if (_xKeyCarryCooldown <= 0f)
                                {
                                    TryCarryAllNearbyPlayers(local);
                                    _xKeyCarryCooldown = 3f;
                                }
                            }
                        }
                    }
                    else
                    {
                        _xKeyHoldTimer = 0f;
                    }

                    bool hasTarget = false;
                    // Targets are scanned only while more fit. A scanned target already in the
                    // table starts no hold.
                    if (canTakeMoreTargets && ScanTarget(out PlayerAvatar targetPlayer, out PlayerDeathHead targetHead, out string targetName))
                    {
                        hasTarget = true;
                        // An avatar target is sent as type 1 with its view ID, a head as type 2
                        // with the head's view ID.
                        int viewId = (targetPlayer != null) ? targetPlayer.photonView.ViewID : targetHead.GetComponent<PhotonView>().ViewID;
                        int type = (targetPlayer != null) ? 1 : 2;

                        if (!ActiveCarries.ContainsKey(viewId))
                        {
                            object currentScannedTarget = (targetPlayer != null) ? (object)targetPlayer : (object)targetHead;
                            // Looking at a different target restarts the hold and clears the R
                            // flag.
                            if (_currentTargetObj != currentScannedTarget)
                            {
                                _currentTargetObj = currentScannedTarget;
                                _currentTargetName = targetName;
                                _holdTimer = 0f;
                                _isRKeyHold = false;
                            }

                            bool isEKey = Input.GetKey(KeyCode.E);
                            // R counts only for avatar targets, since ScanTarget fills
                            // targetPlayer only for avatars.
                            bool isRKey = (targetPlayer != null) && Input.GetKey(KeyCode.R);

                            if (isEKey || isRKey)
                            {
                                if (_holdTimer == 0f)
                                {
                                    // The key is latched on the first frame of the hold.
                                    _isRKeyHold = isRKey;
                                }

                                // Switching between E and R mid-hold restarts the timer under the
                                // new key.
                                if (_isRKeyHold != isRKey)
                                {
                                    _holdTimer = 0f;
                                    _isRKeyHold = isRKey;
                                }

                                _holdTimer += Time.deltaTime;
                                float requiredTime = Plugin.RequiredHoldTime();
                                // Once the hold reaches the required time the request is sent and
                                // the target cleared, so another request needs a fresh hold.
                                if (_holdTimer >= requiredTime)
                                {
                                    ExecuteCarryEvent(local, viewId, type);
                                    _holdTimer = 0f;
                                    _currentTargetObj = null;
                                }
                            }
                            else
                            {
                                _holdTimer = 0f;
                            }
                        }
                    }

                    // With no target in view, holding E releases all passengers after the required
                    // time. Letting go resets the timer and ends the frame.
                    if (!hasTarget)
                    {
                        _currentTargetObj = null;
                        _holdTimer = 0f;
                        if (_isCarrying)
                        {
                            if (Input.GetKey(KeyCode.E))
                            {
                                // The carrier's release uses the same _releaseTimer that OnGUI
                                // shows.
                                _releaseTimer += Time.deltaTime;
                                float requiredTime = Plugin.RequiredHoldTime();
                                if (_releaseTimer >= requiredTime)
                                {
                                    ForceReleaseAllCarried();
                                    _releaseTimer = 0f;
                                    return;
                                }
                            }
                            else
                            {
                                _releaseTimer = 0f;
                                return;
                            }
                        }
                    }
                }
                else
                {
                    _currentTargetObj = null;
                    _holdTimer = 0f;
                    _releaseTimer = 0f;
                }
            }
        }

        // Batch drop all carried targets
        private void ForceReleaseAllCarried()
        {
            // Drops every local passenger. The master or an offline game broadcasts drops
            // directly, a client asks the master with code 6, and a client without a confirmed
            // host sends nothing.
            PlayerAvatar local = PlayerAvatar.instance;
            int localId = (local != null && local.photonView != null) ? local.photonView.ViewID : 0;
            bool isHost = PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer();

            // Iterates the shared buffer. HandleCarryAction, reached at once offline, does not
            // rebuild this buffer, so the loop sees the list as it stood when the call began.
            foreach (int targetViewId in GetMyCarriedTargets())
            {
                int targetType = 1;
                // An ID that resolves to neither avatar nor head is sent as type 1.
                if (FindPlayerAvatarByViewID(targetViewId) == null && FindPlayerDeathHeadByViewID(targetViewId) != null)
                {
                    targetType = 2;
                }

                // The master or offline side may broadcast drops itself.
                if (isHost)
                {
                    SendCarryEvent(localId, targetViewId, targetType, 2);
                }
                else
                {
                    // A client routes each drop through the master as code 6; the master
                    // rebroadcasts it as code 2 only for pairs in its table.
                    if (_isHostModInstalled)
                    {
                        SendCarryEventToHost(localId, targetViewId, targetType, 6);
                    }
                }
            }

            _releaseTimer = 0f;
        }

        /// <summary>
        /// Finds a living avatar the camera aims at. It first casts a 3.5 m ray that ignores
        /// triggers. If that gives no usable player, it picks the player within 3.5 m closest to
        /// the view direction inside a 20 degree cone. A ray hit on a death head, grab object or
        /// item returns false at once, so the cone cannot pick a player behind it.
        /// </summary>
        private bool ScanTarget(out PlayerAvatar targetPlayer, out PlayerDeathHead targetHead, out string targetName)
        {
            targetPlayer = null;
            targetHead = null;
            targetName = "";

            PlayerAvatar local = PlayerAvatar.instance;
            // No local camera means nothing can be scanned.
            if (local == null || local.localCamera == null) return false;

            Transform camTrans = local.localCamera.transform;
            Ray ray = new Ray(camTrans.position, camTrans.forward);
            float range = 3.5f;
            int layerMask = ScanLayerMask;

            // Triggers are ignored, so the ray passes through carried passengers, whose colliders
            // are triggers.
            if (Physics.Raycast(ray, out RaycastHit hit, range, layerMask, QueryTriggerInteraction.Ignore))
            {
                // Hitting a death head ends the scan with no target.
                if (hit.collider.GetComponentInParent<PlayerDeathHead>() != null) 
                {
                    return false;
                }

                PlayerAvatar directHitPlayer = hit.collider.GetComponentInParent<PlayerAvatar>();
                if (directHitPlayer == null)
                {
                    // A hit on a tumble body maps back to that tumble's avatar.
                    PlayerTumble tumble = hit.collider.GetComponentInParent<PlayerTumble>();
                    if (tumble != null)
                    {
                        directHitPlayer = tumble.playerAvatar;
                    }
                }

                // The local player's own colliders are not counted as a target.
                if (directHitPlayer != null && directHitPlayer != local)
                {
                    int viewId = (directHitPlayer.photonView != null) ? directHitPlayer.photonView.ViewID : 0;
                    bool alreadyCarried = ActiveCarries.ContainsKey(viewId);
                    
                    // Eligible: not dead, not disabled unless tumbling, and not already a
                    // passenger.
                    if (!GetPlayerDeadSet(directHitPlayer) && 
                        (!GetPlayerIsDisabled(directHitPlayer) || GetPlayerIsTumbling(directHitPlayer)) && 
                        !alreadyCarried)
                    {
                        targetPlayer = directHitPlayer;
                        targetName = GetPlayerName(targetPlayer);
                        return true;
                    }
                }

                // A grabbable or item hit blocks the cone fallback; a wall or floor hit does not.
                if (hit.collider.GetComponentInParent<PhysGrabObject>() != null ||
                    hit.collider.GetComponentInParent<StaticGrabObject>() != null ||
                    hit.collider.GetComponentInParent<Item>() != null)
                {
                    return false;
                }
            }

            // Cone fallback over all players.
            if (GameDirector.instance != null && GameDirector.instance.PlayerList != null)
            {
                // bestDist shrinks to each new best, so a later player replaces it only if it is
                // no farther away and at a smaller angle.
                PlayerAvatar bestPlayer = null;
                float bestAngle = 20.0f;
                float bestDist = 3.5f;

                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (p == null || p == local) continue;
                    if (GetPlayerDeadSet(p)) continue;
                    // The same eligibility rule as the ray path.
                    if (GetPlayerIsDisabled(p) && !GetPlayerIsTumbling(p)) continue;

                    int viewId = (p.photonView != null) ? p.photonView.ViewID : 0;
                    if (ActiveCarries.ContainsKey(viewId)) continue;

                    Vector3 dir = p.transform.position - camTrans.position;
                    float dist = dir.magnitude;
                    // Distance is measured from the camera, not the avatar.
                    if (dist > bestDist) continue;

                    float angle = Vector3.Angle(camTrans.forward, dir);
                    if (angle < bestAngle)
                    {
                        bestAngle = angle;
                        bestPlayer = p;
                        bestDist = dist;
                    }
                }

                if (bestPlayer != null)
                {
                    targetPlayer = bestPlayer;
                    targetName = GetPlayerName(bestPlayer);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the local grabber's held PhysGrabObject is the target's own: the tumble's grab
        /// object for an avatar, the head's grab object for a head.
        /// </summary>
        private bool IsGrabbingTarget(PlayerAvatar local, object target)
        {
            if (local == null || target == null || local.physGrabber == null) return false;
            try
            {
                if (Plugin.Ref_PhysGrabberGrabbed != null && Plugin.Ref_PhysGrabberGrabbed.Invoke(local.physGrabber))
                {
                    if (target is PlayerAvatar p)
                    {
                        PlayerTumble victimTumble = GetPlayerTumble(p);
                        PhysGrabObject targetPgo = victimTumble != null ? GetTumblePhysGrabObject(victimTumble) : null;
                        PhysGrabObject grabbedPgo = Plugin.Ref_PhysGrabberGrabbedPhysGrabObject != null ? Plugin.Ref_PhysGrabberGrabbedPhysGrabObject.Invoke(local.physGrabber) : null;
                        if (targetPgo != null && grabbedPgo != null && targetPgo == grabbedPgo)
                        {
                            return true;
                        }
                    }
                    else if (target is PlayerDeathHead head)
                    {
                        PhysGrabObject targetPgo = head.GetComponent<PhysGrabObject>();
                        PhysGrabObject grabbedPgo = Plugin.Ref_PhysGrabberGrabbedPhysGrabObject != null ? Plugin.Ref_PhysGrabberGrabbedPhysGrabObject.Invoke(local.physGrabber) : null;
                        if (targetPgo != null && grabbedPgo != null && targetPgo == grabbedPgo)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Turns a completed hold into a carry request. With R the roles swap: the target becomes
        /// the carrier and the local player the passenger. The master or an offline game applies it
        /// through ProcessCarryTransfer, a confirmed client sends code 5 to the master, and an
        /// unconfirmed client shows the warning for 2.5 s.
        /// </summary>
        private void ExecuteCarryEvent(PlayerAvatar local, int targetViewId, int targetType)
        {
            if (local == null || local.photonView == null) return;

            // The ternaries swap carrier and passenger when the hold was R.
            int carrierId = _isRKeyHold ? targetViewId : local.photonView.ViewID;
            int carriedId = _isRKeyHold ? local.photonView.ViewID : targetViewId;
            bool carriedIsAlreadyPassenger = ActiveCarries.ContainsKey(carriedId);
            // Counts the carrier's passengers by scanning every table value.
            bool carrierHasRoom = ActiveCarries.Values.Count(v => v == carrierId) < Plugin.EffectiveCarryLimit();

            // Refuses locally, before any request, when the passenger is already carried or the
            // carrier is full.
            if (carriedIsAlreadyPassenger || !carrierHasRoom)
            {
                _holdTimer = 0f;
                _currentTargetObj = null;
                return;
            }

            // If Host or offline mode, handle directly; otherwise send to Host (eliminating broadcast racing, compatible with vanilla players)
            if (_isRKeyHold)
            {
                // Passenger requests carrier to pick them up
                if (PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer())
                {
                    // The R hold always passes type 1, since the local player is an avatar.
                    ProcessCarryTransfer(targetViewId, local.photonView.ViewID, 1);
                }
                else
                {
                    if (_isHostModInstalled)
                    {
                        SendCarryEventToHost(targetViewId, local.photonView.ViewID, 1, 5);
                    }
                    else
                    {
                        _hostModMissingPromptTimer = 2.5f; // Display for 2.5 seconds
                    }
                }
            }
            else
            {
                // Carrier picks up target
                if (PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer())
                {
                    ProcessCarryTransfer(local.photonView.ViewID, targetViewId, targetType);
                }
                else
                {
                    if (_isHostModInstalled)
                    {
                        SendCarryEventToHost(local.photonView.ViewID, targetViewId, targetType, 5);
                    }
                    else
                    {
                        _hostModMissingPromptTimer = 2.5f; // Display for 2.5 seconds
                    }
                }
            }
        }

        // Rapid mass carrying of all nearby players within the designated range
        private void TryCarryAllNearbyPlayers(PlayerAvatar local)
        {
            // Carries eligible players within NearbyCarryRadius, nearest first, up to the limit.
            // The master's table takes each carry at once, so it re-reads its count. A client
            // counts the requests it sent, since replies arrive later. Example: a client with
            // limit 4 already carrying 1 sends at most 3 requests.
            if (local == null || local.photonView == null) return;
            if (_isBeingCarried) return; // Skip if currently being carried

            List<PlayerAvatar> candidates = new List<PlayerAvatar>();

            // Scan living players within 10 meters
            if (GameDirector.instance != null && GameDirector.instance.PlayerList != null)
            {
                foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                {
                    if (p == null || p == local) continue;
                    if (GetPlayerDeadSet(p)) continue;
                    if (GetPlayerIsDisabled(p) && !GetPlayerIsTumbling(p)) continue;

                    int viewId = (p.photonView != null) ? p.photonView.ViewID : 0;
                    // A zero view ID or a player already carried is not a candidate.
                    if (viewId == 0 || ActiveCarries.ContainsKey(viewId)) continue;

                    float dist = Vector3.Distance(local.transform.position, p.transform.position);
                    if (dist <= NearbyCarryRadius)
                    {
                        candidates.Add(p);
                    }
                }
            }

            // No candidates leaves the hold state untouched.
            if (candidates.Count == 0) return;

            // Sort by distance: closest to farthest
            candidates.Sort((a, b) =>
            {
                // Distances are recomputed in each comparison rather than stored.
                float distA = Vector3.Distance(local.transform.position, a.transform.position);
                float distB = Vector3.Distance(local.transform.position, b.transform.position);
                return distA.CompareTo(distB);
            });

            // The limit is read once, before the loop.
            int limit = Plugin.EffectiveCarryLimit();
            int carrierId = local.photonView.ViewID;
            bool isHost = PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer();

            // Iterate through candidates to mass carry up to limit
            int currentCarriedCount = GetMyCarriedTargets().Count;
            int scanLocalCount = 0;

            foreach (PlayerAvatar target in candidates)
            {
                if ((isHost ? currentCarriedCount : (currentCarriedCount + scanLocalCount)) >= limit) break;

                int targetViewId = (target.photonView != null) ? target.photonView.ViewID : 0;
                if (targetViewId == 0) continue;

                if (isHost)
                {
                    ProcessCarryTransfer(carrierId, targetViewId, 1); // Avatar
                }
                else
                {
                    if (_isHostModInstalled)
                    {
                        SendCarryEventToHost(carrierId, targetViewId, 1, 5);
                    }
                    else
                    {
                        // Without a confirmed host, the warning shows and the loop stops at the
                        // first candidate.
                        _hostModMissingPromptTimer = 2.5f;
                        break;
                    }
                }

                scanLocalCount++;
                // On the master, the count is taken again from the table, which the carry above
                // has already changed.
                if (isHost)
                {
                    currentCarriedCount = GetMyCarriedTargets().Count;
                }
            }

            // Reset hold
            _currentTargetObj = null;
            // Clears any E/R hold so the carry-all does not leave a half-filled bar.
            _holdTimer = 0f;
        }

        /// <summary>
        /// Draws up to four overlays at the same screen spot: the E/R hold bar, the X hold bar, the
        /// release or dismount bar, and the missing-mod warning. Each later one is painted over the
        /// earlier ones.
        /// </summary>
        private void OnGUI()
        {
            // Check master switch at beginning of OnGUI, skip progress bar & overlay if disabled
            if (!Plugin.IsStaticModEnabled()) return;

            // Shown only while a target is latched and some hold time has built up.
            if (_currentTargetObj != null && _holdTimer > 0f)
            {
                float requiredTime = Plugin.RequiredHoldTime();
                string barLabel = "";
                if (_isRKeyHold)
                {
                    // The label language follows Plugin.UseChinese.
                    barLabel = Plugin.UseChinese() ? "正在请求被 " + _currentTargetName + " 背起" : "Requesting carry by " + _currentTargetName;
                }
                else
                {
                    barLabel = Plugin.UseChinese() ? "正在背起 " + _currentTargetName : "Carrying " + _currentTargetName;
                }
                // Progress is held time over required time. DrawProgressBar clamps it, so a
                // required time of 0 shows a full bar.
                DrawProgressBar(barLabel, _holdTimer / requiredTime, false);
            }

            // The X bar uses the release colour when the latched mode is release.
            if (_xKeyHoldTimer > 0f)
            {
                float requiredTime = Plugin.RequiredHoldTime();
                string actionLabel = _xKeyIsRelease 
                    ? (Plugin.UseChinese() ? "正在放下全部玩家" : "Releasing all players")
                    : (Plugin.UseChinese() ? "正在一键背起附近玩家" : "Carrying all nearby players");
                DrawProgressBar(actionLabel, _xKeyHoldTimer / requiredTime, _xKeyIsRelease);
            }

            // The release bar serves both carrier and passenger, distinguished by the label.
            if (_isCarrying || _isBeingCarried)
            {
                if (_releaseTimer > 0f)
                {
                    float requiredTime = Plugin.RequiredHoldTime();
                    string victimName = "";
                    // A single release names the representative passenger; several passengers show
                    // the release-all label instead.
                    if (_myCarriedPlayer != null)
                    {
                        victimName = GetPlayerName(_myCarriedPlayer);
                    }
                    else if (_myCarriedHead != null)
                    {
                        if (_myCarriedHead.playerAvatar != null)
                        {
                            // A carried head is named after its owner, with a corpse suffix.
                            victimName = GetPlayerName(_myCarriedHead.playerAvatar) + (Plugin.UseChinese() ? " (尸体)" : " (Corpse)");
                        }
                        else
                        {
                            victimName = Plugin.UseChinese() ? "死亡队友" : "Dead Teammate";
                        }
                    }
                    string releaseLabel = "";
                    if (_isBeingCarried)
                    {
                        releaseLabel = Plugin.UseChinese() ? "正在下车..." : "Dismounting...";
                    }
                    else
                    {
                        var myTargets = GetMyCarriedTargets();
                        bool hasMultiple = myTargets != null && myTargets.Count > 1;
                        if (hasMultiple)
                        {
                            releaseLabel = Plugin.UseChinese() ? "正在放下全部玩家" : "Releasing all players";
                        }
                        else
                        {
                            releaseLabel = Plugin.UseChinese() ? "正在放下 " + victimName : "Releasing " + victimName;
                        }
                    }
                    // Drawn in the release colour.
                    DrawProgressBar(releaseLabel, _releaseTimer / requiredTime, true);
                }
            }

            // Shown while the 2.5 s countdown lasts.
            if (_hostModMissingPromptTimer > 0f)
            {
                string warningMessage = Plugin.UseChinese() ? "房主未安装背人模组，无法背起！" : "Host has not installed CarryFriend, carry disabled!";
                DrawWarningBar(warningMessage);
            }
        }

        /// <summary>
        /// Creates the one-pixel texture of that colour the first time and keeps it in the ref
        /// field; later calls return the stored texture.
        /// </summary>
        private static Texture2D Get1x1Tex(Color color, ref Texture2D tex)
        {
            if (tex == null)
            {
                tex = new Texture2D(1, 1);
                tex.SetPixel(0, 0, color);
                tex.Apply();
            }
            return tex;
        }

        /// <summary>
        /// Builds each style on first use. Shadow styles copy their label style and change only the
        /// colour, so each is built after its label style, as here.
        /// </summary>
        private void InitGUIStyles()
        {
            if (_boxBgStyle == null)
            {
                _boxBgStyle = new GUIStyle();
                // Each box style uses a one-pixel texture as its background.
                _boxBgStyle.normal.background = Get1x1Tex(new Color(0.12f, 0.12f, 0.12f, 0.65f), ref _bgTex1x1);
            }
            if (_boxFillStyle == null)
            {
                _boxFillStyle = new GUIStyle();
                _boxFillStyle.normal.background = Get1x1Tex(new Color(0.12f, 0.78f, 0.44f, 0.85f), ref _fillTex1x1);
            }
            if (_boxFillReleaseStyle == null)
            {
                _boxFillReleaseStyle = new GUIStyle();
                _boxFillReleaseStyle.normal.background = Get1x1Tex(new Color(0.0f, 0.65f, 0.9f, 0.85f), ref _fillReleaseTex1x1);
            }
            if (_boxWarnBgStyle == null)
            {
                _boxWarnBgStyle = new GUIStyle();
                _boxWarnBgStyle.normal.background = Get1x1Tex(new Color(0.18f, 0.05f, 0.05f, 0.85f), ref _warnBgTex1x1);
            }
            if (_labelStyle == null)
            {
                _labelStyle = new GUIStyle();
                _labelStyle.alignment = TextAnchor.MiddleCenter;
                _labelStyle.normal.textColor = Color.white;
                _labelStyle.fontSize = 13;
                _labelStyle.fontStyle = FontStyle.Bold;
            }
            if (_shadowStyle == null)
            {
                _shadowStyle = new GUIStyle(_labelStyle);
                _shadowStyle.normal.textColor = Color.black;
            }
            if (_warnLabelStyle == null)
            {
                _warnLabelStyle = new GUIStyle();
                _warnLabelStyle.alignment = TextAnchor.MiddleCenter;
                _warnLabelStyle.normal.textColor = new Color(1f, 0.22f, 0.22f, 0.95f);
                _warnLabelStyle.fontSize = 13;
                _warnLabelStyle.fontStyle = FontStyle.Bold;
            }
            if (_warnShadowStyle == null)
            {
                _warnShadowStyle = new GUIStyle(_warnLabelStyle);
                _warnShadowStyle.normal.textColor = Color.black;
            }
        }

        /// <summary>
        /// A centred 320×26 bar, 120 px below the screen centre. On 1920×1080 with progress 0.25 it
        /// starts at x = 800, y = 647, with an 80 px fill.
        /// </summary>
        private void DrawProgressBar(string label, float progress, bool isRelease = false)
        {
            // Clamped to 0..1 so the fill never exceeds the bar.
            progress = Mathf.Clamp01(progress);

            InitGUIStyles();

            float screenW = Screen.width;
            float screenH = Screen.height;

            float barW = 320f;
            float barH = 26f;
            float x = (screenW - barW) / 2f;
            float y = (screenH - barH) / 2f + 120f;

            // Background
            GUI.Box(new Rect(x, y, barW, barH), "", _boxBgStyle);

            // Fill
            float fillWidth = barW * progress;
            // A zero-width fill is skipped.
            if (fillWidth > 0)
            {
                GUIStyle fillStyle = isRelease ? _boxFillReleaseStyle : _boxFillStyle;
                GUI.Box(new Rect(x, y, fillWidth, barH), "", fillStyle);
            }

            // Text with shadow
            Rect labelRect = new Rect(x, y, barW, barH);
            // The label is drawn twice: in black shifted 1 px as a shadow, then in white on top.
            GUI.Label(new Rect(labelRect.x + 1, labelRect.y + 1, labelRect.width, labelRect.height), label, _shadowStyle);
            GUI.Label(labelRect, label, _labelStyle);
        }

        /// <summary>
        /// The same placement as the progress bar, but 360×30 and without a fill.
        /// </summary>
        private void DrawWarningBar(string text)
        {
            InitGUIStyles();

            float screenW = Screen.width;
            float screenH = Screen.height;

            float barW = 360f;
            float barH = 30f;
            float x = (screenW - barW) / 2f;
            float y = (screenH - barH) / 2f + 120f;

            // The dark red background box, then the shadowed text.
            GUI.Box(new Rect(x, y, barW, barH), "", _boxWarnBgStyle);

            Rect labelRect = new Rect(x, y, barW, barH);
            GUI.Label(new Rect(labelRect.x + 1, labelRect.y + 1, labelRect.width, labelRect.height), text, _warnShadowStyle);
            GUI.Label(labelRect, text, _warnLabelStyle);
        }

        // Ignore or restore collisions between a carrier and a carried player, including controller and tumble colliders
        private void SetCollisionIgnore(PlayerAvatar carrier, PlayerAvatar carriedPlayer, bool ignore)
        {
            // Sets Physics.IgnoreCollision for every pair between the carrier's colliders and the
            // passenger's colliders. The carrier side adds the local PlayerController's colliders
            // when the carrier is local. The passenger side adds the controller's when it is
            // local, plus the tumble hierarchy and the tumble's colliders list. Colliders are
            // gathered fresh each call, so the work grows with the product of the two counts.
            if (carrier == null || carriedPlayer == null) return;

            try
            {
                // The true argument includes colliders on inactive children.
                Collider[] carrierColliders = carrier.GetComponentsInChildren<Collider>(true);
                Collider[] carriedColliders = carriedPlayer.GetComponentsInChildren<Collider>(true);

                List<Collider> allCarrierColliders = new List<Collider>(carrierColliders);
                List<Collider> allCarriedColliders = new List<Collider>(carriedColliders);

                // Only the local client has a PlayerController to add.
                if (GetPlayerIsLocal(carrier) && PlayerController.instance != null)
                {
                    Collider[] pcColliders = PlayerController.instance.GetComponentsInChildren<Collider>(true);
                    foreach (var pcCol in pcColliders)
                    {
                        if (pcCol != null && !allCarrierColliders.Contains(pcCol))
                        {
                            allCarrierColliders.Add(pcCol);
                        }
                    }
                }

                if (GetPlayerIsLocal(carriedPlayer) && PlayerController.instance != null)
                {
                    Collider[] pcColliders = PlayerController.instance.GetComponentsInChildren<Collider>(true);
                    foreach (var pcCol in pcColliders)
                    {
                        if (pcCol != null && !allCarriedColliders.Contains(pcCol))
                        {
                            allCarriedColliders.Add(pcCol);
                        }
                    }
                }

                // The tumble's colliders are added to the passenger side, skipping duplicates.
                PlayerTumble carriedTumble = GetPlayerTumble(carriedPlayer);
                if (carriedTumble != null)
                {
                    Collider[] tumbleColliders = carriedTumble.GetComponentsInChildren<Collider>(true);
                    foreach (var tcol in tumbleColliders)
                    {
                        if (tcol != null && !allCarriedColliders.Contains(tcol))
                        {
                            allCarriedColliders.Add(tcol);
                        }
                    }

                    if (carriedTumble.colliders != null)
                    {
                        foreach (var tcol in carriedTumble.colliders)
                        {
                            if (tcol != null && !allCarriedColliders.Contains(tcol))
                            {
                                allCarriedColliders.Add(tcol);
                            }
                        }
                    }
                }

                // Null entries from destroyed colliders are skipped.
                foreach (var col1 in allCarrierColliders)
                {
                    if (col1 == null) continue;
                    foreach (var col2 in allCarriedColliders)
                    {
                        if (col2 == null) continue;
                        // A collider present on both sides is never paired with itself.
                        if (col1 != col2)
                        {
                            Physics.IgnoreCollision(col1, col2, ignore);
                        }
                    }
                }
            }
            catch { }
        }

        // Headless corpse dedicated collision immunity: isolates carrier avatar and ALL carried corpse's internal collider groups
        private void SetCollisionIgnoreHead(PlayerAvatar carrier, PlayerDeathHead carriedHead, bool ignore)
        {
            // Like SetCollisionIgnore, but the collider arrays come from GetCachedColliders.
            // Colliders added after the first call are therefore not included until that cache
            // entry is evicted.
            if (carrier == null || carriedHead == null) return;

            try
            {
                // A missing view yields ID 0, which GetCachedColliders never caches.
                int carrierId = carrier.photonView != null ? carrier.photonView.ViewID : 0;
                int headId = carriedHead.GetComponent<PhotonView>() != null ? carriedHead.GetComponent<PhotonView>().ViewID : 0;

                List<Collider> allCarrierColliders = new List<Collider>(GetCachedColliders(carrier.gameObject, carrierId));
                if (GetPlayerIsLocal(carrier) && PlayerController.instance != null)
                {
                    // The controller's colliders are cached under the fixed key 999999 rather than
                    // a view ID.
                    Collider[] pcColliders = GetCachedColliders(PlayerController.instance.gameObject, 999999);
                    foreach (var pcCol in pcColliders)
                    {
                        if (pcCol != null && !allCarrierColliders.Contains(pcCol))
                        {
                            allCarrierColliders.Add(pcCol);
                        }
                    }
                }

                // All colliders of the head object, from the cache.
                Collider[] allCarriedColliders = GetCachedColliders(carriedHead.gameObject, headId);

                foreach (var col1 in allCarrierColliders)
                {
                    if (col1 == null) continue;
                    foreach (var col2 in allCarriedColliders)
                    {
                        if (col2 == null) continue;
                        if (col1 != col2)
                        {
                            Physics.IgnoreCollision(col1, col2, ignore);
                        }
                    }
                }
            }
            catch { }
        }

        // Queue delayed collision restoration helper
        private void QueueCollisionRestore(PlayerAvatar carrier, PlayerAvatar carriedPlayer, bool isHead = false)
        {
            // Schedules collisions between the pair to be re-enabled 1.5 s from now. A repeated
            // call for the same pair only pushes its time back and keeps the entry's IsHead value.
            // Pairs where either view ID is 0 are not queued.
            if (carrier == null || carriedPlayer == null) return;
            int carrierViewId = carrier.photonView != null ? carrier.photonView.ViewID : 0;
            int carriedViewId = carriedPlayer.photonView != null ? carriedPlayer.photonView.ViewID : 0;
            if (carrierViewId == 0 || carriedViewId == 0) return;

            // Structs are copied out, changed and written back, since a list indexer returns a
            // copy.
            for (int i = 0; i < PendingRestores.Count; i++)
            {
                if (PendingRestores[i].CarrierViewId == carrierViewId && PendingRestores[i].CarriedViewId == carriedViewId)
                {
                    PendingCollisionRestore updated = PendingRestores[i];
                    updated.RestoreTime = Time.time + 1.5f;
                    PendingRestores[i] = updated;
                    return;
                }
            }

            // A new pair gets its own entry.
            PendingRestores.Add(new PendingCollisionRestore
            {
                CarrierViewId = carrierViewId,
                CarriedViewId = carriedViewId,
                RestoreTime = Time.time + 1.5f,
                IsHead = isHead
            });
        }

        /// <summary>
        /// The head variant. The head's view comes from its PhotonView component, and the entry is
        /// marked IsHead so Update restores it with SetCollisionIgnoreHead.
        /// </summary>
        private void QueueCollisionRestoreHead(PlayerAvatar carrier, PlayerDeathHead carriedHead)
        {
            if (carrier == null || carriedHead == null) return;
            int carrierViewId = carrier.photonView != null ? carrier.photonView.ViewID : 0;
            int carriedViewId = carriedHead.GetComponent<PhotonView>() != null ? carriedHead.GetComponent<PhotonView>().ViewID : 0;
            if (carrierViewId == 0 || carriedViewId == 0) return;

            for (int i = 0; i < PendingRestores.Count; i++)
            {
                if (PendingRestores[i].CarrierViewId == carrierViewId && PendingRestores[i].CarriedViewId == carriedViewId)
                {
                    PendingCollisionRestore updated = PendingRestores[i];
                    updated.RestoreTime = Time.time + 1.5f;
                    PendingRestores[i] = updated;
                    return;
                }
            }

            PendingRestores.Add(new PendingCollisionRestore
            {
                CarrierViewId = carrierViewId,
                CarriedViewId = carriedViewId,
                RestoreTime = Time.time + 1.5f,
                IsHead = true
            });
        }

        // Disable PhysGrabObjectImpactDetector to prevent headless corpses from taking impact damage while dragged
        private void DisablePhysGrabObjectImpact(PhysGrabObject physGrabObject, float duration)
        {
            // Finds the object's impact detector through Plugin.Ref_PhysGrabObjectImpactDetector
            // and calls Plugin.Delegate_ImpactDisable for the given duration. A missing accessor
            // or delegate means nothing happens.
            if (physGrabObject == null) return;
            try
            {
                PhysGrabObjectImpactDetector impactDetector = Plugin.Ref_PhysGrabObjectImpactDetector != null
                    ? Plugin.Ref_PhysGrabObjectImpactDetector.Invoke(physGrabObject)
                    : null;
                if (impactDetector != null && Plugin.Delegate_ImpactDisable != null)
                {
                    Plugin.Delegate_ImpactDisable.Invoke(impactDetector, duration);
                }
            }
            catch { }
        }

        // Distributed headless dummy: For the online enhanced clients carrying headless corpses, synchronize corpse with carrier
        private void ExecuteDistributedHeadCarryDummy()
        {
            // Steers heads carried by someone else whose Photon view this client owns, toward the
            // carrier's slot. It skips every head while the local player is carrying.
            foreach (var kvp in ActiveCarries)
            {
                int targetHeadViewId = kvp.Key;
                int carrierViewId = kvp.Value;

                // Avatar passengers are skipped; only IDs that resolve to a head are handled.
                if (FindPlayerAvatarByViewID(targetHeadViewId) == null)
                {
                    PlayerDeathHead headObj = FindPlayerDeathHeadByViewID(targetHeadViewId);
                    if (headObj != null)
                    {
                        PhotonView headPv = headObj.GetComponent<PhotonView>();
                        // Only the client that owns the head's view steers it.
                        if (headPv != null && headPv.IsMine)
                        {
                            if (_isCarrying)
                                continue;

                            PlayerAvatar carrier = FindPlayerAvatarByViewID(carrierViewId);
                            if (carrier != null)
                            {
                                PhysGrabObject headPgo = headObj.GetComponent<PhysGrabObject>();
                                Rigidbody headRb = headPgo != null ? headPgo.rb : null;
                                // The carrier's avatar Rigidbody is the velocity source here, not
                                // a PlayerController body.
                                Rigidbody carrierRb = carrier.GetComponent<Rigidbody>();
                                if (headPgo != null && headRb != null && carrierRb != null)
                                {
                                    // Physical dummy stabilization and anti-rebound limits refresh (0.1s)
                                    headPgo.OverrideMaterial(SlipperyMat, 0.1f);
                                    // These overrides are refreshed on every physics step here,
                                    // not every 0.1 s as in FixedUpdate's sections 1 and 2.
                                    headPgo.OverrideZeroGravity(0.2f);
                                    DisablePhysGrabObjectImpact(headPgo, 0.2f);
                                    headPgo.OverrideMass(0.05f, 0.1f);

                                    int passengerIndex = 0;
                                    int passengerCount = 1;
                                    
                                    List<int> sortedTargets = new List<int>();
                                    foreach (var k in ActiveCarries)
                                    {
                                        if (k.Value == carrierViewId)
                                        {
                                            sortedTargets.Add(k.Key);
                                        }
                                    }
                                    if (sortedTargets.Count > 1)
                                    {
                                        for (int i = 0; i < sortedTargets.Count - 1; i++)
                                        {
                                            for (int j = 0; j < sortedTargets.Count - i - 1; j++)
                                            {
                                                float timeJ = CarryStartTimes.TryGetValue(sortedTargets[j], out var t1) ? t1 : 0f;
                                                float timeJ1 = CarryStartTimes.TryGetValue(sortedTargets[j + 1], out var t2) ? t2 : 0f;
                                                if (timeJ > timeJ1)
                                                {
                                                    int temp = sortedTargets[j];
                                                    sortedTargets[j] = sortedTargets[j + 1];
                                                    sortedTargets[j + 1] = temp;
                                                }
                                            }
                                        }
                                    }
                                    // The same start-time order as the other pose code; a count of
                                    // 0 becomes 1.
                                    passengerCount = sortedTargets.Count > 0 ? sortedTargets.Count : 1;
                                    passengerIndex = sortedTargets.IndexOf(targetHeadViewId);
                                    if (passengerIndex < 0) passengerIndex = 0;

                                    // Pose of this passenger's slot
                                    Vector3 targetPos;
                                    Quaternion targetRot;
                                    CalcCarryPose(carrier, passengerIndex, passengerCount, out targetPos, out targetRot);

                                    // The same steering as FixedUpdate: the carrier's point
                                    // velocity plus 8% of the gap per step, then the carrier's
                                    // angular velocity and a rotation torque.
                                    Vector3 carrierVelocity = carrierRb.GetPointVelocity(headRb.position);
                                    headRb.velocity = carrierVelocity;
                                    Vector3 dPos = targetPos - headRb.position;
                                    headRb.velocity += (dPos / Time.fixedDeltaTime) * 0.08f;
                                    headRb.angularVelocity = carrierRb.angularVelocity;
                                    Vector3 torque = SemiFunc.PhysFollowRotation(headObj.transform, targetRot, headRb, 0.5f);
                                    headRb.AddTorque(torque, ForceMode.VelocityChange);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries the Plugin name accessor, the Photon nickname, SemiFunc's name and the GameObject
        /// name in turn, trimming whitespace, with a generic label as last resort. The result,
        /// fallback label included, is cached per view ID until that player's entries are evicted.
        /// </summary>
        public string GetPlayerName(PlayerAvatar player)
        {
            if (player == null) return Plugin.UseChinese() ? "未知玩家" : "Unknown Player";

            int viewId = player.photonView != null ? player.photonView.ViewID : 0;
            // A cached name is returned even if the player's name has since changed.
            if (viewId != 0 && _playerNameCache.TryGetValue(viewId, out var cached))
            {
                return cached;
            }

            string name = "";
            try
            {
                // The Plugin accessor is tried first; an exception from it falls through to the
                // next source.
                string reflectedName = Plugin.Ref_PlayerName != null ? Plugin.Ref_PlayerName.Invoke(player) : null;
                if (!string.IsNullOrWhiteSpace(reflectedName))
                {
                    name = reflectedName.Trim();
                }
            }
            catch { }

            if (string.IsNullOrWhiteSpace(name))
            {
                try
                {
                    // The null-conditional chain gives null when the view or its owner is missing.
                    string nick = player.photonView?.Owner?.NickName;
                    if (!string.IsNullOrWhiteSpace(nick))
                    {
                        name = nick.Trim();
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                try
                {
                    string semiName = SemiFunc.PlayerGetName(player);
                    if (!string.IsNullOrWhiteSpace(semiName))
                    {
                        name = semiName.Trim();
                    }
                }
                catch { }
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                string objName = player.name;
                if (!string.IsNullOrWhiteSpace(objName))
                {
                    name = objName.Trim();
                }
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                // The language of the fallback follows Plugin.UseChinese at the time of the first
                // lookup, and it is cached.
                name = Plugin.UseChinese() ? "玩家" : "Player";
            }

            // View ID 0 is never cached, so such a player is looked up on every call.
            if (viewId != 0)
            {
                _playerNameCache[viewId] = name;
            }
            return name;
        }

        // Helper to obtain colliders from a cache for reuse
        private static readonly Dictionary<int, Collider[]> _colliderCache = new Dictionary<int, Collider[]>();
        /// <summary>
        /// For a nonzero ID the cached array is returned even if a different GameObject is passed.
        /// ID 0 always searches fresh and caches nothing. Destroyed colliders stay in a cached
        /// array as Unity nulls, which callers skip.
        /// </summary>
        private Collider[] GetCachedColliders(GameObject go, int viewId)
        {
            if (go == null) return new Collider[0];
            // A cache hit skips the component search entirely.
            if (viewId != 0 && _colliderCache.TryGetValue(viewId, out var colliders))
            {
                return colliders;
            }
            // The true argument includes inactive children.
            var fresh = go.GetComponentsInChildren<Collider>(true);
            if (viewId != 0)
            {
                _colliderCache[viewId] = fresh;
            }
            return fresh;
        }

        /// <summary>
        /// Two passes over PlayerList: an avatar that is not disabled is preferred, then any avatar
        /// with the ID. Returns null when GameDirector or its list is absent.
        /// </summary>
        private PlayerAvatar FindPlayerAvatarByViewID(int viewId)
        {
            if (GameDirector.instance == null || GameDirector.instance.PlayerList == null) return null;

            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (p != null && p.photonView != null && p.photonView.ViewID == viewId && !GetPlayerIsDisabled(p))
                {
                    return p;
                }
            }

            // The second pass accepts disabled avatars.
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (p != null && p.photonView != null && p.photonView.ViewID == viewId)
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// Works for any Photon view; null when the view is unknown or carries no PlayerDeathHead.
        /// </summary>
        private PlayerDeathHead FindPlayerDeathHeadByViewID(int viewId)
        {
            PhotonView view = PhotonView.Find(viewId);
            if (view != null)
            {
                return view.GetComponent<PlayerDeathHead>();
            }
            return null;
        }

        // Safely override PlayerTumble passenger timer avoiding local lock bug
        private void SetPassengerTumbleOverrideTime(PlayerTumble tumble, float time)
        {
            // On a master client that owns the avatar's view, the timer field is written through
            // Plugin.Ref_TumbleOverrideTimer. Every other case calls TumbleOverrideTime.
            if (tumble == null) return;
            try
            {
                // Both ownership of the avatar's view and master status are needed for the direct
                // field write.
                if (tumble.playerAvatar != null && tumble.playerAvatar.photonView != null && tumble.playerAvatar.photonView.IsMine && PhotonNetwork.IsMasterClient)
                {
                    if (Plugin.Ref_TumbleOverrideTimer != null)
                    {
                        Plugin.Ref_TumbleOverrideTimer.Invoke(tumble) = time;
                    }
                }
                else
                {
                    // The plain method call is used on remote avatars and on non-master clients.
                    tumble.TumbleOverrideTime(time);
                }
            }
            catch { }
        }

        // Helper methods for checking IsBeingCarried state
        public bool IsPassengerLocal()
        {
            return _isBeingCarried;
        }

        // Check if the player is currently holding an item (PhysGrabber is in grab mode)
        private bool IsHoldingItem(PlayerAvatar player)
        {
            // True when Plugin.Ref_PhysGrabberGrabbed reports the grabber as grabbing; false
            // without a grabber or accessor.
            if (player == null || player.physGrabber == null) return false;
            return Plugin.Ref_PhysGrabberGrabbed != null && Plugin.Ref_PhysGrabberGrabbed.Invoke(player.physGrabber);
        }

        /// <summary>
        /// Uses Photon ownership when the avatar has a view, and the Plugin local flag only when it
        /// has none.
        /// </summary>
        private bool GetPlayerIsLocal(PlayerAvatar player)
        {
            if (player == null) return false;
            if (player.photonView != null) return player.photonView.IsMine;
            return Plugin.Ref_IsLocal != null && Plugin.Ref_IsLocal.Invoke(player);
        }

        /// <summary>
        /// A missing accessor reads as not dead.
        /// </summary>
        private bool GetPlayerDeadSet(PlayerAvatar player)
        {
            if (player == null) return false;
            return Plugin.Ref_DeadSet != null && Plugin.Ref_DeadSet.Invoke(player);
        }

        private bool GetPlayerIsDisabled(PlayerAvatar player)
        {
            if (player == null) return false;
            return Plugin.Ref_IsDisabled != null && Plugin.Ref_IsDisabled.Invoke(player);
        }

        /// <summary>
        /// A tumble that Plugin.Ref_TumbleIsPlayerInputTriggered reports as set counts as not
        /// tumbling. Such a tumble neither lets a disabled player be picked or kept on, nor blocks
        /// the local player's carry input.
        /// </summary>
        private bool GetPlayerIsTumbling(PlayerAvatar player)
        {
            if (player == null || Plugin.Ref_IsTumbling == null) return false;
            // A missing tumbling accessor, or a false reading, answers false.
            if (!Plugin.Ref_IsTumbling.Invoke(player)) return false;

            // The second check applies only when its accessor exists.
            if (Plugin.Ref_TumbleIsPlayerInputTriggered != null)
            {
                PlayerTumble tumble = GetPlayerTumble(player);
                if (tumble != null && Plugin.Ref_TumbleIsPlayerInputTriggered.Invoke(tumble))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Cached by view ID. ID 0 is never cached and null results are not stored, so the accessor
        /// is tried again on the next call.
        /// </summary>
        private PlayerTumble GetPlayerTumble(PlayerAvatar player)
        {
            if (player == null) return null;
            int viewId = player.photonView != null ? player.photonView.ViewID : 0;
            // A destroyed cached tumble compares equal to null and is looked up again.
            if (viewId != 0 && _avatarTumbleCache.TryGetValue(viewId, out var cached) && cached != null)
            {
                return cached;
            }
            if (Plugin.Ref_Tumble == null) return null;
            var res = Plugin.Ref_Tumble.Invoke(player);
            if (viewId != 0 && res != null)
            {
                _avatarTumbleCache[viewId] = res;
            }
            return res;
        }

        private PhysGrabObject GetTumblePhysGrabObject(PlayerTumble tumble)
        {
            // Null when either the tumble or the Plugin accessor is missing.
            if (tumble == null || Plugin.Ref_TumblePhysGrabObject == null) return null;
            return Plugin.Ref_TumblePhysGrabObject.Invoke(tumble);
        }

        private Rigidbody GetTumbleRb(PlayerTumble tumble)
        {
            // Null when either the tumble or the Plugin accessor is missing.
            if (tumble == null || Plugin.Ref_TumbleRb == null) return null;
            return Plugin.Ref_TumbleRb.Invoke(tumble);
        }

        /// <summary>
        /// Removes a player from the table in both roles: its own passenger entry and every
        /// passenger it carries. Each removed ID has its caches evicted and triggers reverted. The
        /// local flags are then repaired: the local passenger is freed if it was this player, the
        /// local carrier's representative is re-picked or cleared, and the local passenger is freed
        /// if this player was its carrier. Exceptions are logged, not thrown.
        /// </summary>
        public void ClearPlayerCarryState(int viewId)
        {
            try
            {
                // Its own passenger entry goes first; the loop below then finds any passengers it
                // was carrying.
                ActiveCarries.Remove(viewId);

                // IDs are gathered before removal because the table is being enumerated.
                List<int> passengersToRemove = new List<int>();
                foreach (var kvp in ActiveCarries)
                {
                    if (kvp.Value == viewId)
                    {
                        passengersToRemove.Add(kvp.Key);
                    }
                }
                foreach (int passengerId in passengersToRemove)
                {
                    ActiveCarries.Remove(passengerId);
                    CarryStartTimes.Remove(passengerId);
                    _wasTumblingOnCarryStart.Remove(passengerId);
                    Plugin.CarriedTumbleCache.Remove(passengerId);
                    Plugin.CarriedAvatarRbCache.Remove(passengerId);
                    Plugin.CarriedTumbleRbCache.Remove(passengerId);
                    _lateAvatarCache.Remove(passengerId);
                    _lateHeadCache.Remove(passengerId);
                    RestoreHurtCollider(passengerId);
                    _avatarTumbleCache.Remove(passengerId);
                    _playerNameCache.Remove(passengerId);
                    _colliderCache.Remove(passengerId);
                    DetectorTumbleCache.Remove(passengerId);
                    DetectorHeadCache.Remove(passengerId);

                    // Safely restore and clear detector triggers of removed passengers
                    if (CarryTriggerColliders.TryGetValue(passengerId, out var trigsForCapacity))
                    {
                        if (trigsForCapacity != null)
                        {
                            foreach (var col in trigsForCapacity)
                            {
                                if (col != null)
                                {
                                    col.isTrigger = false;
                                }
                            }
                        }
                        CarryTriggerColliders.Remove(passengerId);
                    }
                }

                // The player's own keyed state is evicted after its passengers'.
                CarryStartTimes.Remove(viewId);
                _wasTumblingOnCarryStart.Remove(viewId);
                Plugin.CarriedTumbleCache.Remove(viewId);
                Plugin.CarriedAvatarRbCache.Remove(viewId);
                Plugin.CarriedTumbleRbCache.Remove(viewId);
                _lateAvatarCache.Remove(viewId);
                _lateHeadCache.Remove(viewId);
                RestoreHurtCollider(viewId);
                _avatarTumbleCache.Remove(viewId);
                _playerNameCache.Remove(viewId);
                _colliderCache.Remove(viewId);
                DetectorTumbleCache.Remove(viewId);
                DetectorHeadCache.Remove(viewId);

                // Safely restore and clear detector triggers of passenger viewId
                if (CarryTriggerColliders.TryGetValue(viewId, out var trigs))
                {
                    if (trigs != null)
                    {
                        foreach (var col in trigs)
                        {
                            if (col != null)
                            {
                                col.isTrigger = false;
                            }
                        }
                    }
                    CarryTriggerColliders.Remove(viewId);
                }

                // The local flags are repaired only when a local avatar with a view exists.
                PlayerAvatar local = PlayerAvatar.instance;
                if (local != null && local.photonView != null)
                {
                    int localId = local.photonView.ViewID;
                    if (viewId == localId)
                    {
                        if (_isBeingCarried)
                        {
                            _isBeingCarried = false;
                            _myCarrier = null;
                            _myCarrierRb = null;
                            _localTumble = null;
                            _localTumblePgo = null;
                            PlayerTumble localTumble = GetPlayerTumble(local);
                            if (localTumble != null)
                                localTumble.TumbleRequest(false, false);
                            local.TumbleStop();
                            if (PlayerController.instance != null)
                            {
                                PlayerController.instance.enabled = true;
                            }
                            local.UpdateState(false, false, false, false, false);
                        }
                    }

                    // The same re-pick as CleanupOfflineCarries: the first target in slot order
                    // that resolves as an avatar, else as a head.
                    if (_isCarrying)
                    {
                        var targets = GetMyCarriedTargets();
                        if (targets.Count == 0)
                        {
                            _isCarrying = false;
                            _myCarriedPlayer = null;
                            _myCarriedHead = null;
                            _releaseTimer = 0f;
                        }
                        else
                        {
                            _myCarriedPlayer = null;
                            _myCarriedHead = null;
                            foreach (int targetViewId in targets)
                            {
                                PlayerAvatar targetPlayer = FindPlayerAvatarByViewID(targetViewId);
                                if (targetPlayer != null)
                                {
                                    _myCarriedPlayer = targetPlayer;
                                    break;
                                }
                                PlayerDeathHead targetHead = FindPlayerDeathHeadByViewID(targetViewId);
                                if (targetHead != null)
                                {
                                    _myCarriedHead = targetHead;
                                    break;
                                }
                            }

                            if (_myCarriedPlayer == null && _myCarriedHead == null)
                            {
                                _isCarrying = false;
                                _releaseTimer = 0f;
                            }
                        }
                    }

                    // The local passenger is freed when the cleared player was its carrier, with
                    // every body and controller setting from the carry undone.
                    if (_isBeingCarried && _myCarrier != null && _myCarrier.photonView != null && _myCarrier.photonView.ViewID == viewId)
                    {
                        _isBeingCarried = false;
                        _myCarrier = null;
                        _myCarrierRb = null;
                        _localTumble = null;
                        _localTumblePgo = null;
                        PlayerTumble localTumble = GetPlayerTumble(local);
                        if (localTumble != null)
                            localTumble.TumbleRequest(false, false);
                        // The bodies made kinematic and the crouch forced at the carry are released too.
                        Rigidbody localTumbleRb = localTumble != null ? GetTumbleRb(localTumble) : null;
                        if (localTumbleRb != null)
                            localTumbleRb.isKinematic = false;
                        Rigidbody localAvatarRb = local.GetComponent<Rigidbody>();
                        if (localAvatarRb != null)
                            localAvatarRb.isKinematic = false;
                        local.TumbleStop();
                        if (PlayerController.instance != null)
                        {
                            PlayerController.instance.enabled = true;
                            PlayerController.instance.Crouching = false;
                            if (Plugin.Ref_PlayerControllerToggleCrouch != null)
                                Plugin.Ref_PlayerControllerToggleCrouch.Invoke(PlayerController.instance) = false;
                            if (Plugin.Ref_PlayerControllerCrouchOverrideTimer != null)
                                Plugin.Ref_PlayerControllerCrouchOverrideTimer.Invoke(PlayerController.instance) = 0f;
                            if (PlayerController.instance.rb != null)
                                PlayerController.instance.rb.isKinematic = false;
                        }
                        local.UpdateState(false, false, false, false, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Error clearing carry state for ViewID {viewId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the local player's table entries in both roles, then zeroes every local carry and
        /// passenger field. The field resets here do not stand the avatar up; that happens only
        /// inside ClearPlayerCarryState when passenger mode was still on.
        /// </summary>
        public void LocalPlayerRespawnReset()
        {
            PlayerAvatar local = PlayerAvatar.instance;
            int localId = (local != null && local.photonView != null) ? local.photonView.ViewID : 0;
            if (localId != 0)
            {
                // Skipped when there is no local view, leaving the table as it is.
                ClearPlayerCarryState(localId);
            }

            // These resets run whether or not the call above found anything.
            _isCarrying = false;
            _myCarriedPlayer = null;
            _myCarriedHead = null;
            _myCarriedHeadPgo = null;
            _myCarriedHeadPv = null;
            _isBeingCarried = false;
            _myCarrier = null;
            _myCarrierRb = null;
            _localTumble = null;
            _localTumblePgo = null;
            _holdTimer = 0f;
            _releaseTimer = 0f;
            _cachedSelfDead = false;
            _cachedSelfTumbling = false;
        }

        /// <summary>
        /// Drops every passenger to the ground, frees the local player, restores colliders, then
        /// empties every table but the collision restores queued here. The Host* settings go back
        /// to their defaults until the next config event from the host.
        /// </summary>
        private void ResetState()
        {
            // Cleared first, so the restores queued below for the passengers dropped now are kept.
            PendingRestores.Clear();
            // The table is walked while still full, so each avatar passenger is set down behind
            // its carrier, or behind the local player when its carrier is gone. Head passengers
            // are not moved.
            try
            {
                PlayerAvatar local = PlayerAvatar.instance;

                foreach (var kvp in ActiveCarries)
                {
                    // Both IDs are looked up on every pass, including the disabled-avatar
                    // fallback.
                    PlayerAvatar passenger = FindPlayerAvatarByViewID(kvp.Key);
                    PlayerAvatar carrier = FindPlayerAvatarByViewID(kvp.Value);
                    if (passenger != null && carrier != null)
                    {
                        DropPlayerPositioning(carrier, passenger, 0, 1);
                    }
                    else if (passenger != null && local != null)
                    {
                        DropPlayerPositioning(local, passenger, 0, 1);
                    }
                }

                if (local != null)
                {
                    // The local passenger is set down behind its carrier with a restore queued;
                    // without a carrier it is simply stood up in place.
                    if (_myCarrier != null)
                    {
                        DropPlayerPositioning(_myCarrier, local, 0, 1);
                        QueueCollisionRestore(_myCarrier, local, false);
                    }
                    else
                    {
                        // No carrier: tumble off and tumble body non-kinematic before the
                        // controller is freed.
                        PlayerTumble localTumble = GetPlayerTumble(local);
                        if (localTumble != null)
                        {
                            localTumble.TumbleRequest(false, false);
                            Rigidbody victimRb = GetTumbleRb(localTumble);
                            if (victimRb != null)
                            {
                                victimRb.isKinematic = false;
                            }
                        }

                        local.TumbleStop();
                        if (PlayerController.instance != null)
                        {
                            PlayerController.instance.enabled = true;

                            PlayerController.instance.Crouching = false;
                            if (Plugin.Ref_PlayerControllerToggleCrouch != null)
                            {
                                Plugin.Ref_PlayerControllerToggleCrouch.Invoke(PlayerController.instance) = false;
                            }
                            if (Plugin.Ref_PlayerControllerCrouchOverrideTimer != null)
                            {
                                Plugin.Ref_PlayerControllerCrouchOverrideTimer.Invoke(PlayerController.instance) = 0f;
                            }

                            Rigidbody pcRb = PlayerController.instance.rb;
                            if (pcRb != null)
                            {
                                pcRb.isKinematic = false;
                            }
                        }

                        local.UpdateState(false, false, false, false, false);
                    }
                }

                // Restores are queued for the local carrier's representative avatar and head.
                if (_myCarriedPlayer != null && local != null)
                {
                    QueueCollisionRestore(local, _myCarriedPlayer, false);
                    try
                    {
                        _myCarriedPlayer.transform.localScale = Vector3.one;
                    }
                    catch { }
                }
                if (_myCarriedHead != null && local != null)
                {
                    QueueCollisionRestoreHead(local, _myCarriedHead);
                }

                // Every recorded trigger is set back before the table is emptied.
                foreach (var kvp in CarryTriggerColliders)
                {
                    if (kvp.Value != null)
                    {
                        foreach (var col in kvp.Value)
                        {
                            if (col != null)
                            {
                                col.isTrigger = false;
                            }
                        }
                    }
                }
                CarryTriggerColliders.Clear();
            }
            catch { }

            // Passenger fields are zeroed after the drops above have used _myCarrier.
            _isBeingCarried = false;
            _myCarrier = null;
            _myCarrierRb = null;
            _localTumble = null;
            _localTumblePgo = null;
            _passengerStateTick = 0f;

            _physThrottle = 0f;
            _deadCheckTimer = 0f;
            _cachedSelfDead = false;
            _cachedSelfTumbling = false;

            _isCarrying = false;
            _myCarriedPlayer = null;
            _myCarriedHead = null;
            _myCarriedHeadPgo = null;
            _myCarriedHeadPv = null;
            // Caches are emptied after the drops above used them.
            _lateAvatarCache.Clear();
            _lateHeadCache.Clear();
            _holdTimer = 0f;
            _currentTargetObj = null;
            _xKeyHoldTimer = 0f;
            _xKeyIsRelease = false;
            _xKeyCarryCooldown = 0f;
            // The table is emptied only after everything that reads it above has run.
            ActiveCarries.Clear();
            CarryStartTimes.Clear();
            Plugin.CarriedTumbleCache.Clear();
            Plugin.CarriedAvatarRbCache.Clear();
            Plugin.CarriedTumbleRbCache.Clear();
            // Keys are copied first because RestoreHurtCollider removes from the dictionary being
            // walked.
            foreach (var viewId in new List<int>(CarriedHurtColliderCache.Keys))
            {
                RestoreHurtCollider(viewId);
            }
            _avatarTumbleCache.Clear();
            _playerNameCache.Clear();
            _colliderCache.Clear();
            DetectorTumbleCache.Clear();
            DetectorHeadCache.Clear();
            _handshakeRetryTimer = 0f;

            // Confirmation falls back to master status, so a client resumes handshaking on the
            // next Update.
            _isHostModInstalled = PhotonNetwork.IsMasterClient;
            Plugin.HostMaxCarryCount = Plugin.MaxCarryCountCeiling;
            Plugin.HostRequiredHoldTime = 0.6f;
            Plugin.HostCarryHeight = 2.3f;
            Plugin.HostCarryPosition = CarryPosition.垂直背起;
        }
    }
}
