/*
 * Builds one test world per test over shared static state. The constructor clears Harmony patches,
 * the simulation, the plugin registry and the network client, and Dispose does the same after
 * disconnecting each client and relay it made. Time moves only through Step, at 0.02 s a frame, so
 * Seconds, Hold, Tap and StepUntil are all frame counts. The network helpers start a loopback
 * relay, join the plugin's client or extra Peers to it, and record each peer's received events so
 * tests can query them by action code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using LordaBex;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordaBex.Tests
{
    /// <summary>A fresh scene with the plugin loaded through the loader, as the example starts it.</summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// A unique temp folder per world holds the BepInEx layout, so settings files never carry
        /// over between tests.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "lordabex-" + Guid.NewGuid().ToString("N"));
        public string ConfigPath => Path.Combine(Root, "BepInEx", "config", Plugin.PluginGuid + ".cfg");
        private readonly List<IDisposable> _network = new List<IDisposable>();

        public World()
        {
            // Patches from an earlier load are removed before the next load patches again.
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            Simulation.Reset();
            Chainloader.PluginInfos.Clear();
            PhotonNetwork.NetworkingClient = new LoadBalancingClient();
        }

        /// <summary>Writes the settings file before the plugin loads.</summary>
        public World WithConfig(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, text);
            return this;
        }

        public World Load()
        {
            // Root is handed to the loader as the game folder, so the settings file lands at
            // ConfigPath.
            Chainloader.LoadPlugin(typeof(Plugin), Root);
            GameWorld.LayFloor();
            return this;
        }

        public CarryFriendBehaviour Runtime => CarryFriendBehaviour.Instance;

        /// <summary>Spawns actor n at z = 2(n-1), facing +z, and runs its Start.</summary>
        public PlayerAvatar Spawn(int actor, string name, float z = float.NaN)
        {
            // z is NaN unless given, which picks 2(n-1): actor 3 stands at z 4.
            var avatar = GameWorld.Spawn(actor, name, new Vector3(0f, 0f, float.IsNaN(z) ? 2f * (actor - 1) : z));
            Step();
            return avatar;
        }

        public void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Simulation.Step(0.02f);
        }

        /// <summary>
        /// Rounded to whole frames: 0.7 s gives 35 frames and 1.1 s gives 55.
        /// </summary>
        public void Seconds(float seconds) => Step((int)Math.Round(seconds / 0.02f));

        public void Hold(KeyCode key, float seconds)
        {
            // The key stays down for the whole span, then one more frame runs with it up so the
            // release is seen.
            Input.SetKey(key, true);
            Seconds(seconds);
            Input.SetKey(key, false);
            Step();
        }

        public void Tap(KeyCode key)
        {
            // One frame down and one up, so the press registers once.
            Input.SetKey(key, true);
            Step();
            Input.SetKey(key, false);
            Step();
        }

        /// <summary>Turns the local avatar and camera toward another avatar, as the example's look does.</summary>
        public void Look(PlayerAvatar target) => GameWorld.Look(PlayerAvatar.instance, target);

        public void Set(string key, string value)
            => Plugin.Instance.Config.Select(kv => kv.Value).Single(e => e.Definition.Key == key).SetSerializedValue(value);

        /// <summary>
        /// ActiveCarries maps a passenger's view ID to its carrier's; null means not carried.
        /// </summary>
        public int? CarrierOf(PlayerAvatar p) => Runtime.ActiveCarries.TryGetValue(p.photonView.ViewID, out int c) ? c : (int?)null;

        /// <summary>Labels drawn on screen in the last frame.</summary>
        public List<string> Labels => GUI.Frame.Where(d => d.Kind == "Label").Select(d => d.Text).Distinct().ToList();

        // ---- network ----

        public LoopbackRelay Relay { get; private set; }

        public LoopbackRelay StartRelay()
        {
            Relay = new LoopbackRelay(PhotonNetwork.ServerAddress, 0);
            _network.Add(Relay);
            return Relay;
        }

        /// <summary>Another player's client on the same relay, with the events it received.</summary>
        public sealed class Peer
        {
            public readonly LoadBalancingClient Client = new LoadBalancingClient();
            public readonly List<EventData> Received = new List<EventData>();
            public int Actor => Client.LocalPlayer.ActorNumber;

            /// <summary>
            /// Every action goes out as event 188, sent reliably to the chosen group.
            /// </summary>
            public void Send(ReceiverGroup group, params object[] data)
                => Client.OpRaiseEvent(188, data, new RaiseEventOptions { Receivers = group }, SendOptions.SendReliable);

            /// <summary>
            /// Keeps only four-item payloads whose last item is the action and converts each item
            /// to int, so five-item settings payloads never match.
            /// </summary>
            public List<int[]> Actions(int action) => Received.Select(e => (object[])e.CustomData)
                .Where(d => Convert.ToInt32(d[d.Length - 1]) == action && d.Length == 4)
                .Select(d => d.Select(Convert.ToInt32).ToArray()).ToList();
        }

        public Peer Join(LoopbackRelay relay, string name)
        {
            var peer = new Peer();
            peer.Client.Connect(PhotonNetwork.ServerAddress, relay.Port, name);
            // Events are added only while the client is serviced, as StepUntil does for the peers
            // passed to it.
            peer.Client.EventReceived += e => peer.Received.Add(e);
            // The client is disconnected when the world is disposed.
            _network.Add(new Disconnect(peer.Client));
            return peer;
        }

        public void JoinRoom(LoopbackRelay relay, string name)
        {
            PhotonNetwork.NetworkingClient.Connect(PhotonNetwork.ServerAddress, relay.Port, name);
            _network.Add(new Disconnect(PhotonNetwork.NetworkingClient));
        }

        /// <summary>Runs frames (serving the peers too) until the condition holds or two seconds pass.</summary>
        public bool StepUntil(Func<bool> condition, params Peer[] peers)
        {
            // At most 200 frames, 4 s of simulated time; each pass steps a frame, services the
            // peers, then tests the condition.
            for (int i = 0; i < 200; i++)
            {
                Step();
                foreach (Peer p in peers) p.Client.Service();
                if (condition()) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        private sealed class Disconnect : IDisposable
        {
            private readonly LoadBalancingClient _client;
            public Disconnect(LoadBalancingClient client) { _client = client; }
            public void Dispose() => _client.Disconnect();
        }

        public void Dispose()
        {
            // The simulation is reset before clients disconnect; the root is deleted last, and an
            // IOException there is ignored.
            Simulation.Reset();
            foreach (IDisposable d in _network) d.Dispose();
            PhotonNetwork.NetworkingClient = new LoadBalancingClient();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
