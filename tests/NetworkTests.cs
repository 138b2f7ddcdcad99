/*
 * Drives the plugin through a loopback relay against hand-driven Photon clients, which send and
 * read event 188 payloads. In these tests a four-int payload holds the carrier view, the passenger
 * view, a kind (1 for an avatar, 2 for a death head) and an action code. Action 1 announces a
 * carry, 2 a drop, 3 a handshake and 4 its answer, while 5 and 6 are carry and drop requests sent
 * to the master. A five-item payload ending in 7 carries the host's settings. Each test builds its
 * room with HostWorld or GuestWorld, then alternates sends with StepUntil, which also services the
 * named peers so their replies are read.
 */
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace LordaBex.Tests
{
    /// <summary>Jobs 11 and 12: the plugin in a room on the relay, the other players played by relay clients.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Settings payloads are the only five-item arrays and carry actions have four items, so
        /// length alone tells them apart.
        /// </summary>
        private static bool IsConfig(ExitGames.Client.Photon.EventData e) => ((object[])e.CustomData).Length == 5;

        /// <summary>The plugin hosts the room (actor 1); a guest client has joined as actor 2.</summary>
        private static (World, World.Peer, PlayerAvatar) HostWorld()
        {
            var world = new World();
            var relay = world.StartRelay();
            // Joining before any peer makes the plugin actor 1 and the master; avatar views follow
            // actor*1000+1, so the host is 1001 and the guest 2001.
            world.JoinRoom(relay, "Host");
            world.Load();
            world.Spawn(1, "Host");
            var guest = world.Join(relay, "Guest");
            Assert.True(world.StepUntil(() => PhotonNetwork.PlayerList.Length == 2));
            return (world, guest, world.Spawn(2, "Guest"));
        }

        /// <summary>The plugin is the guest (actor 2); the host is a relay client (actor 1).</summary>
        private static (World, World.Peer, LoopbackRelay) GuestWorld()
        {
            var world = new World();
            var relay = world.StartRelay();
            // Here the peer joins first, so the relay client is actor 1 and master, and the plugin
            // is actor 2 with view 2001.
            var host = world.Join(relay, "Host");
            world.JoinRoom(relay, "Guest");
            world.Load();
            world.Spawn(1, "Host");
            world.Spawn(2, "Guest");
            return (world, host, relay);
        }

        [Fact]
        public void HostAnswersAHandshakeWithItsSettingsAndReplaysCarries()
        {
            var (world, guest, guestAvatar) = HostWorld();
            using (world)
            {
                // The host's height is changed before the late joiner arrives, so the settings
                // sent to it must show 3.5.
                world.Set("Carry Height", "3.5");
                // Action 5 asks the master to let view 1001 carry the guest's view 2001; the host
                // answers by broadcasting action 1 with the same views.
                guest.Send(ReceiverGroup.MasterClient, 1001, 2001, 1, 5);
                Assert.True(world.StepUntil(() => guest.Actions(1).Any(), guest));
                Assert.Equal(1001, world.CarrierOf(guestAvatar));

                var late = world.Join(world.Relay, "Late");
                // A handshake (action 3) naming the sender's actor; the host must reply with
                // action 4, its settings, and a replay of each current carry as action 1.
                late.Send(ReceiverGroup.MasterClient, late.Actor, 0, 0, 3);
                Assert.True(world.StepUntil(() => late.Actions(1).Any() && late.Received.Any(IsConfig), late));
                Assert.Equal(new[] { 1, late.Actor, 0, 4 }, late.Actions(4).Single());
                Assert.Equal(new[] { 1001, 2001, 1, 1 }, late.Actions(1).Single());
                object[] config = (object[])late.Received.First(IsConfig).CustomData;
                // Settings order: max carry count 20, hold time 0.6, position mode, height 3.5,
                // then the marker 7.
                Assert.Equal(new object[] { 20, 0.6f, (int)CarryPosition.垂直背起, 3.5f, 7 }, config);
            }
        }

        [Fact]
        public void GuestRequestsAreCheckedByViewOwnership()
        {
            var (world, guest, guestAvatar) = HostWorld();
            using (world)
            {
                var stranger = world.Join(world.Relay, "Stranger");
                stranger.Send(ReceiverGroup.MasterClient, 1001, 2001, 1, 5);
                // The stranger owns neither view 1001 nor 2001, so its request is ignored; false
                // here means all 200 frames passed with no carry.
                Assert.False(world.StepUntil(() => world.CarrierOf(guestAvatar) != null, stranger));

                // The guest owns the passenger view 2001, and the identical request is granted.
                guest.Send(ReceiverGroup.MasterClient, 1001, 2001, 1, 5);
                Assert.True(world.StepUntil(() => guest.Actions(1).Any(), guest));
                Assert.Equal(new[] { 1001, 2001, 1, 1 }, guest.Actions(1).Single());
                Assert.Equal(1001, world.CarrierOf(guestAvatar));

                // A drop naming the stranger's own avatar as the carrier of a passenger it does not carry is refused.
                world.Spawn(3, "Stranger");
                stranger.Send(ReceiverGroup.All, 3001, 2001, 1, 2);
                stranger.Send(ReceiverGroup.MasterClient, 3001, 2001, 1, 6);
                // Both the broadcast drop and the drop request name carrier 3001 while 2001 is
                // carried by 1001, so the carry stays.
                Assert.False(world.StepUntil(() => world.CarrierOf(guestAvatar) == null, stranger));

                // The owner of the passenger view may broadcast the drop directly.
                guest.Send(ReceiverGroup.All, 1001, 2001, 1, 2);
                Assert.True(world.StepUntil(() => world.CarrierOf(guestAvatar) == null, guest));
            }
        }

        [Fact]
        public void GuestRetriesTheHandshakeWarnsAndTakesOnlyTheMastersSettings()
        {
            var (world, host, relay) = GuestWorld();
            using (world)
            {
                // Unanswered, the handshake is sent again every 2 s and a carry attempt only warns.
                Assert.True(world.StepUntil(() => host.Actions(3).Count >= 3, host));
                // Holding for 0.7 s exceeds the default 0.6 s hold time, so a carry is attempted,
                // yet no action 5 reaches the host.
                world.Look(GameDirector.instance.PlayerList.First(p => p.playerName == "Host"));
                world.Hold(KeyCode.E, 0.7f);
                Assert.Contains("Host has not installed CarryFriend, carry disabled!", world.Labels);
                Assert.Empty(host.Actions(5));

                // The master's answer (action 4, host actor 1, plugin actor 2) stops the retries:
                // after a full StepUntil span plus 2.5 s, longer than the 2 s period, the count of
                // action 3 has not grown.
                host.Send(ReceiverGroup.All, 1, 2, 0, 4);
                world.StepUntil(() => false, host);
                int sent = host.Actions(3).Count;
                world.Seconds(2.5f);
                host.Client.Service();
                Assert.Equal(sent, host.Actions(3).Count);

                var stranger = world.Join(relay, "Stranger");
                // Settings from a non-master actor are ignored, so the height keeps its 2.3
                // default.
                stranger.Send(ReceiverGroup.All, 1, 2.0f, 4, 9f, 7);
                world.StepUntil(() => false, stranger);
                Assert.Equal(2.3f, Plugin.CarryHeight());

                // The same layout from the master is applied field by field: limit 3, hold 1.2 s,
                // position 4, height 4.
                host.Send(ReceiverGroup.All, 3, 1.2f, 4, 4f, 7);
                Assert.True(world.StepUntil(() => Plugin.CarryHeight() == 4f, host));
                Assert.Equal(CarryPosition.火车队列, Plugin.CarryPositionMode());
                Assert.Equal(1.2f, Plugin.RequiredHoldTime());
                Assert.Equal(3, Plugin.EffectiveCarryLimit());
            }
        }

        [Fact]
        public void CarrierAtTheHostsLimitDropsItsOldestPassenger()
        {
            var (world, host, _) = GuestWorld();
            using (world)
            {
                PlayerAvatar first = world.Spawn(3, "First");
                PlayerAvatar second = world.Spawn(4, "Second");
                // Host settings with a carry limit of 1; the limit reads 1 once the event has been
                // processed.
                host.Send(ReceiverGroup.All, 1, 0.6f, 3, 2.3f, 7);
                Assert.True(world.StepUntil(() => Plugin.EffectiveCarryLimit() == 1, host));

                host.Send(ReceiverGroup.All, 1001, 3001, 1, 1);
                Assert.True(world.StepUntil(() => world.CarrierOf(first) == 1001, host));
                // A second passenger for carrier 1001 at its limit makes it drop the one taken
                // first, view 3001.
                host.Send(ReceiverGroup.All, 1001, 4001, 1, 1);
                Assert.True(world.StepUntil(() => world.CarrierOf(second) == 1001, host));
                Assert.Null(world.CarrierOf(first));
            }
        }

        [Fact]
        public void HeadCarriedByTheHostsEventFollowsItsCarrierAndLandsBehind()
        {
            var (world, host, _) = GuestWorld();
            using (world)
            {
                PlayerAvatar local = PlayerAvatar.instance;
                // Killing the host's avatar leaves its death head, whose view 1002 is the host's
                // second view.
                PlayerDeathHead head = GameWorld.Kill(GameDirector.instance.PlayerList.First(p => p.playerName == "Host"));
                var headView = head.GetComponent<PhotonView>();
                Assert.Equal(1002, headView.ViewID);

                // Kind 2 marks a head passenger; the local avatar 2001 takes it, the head's view
                // becomes owned by this client, and the head is held 2.3 (the default height)
                // above the carrier.
                host.Send(ReceiverGroup.All, 2001, 1002, 2, 1);
                Vector3 slot = local.transform.position + Vector3.up * 2.3f;
                Assert.True(world.StepUntil(() => Vector3.Distance(head.transform.position, slot) < 0.05f, host));
                Assert.True(headView.IsMine);

                host.Send(ReceiverGroup.All, 2001, 1002, 2, 2);
                Assert.True(world.StepUntil(() => !CarryFriendBehaviour.IsPassenger(1002), host));
                // Dropping places the head 0.35 behind the carrier and 0.4 up, checked with exact
                // equality.
                Assert.Equal(local.transform.position - local.transform.forward * 0.35f + Vector3.up * 0.4f, head.transform.position);

                // A carried head that is destroyed leaves the table.
                host.Send(ReceiverGroup.All, 2001, 1002, 2, 1);
                Assert.True(world.StepUntil(() => CarryFriendBehaviour.IsPassenger(1002), host));
                // No frame runs between the destroy and the check, so the passenger entry goes
                // with the object itself.
                UnityEngine.Object.Destroy(head.gameObject);
                Assert.False(CarryFriendBehaviour.IsPassenger(1002));
            }
        }
    }
}
