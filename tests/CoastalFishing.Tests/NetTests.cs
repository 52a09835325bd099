/*
 * Drives the gill net through the host on a sailing Karve: aiming and throwing the buoy, paying
 * out as the boat moves, dropping, soaking, hooking and hauling with alternating taps, and taking
 * the catch. StateName is read after each step to pin the order Idle, Feeding, Deployed, Hauling,
 * Idle. ZDO keys such as mf_len, mf_bstart and mf_state show what the net stores. Other tests
 * cover cancelling, the 60 m cap, leaving the boat, a stale half-paid net and the odds of
 * CatchList.RollNet.
 */
using System.Linq;
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class NetTests : HostTest
    {
        private static GillNetGear NetBeside(Player p) => GearBeside<GillNetGear>(p, Ids.GillNetGear);

        /// <summary>alt+Use on the net, aim 8 m out to starboard, throw.</summary>
        private static Vector3 ThrowFirstBuoy(Player p)
        {
            Press("AltPlace", "Use");
            var target = p.transform.position + new Vector3(8f, -0.6f, 0f);
            Aim(p, target);
            Run(0.2f);
            Assert.Contains(GUI.Labels, l => l.Contains("Aim the buoy at open water"));
            Press("Attack");
            Run(0.6f);
            return target;
        }

        /// <summary>Sails the Karve ahead at 3 m/s for the given time.</summary>
        private static void Sail(float seconds)
        {
            // At 0.1 m per 1/30 s frame the boat moves 3 m/s. Sail(4f) covers about 12 m, so the
            // first finish is refused; a second call reaches about 24 m, inside the asserted 20 to
            // 26 m.
            for (float t = 0f; t < seconds; t += 1f / 30f)
            {
                Karve.transform.position += Karve.transform.forward * 0.1f;
                Scene.RunFrame(1f / 30f);
            }
        }

        [Fact]
        public void AimThrowPayOutDropHaulAndTakeTheCatch()
        {
            var p = OnKarve();
            var net = NetBeside(p);
            var target = ThrowFirstBuoy(p);
            Assert.Equal("Feeding", net.StateName);

            Sail(4f);
            Press("AltPlace", "Use");
            Assert.Contains(GUI.Labels, l => l.Contains("Not yet - the net needs at least 20 m"));
            Sail(4f);
            Assert.Contains(GUI.Labels, l => l.Contains("Net paid out: <b>"));
            Press("AltPlace", "Use");
            Run(1f);
            Assert.Equal("Deployed", net.StateName);
            float length = net.Zdo.GetFloat("mf_len", 0f);
            Assert.InRange(length, 20f, 26f);
            Assert.Equal($"Net set: {length:F0} m. Come back later with a boat hook.", Messages.Last());
            // GetVec3 falls back to zero, so this also proves mf_bstart was written: the thrown
            // target's x and z at height 30.
            Assert.True(Vector3.Distance(new Vector3(target.x, 30f, target.z), net.Zdo.GetVec3("mf_bstart", Vector3.zero)) < 0.01f);

            net.AddSoakMinutes(60f);
            p.EquipItem(Give(p, Ids.BoatHook));
            var end = net.transform.Find("buoy_end").position;
            // A frame runs after moving the boat so the player is placed from its settled
            // transform before aiming the hook.
            Karve.transform.position = new Vector3(end.x - 2.6f, 30f, end.z);
            Run(0.1f);
            p.transform.position = Karve.transform.TransformPoint(new Vector3(1f, 0.6f, 0f));
            Run(0.1f);
            Aim(p, net.transform.Find("buoy_end").position + Vector3.up * 0.2f);
            Press("Use");
            Run(2f);
            // Taps alternate Use and Attack, and the net must stay Hauling until the last one.
            for (int i = 0; i < Plugin.NetHaulTaps.Value; i++)
            {
                Press(i % 2 == 0 ? "Use" : "Attack");
                if (i + 1 < Plugin.NetHaulTaps.Value) Assert.Equal("Hauling", net.StateName);
                if (i == 20) Run(8f); // catch the breath: 40 taps need more stamina than a fresh player has
            }
            Assert.DoesNotContain("The net was left half-way; it's been reset.", Messages);
            Run(2f);
            Assert.Equal("Idle", net.StateName);
            Assert.Same(Karve, net.BoundShip);
            var caught = CatchList.Get(net.Zdo);
            Assert.NotEmpty(caught);
            Assert.Contains(caught, k => k == "V_Fish3");
            Assert.Equal($"Net hauled: {CatchList.Describe(caught)}. Sort it into a fish box.", Messages.Last());
            Assert.Contains("mackerel", Messages.Last());

            Aim(p, net.transform.position + Vector3.up * 0.2f);
            Press("AltPlace", "Use");
            // Every item except the boat hook came from the catch, so the stack total must equal
            // how many keys left the net's list.
            int fitted = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name != Ids.BoatHook).Sum(i => i.m_stack);
            Assert.Equal(caught.Count - CatchList.Get(net.Zdo).Count, fitted);
            Assert.True(fitted > 0);
        }

        [Fact]
        public void PayingOutStopsAtTheMaximumOrWhenTheBoatIsLeft()
        {
            var p = OnKarve();
            var net = NetBeside(p);
            Press("AltPlace", "Use");
            Press("Block");
            Assert.Equal("You put the buoy back.", Messages.Last());
            Assert.Equal("Idle", net.StateName);
            Run(0.2f);
            ThrowFirstBuoy(p);
            // 25 s at 3 m/s is about 75 m, so paying out must stop by itself at the 60 m maximum
            // and deploy.
            Sail(25f);
            Assert.Equal("Deployed", net.StateName);
            Assert.Equal(60f, net.Zdo.GetFloat("mf_len", 0f), 0);

            net.ResetToIdleAt(Karve.transform.TransformPoint(new Vector3(0.9f, 0.6f, -2f)), Karve.transform.rotation, Karve);
            Run(0.5f);
            p.transform.position = Karve.transform.TransformPoint(new Vector3(0f, 0.6f, -2f));
            Aim(p, net.transform.position + Vector3.up * 0.2f);
            ThrowFirstBuoy(p);
            // Moving the player 3 m aside and 5 m up takes them off the boat mid-pay-out.
            p.transform.position += new Vector3(-3f, 5f, 0f);
            Run(3.5f);
            Assert.Contains("You left the boat - the net was pulled back aboard.", Messages);
            Assert.Equal("Idle", net.StateName);

            // Left paying out by a player who is gone: Use on its buoy resets it.
            p.transform.position = Karve.transform.TransformPoint(new Vector3(0.8f, 0.6f, -2f));
            // mf_bstart and mf_state 1 are written by hand to fake a net left Feeding.
            net.Zdo.Set("mf_bstart", Karve.transform.TransformPoint(new Vector3(2.2f, 0f, -2f)));
            net.Zdo.Set("mf_state", 1);
            Run(0.2f);
            Aim(p, net.transform.Find("buoy_start").position + Vector3.up * 0.2f);
            Press("Use");
            Assert.Equal("The net was left half-way; it's been reset.", Messages.Last());
            Assert.Equal("Idle", net.StateName);
        }

        [Fact]
        public void RollNetFollowsSoakLengthAndTheFishLivingThere()
        {
            var sea = new Vector3(100f, 30f, 0f);
            for (int i = 0; i < 200; i++)
            {
                // In each of 200 rounds every roll stays in range. With the first argument at 90,
                // a second argument of 60 gives 14 to 45 keys and 10 gives 4 to 15; 10 and 40 give
                // 3 to 10.
                Assert.InRange(CatchList.RollNet(10f, 40f, sea).Count, 3, 10);
                Assert.InRange(CatchList.RollNet(90f, 60f, sea).Count, 14, 45);
                Assert.InRange(CatchList.RollNet(90f, 10f, sea).Count, 4, 15);
            }
            var atSea = Enumerable.Range(0, 50).SelectMany(_ => CatchList.RollNet(90f, 40f, sea)).ToList();
            // Keys starting with V_ appear at x 100 only as V_Fish3 and never at x 25.
            Assert.Equal(new[] { "V_Fish3" }, atSea.Where(k => k.StartsWith("V_")).Distinct());
            Assert.DoesNotContain(Enumerable.Range(0, 50).SelectMany(_ => CatchList.RollNet(90f, 40f, new Vector3(25f, 30f, 0f))), k => k.StartsWith("V_"));

            // Config values are static and shared across tests, so finally restores the share to
            // 0.35 even if the assertion fails.
            Plugin.NetValheimFishShare.Value = 0f;
            try { Assert.DoesNotContain(Enumerable.Range(0, 50).SelectMany(_ => CatchList.RollNet(90f, 40f, sea)), k => k.StartsWith("V_")); }
            finally { Plugin.NetValheimFishShare.Value = 0.35f; }
        }
    }
}
