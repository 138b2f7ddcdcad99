// Stand-in for the Photon PUN network library (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon):
// a loopback relay that numbers actors from 1 and routes events, and a client that joins it and hands
// incoming events to EventReceived on the main thread, in the engine step.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; }
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
    }

    /// <summary>Wire format shared by the relay and the client: one tag byte, then the fields.</summary>
    internal static class Wire
    {
        public const byte Join = 1, Welcome = 2, Roster = 3, Raise = 4, Event = 5, Own = 6;

        /// <summary>
        /// Only null, int, float, string and object[] of these can be sent, and any other payload
        /// throws NotSupportedException, whereas Photon also serializes types such as bool, byte,
        /// typed arrays and Hashtable.
        /// </summary>
        public static void WriteValue(BinaryWriter w, object v)
        {
            switch (v)
            {
                case null: w.Write('n'); break;
                case int i: w.Write('i'); w.Write(i); break;
                case float f: w.Write('f'); w.Write(f); break;
                case string s: w.Write('s'); w.Write(s); break;
                case object[] a: w.Write('a'); w.Write(a.Length); foreach (var x in a) WriteValue(w, x); break;
                default: throw new NotSupportedException("Cannot send " + v.GetType());
            }
        }

        public static object ReadValue(BinaryReader r)
        {
            switch (r.ReadChar())
            {
                case 'i': return r.ReadInt32();
                case 'f': return r.ReadSingle();
                case 's': return r.ReadString();
                case 'a': var a = new object[r.ReadInt32()]; for (int i = 0; i < a.Length; i++) a[i] = ReadValue(r); return a;
                default: return null;
            }
        }
    }

    /// <summary>The room server: listens on loopback, numbers actors from 1 and routes events.</summary>
    public sealed class LoopbackRelay : IDisposable
    {
        private sealed class Peer { public int Actor; public string Name; public BinaryWriter Writer; public TcpClient Tcp; }

        private readonly TcpListener _listener;
        private readonly List<Peer> _peers = new List<Peer>();
        private int _nextActor = 1;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public LoopbackRelay(string address, int port)
        {
            _listener = new TcpListener(IPAddress.Parse(address), port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = _listener.AcceptTcpClient();
                    new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
                }
            }
            catch { }
        }

        private void Serve(TcpClient tcp)
        {
            var stream = tcp.GetStream();
            var reader = new BinaryReader(stream);
            var peer = new Peer { Writer = new BinaryWriter(stream), Tcp = tcp };
            try
            {
                if (reader.ReadByte() != Wire.Join) return;
                peer.Name = reader.ReadString();
                lock (_peers)
                {
                    peer.Actor = _nextActor++;
                    _peers.Add(peer);
                    Send(peer, w => { w.Write(Wire.Welcome); w.Write(peer.Actor); });
                    SendRoster();
                }
                while (true)
                {
                    byte tag = reader.ReadByte();
                    if (tag == Wire.Raise)
                    {
                        byte code = reader.ReadByte();
                        var group = (ReceiverGroup)reader.ReadByte();
                        int targetCount = reader.ReadInt32();
                        var targets = new int[Math.Max(targetCount, 0)];
                        for (int i = 0; i < targets.Length; i++) targets[i] = reader.ReadInt32();
                        object payload = Wire.ReadValue(reader);
                        lock (_peers)
                        {
                            int master = _peers.Min(p => p.Actor);
                            foreach (Peer to in _peers.ToList())
                            {
                                bool receives = targetCount >= 0 ? targets.Contains(to.Actor)
                                    : group == ReceiverGroup.All || (group == ReceiverGroup.Others && to != peer)
                                      || (group == ReceiverGroup.MasterClient && to.Actor == master);
                                if (receives) Send(to, w => { w.Write(Wire.Event); w.Write(code); w.Write(peer.Actor); Wire.WriteValue(w, payload); });
                            }
                        }
                    }
                    else if (tag == Wire.Own)
                    {
                        int viewId = reader.ReadInt32();
                        lock (_peers)
                            foreach (Peer to in _peers.ToList())
                                Send(to, w => { w.Write(Wire.Own); w.Write(viewId); w.Write(peer.Actor); });
                    }
                }
            }
            catch { }
            finally
            {
                lock (_peers)
                {
                    if (_peers.Remove(peer)) SendRoster();
                }
                tcp.Close();
            }
        }

        private void SendRoster()
        {
            foreach (Peer to in _peers.ToList())
                Send(to, w =>
                {
                    w.Write(Wire.Roster);
                    w.Write(_peers.Count);
                    foreach (Peer p in _peers) { w.Write(p.Actor); w.Write(p.Name); }
                });
        }

        private void Send(Peer to, Action<BinaryWriter> write)
        {
            try { lock (to.Writer) { write(to.Writer); to.Writer.Flush(); } }
            catch { _peers.Remove(to); }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_peers) foreach (Peer p in _peers) p.Tcp.Close();
        }
    }

    /// <summary>One client of the relay; its events reach EventReceived when Service runs.</summary>
    public class LoadBalancingClient
    {
        private TcpClient _tcp;
        private BinaryWriter _writer;
        private readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        private readonly Dictionary<int, int> _owners = new Dictionary<int, int>();
        private List<Player> _roster = new List<Player>();
        private int _localActor = 1;

        public string NickName { get; set; } = "Player";
        public event Action<EventData> EventReceived;

        public bool InRoom => _tcp != null && _tcp.Connected && _roster.Any(p => p.ActorNumber == _localActor);
        public Player LocalPlayer => _roster.FirstOrDefault(p => p.ActorNumber == _localActor) ?? new Player(_localActor, NickName);
        public Player MasterClient => InRoom ? _roster.OrderBy(p => p.ActorNumber).First() : null;
        public bool IsMasterClient => InRoom && MasterClient.ActorNumber == _localActor;
        public Player[] PlayerList => _roster.ToArray();

        /// <summary>Joins the relay and waits until it has numbered this client and sent the roster.</summary>
        public void Connect(string address, int port, string nickName)
        {
            // Unlike PUN, where joining a room is asynchronous and reported through callbacks,
            // this call blocks, and failure shows up as an exception from it: a refused
            // connection, or a first reply that is not the welcome and roster.
            NickName = nickName;
            _tcp = new TcpClient(address, port);
            var stream = _tcp.GetStream();
            _writer = new BinaryWriter(stream);
            Write(w => { w.Write(Wire.Join); w.Write(nickName); });
            var reader = new BinaryReader(stream);
            if (reader.ReadByte() != Wire.Welcome) throw new IOException("The relay did not welcome this client.");
            _localActor = reader.ReadInt32();
            if (reader.ReadByte() != Wire.Roster) throw new IOException("The relay sent no roster.");
            _roster = ReadRoster(reader);
            new Thread(() => ReadLoop(reader)) { IsBackground = true }.Start();
        }

        private static List<Player> ReadRoster(BinaryReader r)
        {
            var list = new List<Player>();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++) list.Add(new Player(r.ReadInt32(), r.ReadString()));
            return list;
        }

        private void ReadLoop(BinaryReader r)
        {
            try
            {
                while (true)
                {
                    byte tag = r.ReadByte();
                    if (tag == Wire.Roster)
                    {
                        var roster = ReadRoster(r);
                        _inbox.Enqueue(() => _roster = roster);
                    }
                    else if (tag == Wire.Event)
                    {
                        var ev = new EventData { Code = r.ReadByte(), Sender = r.ReadInt32(), CustomData = Wire.ReadValue(r) };
                        _inbox.Enqueue(() => EventReceived?.Invoke(ev));
                    }
                    else if (tag == Wire.Own)
                    {
                        int viewId = r.ReadInt32(), actor = r.ReadInt32();
                        _inbox.Enqueue(() => _owners[viewId] = actor);
                    }
                }
            }
            catch { }
            _inbox.Enqueue(() => _roster = new List<Player>());
        }

        private void Write(Action<BinaryWriter> write)
        {
            lock (_writer) { write(_writer); _writer.Flush(); }
        }

        /// <summary>Hands queued events, roster and ownership changes to the main thread.</summary>
        public void Service()
        {
            while (_inbox.TryDequeue(out Action a)) a();
        }

        /// <summary>
        /// sendOptions is ignored: every event travels over one TCP stream, so each arrives
        /// reliably and in order, unlike Photon, where unreliable sends may be dropped.
        /// </summary>
        public bool OpRaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            options = options ?? new RaiseEventOptions();
            Write(w =>
            {
                w.Write(Wire.Raise); w.Write(code); w.Write((byte)options.Receivers);
                w.Write(options.TargetActors == null ? -1 : options.TargetActors.Length);
                foreach (int a in options.TargetActors ?? new int[0]) w.Write(a);
                Wire.WriteValue(w, content);
            });
            return true;
        }

        public int OwnerOf(int viewId) => _owners.TryGetValue(viewId, out int actor) ? actor : viewId / 1000;

        /// <summary>
        /// The owner changes here at once and is then announced to every peer, this one included;
        /// in PUN, RequestOwnership asks the current owner, and whether ownership passes depends on
        /// the view's ownership option.
        /// </summary>
        public void RequestOwnership(int viewId)
        {
            _owners[viewId] = _localActor;
            if (InRoom) Write(w => { w.Write(Wire.Own); w.Write(viewId); });
        }

        public void Disconnect()
        {
            _tcp?.Close();
            _tcp = null;
            _roster = new List<Player>();
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>Where the relay listens and clients join; this machine by default.</summary>
        public static string ServerAddress = "127.0.0.1";
        public static LoadBalancingClient NetworkingClient { get; set; } = new LoadBalancingClient();

        public static bool InRoom => NetworkingClient.InRoom;
        public static bool IsMasterClient => NetworkingClient.IsMasterClient;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Player MasterClient => NetworkingClient.MasterClient;
        public static Player[] PlayerList => NetworkingClient.PlayerList;
        public static string NickName { get => NetworkingClient.NickName; set => NetworkingClient.NickName = value; }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
            => NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);

        /// <summary>Starts the room's relay on this machine.</summary>
        public static LoopbackRelay StartRelay(int port) => new LoopbackRelay(ServerAddress, port);

        /// <summary>Joins the room on the relay at ServerAddress:port.</summary>
        public static void JoinRoom(int port, string nickName) => NetworkingClient.Connect(ServerAddress, port, nickName);
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> _views = new Dictionary<int, PhotonView>();
        private int _viewId;

        public int ViewID
        {
            get => _viewId;
            set { _viewId = value; _views[value] = this; }
        }

        public int OwnerActorNr => PhotonNetwork.NetworkingClient.OwnerOf(_viewId);
        /// <summary>
        /// Views with an id under 1000 get owner 0 from OwnerOf, and local actor numbers start at
        /// 1, so IsMine is false for them on every client; PUN instead treats such room views as
        /// the master client's own.
        /// </summary>
        public bool IsMine => OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public Player Owner => PhotonNetwork.PlayerList.FirstOrDefault(p => p.ActorNumber == OwnerActorNr);

        public void RequestOwnership() => PhotonNetwork.NetworkingClient.RequestOwnership(_viewId);

        public static PhotonView Find(int viewID) => _views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;

        private void OnDestroy()
        {
            if (_views.TryGetValue(_viewId, out PhotonView v) && ReferenceEquals(v, this)) _views.Remove(_viewId);
        }
    }
}
