/*
 * Tests the mod's console commands through RunCommand, which returns only the output lines a
 * command added. The cheat commands answer with a refusal until devcommands is on. mf_give hands
 * out the whole kit, mf_soak moves gear deploy times back, mf_catch fills catch lists, mf_status
 * reports each gear and mf_reset returns gear and unlocks the animator. mf_play and mf_stop drive
 * the FishingAnimator's clips.
 */
using System.Linq;
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class CommandTests : HostTest
    {
        private static void Cheats(bool on)
        {
            // Runs devcommands again and again until its last output line reports the wanted
            // state.
            while (RunCommand("devcommands").Last() != "Dev commands: " + on) { }
        }

        [Fact]
        public void CheatCommandsWaitForDevcommands()
        {
            OnKarve();
            Cheats(false);
            Assert.Equal("Cannot use cheat command mf_give (devcommands is off)", RunCommand("mf_give").Last());
            Assert.Equal("Cannot use cheat command mf_soak (devcommands is off)", RunCommand("mf_soak 10").Last());
            Cheats(true);
            Assert.Equal("Gave pot, net, fish box, boat hook, 2 buoys and 5 raw fish (bait).", RunCommand("mf_give").Last());
            Run(1f);
            var p = Player.m_localPlayer;
            // Of the kit, the pot ends up carried, two other gear items are set down, and fish,
            // hook and buoy stay in the inventory, compared by name in sorted order.
            Assert.IsType<LobsterPotGear>(p.GetComponent<FishingAnimator>().Carried);
            Assert.Equal(2, GearBase.Instances.Count(g => !g.IsCarried));
            Assert.Equal(new[] { "FishRaw", Ids.BoatHook, Ids.Buoy }, p.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name).OrderBy(n => n));
        }

        [Fact]
        public void GearCommandsSoakCatchResetAndReport()
        {
            var p = OnKarve();
            Cheats(true);
            var pot = Object.Instantiate(PrefabFactory.Get(Ids.LobsterPotGear)).GetComponent<LobsterPotGear>();
            // The pot is placed on the seabed and the net in open water, both without a ship.
            pot.PlaceAt(new Vector3(106f, 10f, 0f), Quaternion.identity, null);
            var net = Object.Instantiate(PrefabFactory.Get(Ids.GillNetGear)).GetComponent<GillNetGear>();
            net.PlaceAt(new Vector3(130f, 28.5f, 0f), Quaternion.identity, null);
            pot.Zdo.Set("mf_state", 1);
            net.Zdo.Set("mf_state", 2);
            pot.Zdo.Set("mf_deployt", 5000L);
            pot.Zdo.Set("mf_seabed", new Vector3(106f, 10f, 0f));
            pot.Zdo.Set("mf_buoy", new Vector3(106f, 30f, 0f));
            Run(0.1f);

            Assert.Equal("Added 30 soak minutes to 2 piece(s) of gear.", RunCommand("mf_soak 30").Last());
            // 30 soak minutes are 1800 s taken from the deploy time, so 5000 becomes 3200.
            Assert.Equal(5000L - 1800L, pot.Zdo.GetLong("mf_deployt", 0L));
            // With no argument the command uses 60 minutes.
            Assert.Equal("Added 60 soak minutes to 2 piece(s) of gear.", RunCommand("mf_soak").Last());

            var caught = RunCommand("mf_catch").Last();
            // The reported catch must match what CatchList now holds for the pot.
            Assert.Equal("Lobster pot: " + CatchList.Describe(CatchList.Get(pot.Zdo)), caught);

            var status = RunCommand("mf_status");
            Assert.Equal("Coastal Fishing 2.2.6: NO BUNDLE", status[1]);
            Assert.Contains(status, l => l.StartsWith("  Lobster pot Deployed at (106.0, ") && l.EndsWith($"owner=me catch={CatchList.Get(pot.Zdo).Count}"));
            Assert.Contains(status, l => l.StartsWith("  Gill net Deployed"));

            // mf_reset puts the pot back to Idle and bound to the Karve, though it was placed with
            // no ship, and releases the lock taken here.
            p.GetComponent<FishingAnimator>().Lock();
            Assert.Equal("Reset Lobster pot.", RunCommand("mf_reset").Last());
            Run(0.5f);
            Assert.Equal("Idle", pot.StateName);
            Assert.Same(Karve, pot.BoundShip);
            Assert.False(p.GetComponent<FishingAnimator>().IsLocked);
        }

        [Fact]
        public void PlayAndStopClips()
        {
            var p = OnKarve();
            var fa = p.GetComponent<FishingAnimator>();
            Assert.Equal("Clips: " + string.Join(", ", Clips.All), RunCommand("mf_play list").Last());
            // With no bundle loaded the clip cannot play, yet CurrentClip still takes the name
            // "PickUp", written with the command's lower-case "pickup".
            Assert.Equal("'PickUp' is not in the bundle or is not Humanoid.", RunCommand("mf_play pickup").Last());
            Assert.Equal("PickUp", fa.CurrentClip);
            fa.Lock();
            // mf_stop clears both the current clip and the lock.
            RunCommand("mf_stop");
            Assert.Null(fa.CurrentClip);
            Assert.False(fa.IsLocked);
        }
    }
}
