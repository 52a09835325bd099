/*
 * Drives the lobster pot through the host on the Karve: baiting from the hotbar, throwing it over
 * the side, soaking, hooking the buoy with a boat hook, hauling and taking the catch. Each step is
 * checked through the message shown, StateName and pot ZDO values such as mf_bait, mf_haul and
 * mf_state. Other tests cover throws that must be refused without changing anything, bait ratings,
 * letting go mid-haul, a catch that does not all fit and the odds of CatchList.RollPot.
 */
using System.Collections.Generic;
using System.Linq;
using IxleLio;
using UnityEngine;
using Xunit;

namespace CoastalFishing.Tests
{
    public class PotTests : HostTest
    {
        private static LobsterPotGear PotBeside(Player p) => GearBeside<LobsterPotGear>(p, Ids.LobsterPotGear);

        [Fact]
        public void BaitThrowSoakHaulAndTakeTheCatch()
        {
            var p = OnKarve();
            var pot = PotBeside(p);
            // Two raw fish, so that baiting visibly uses one and a second bait attempt can be
            // refused.
            Give(p, "FishRaw", 2);
            Press("Hotbar1");
            Assert.Equal("Baited the pot (good bait).", Messages.Last());
            Assert.Equal(1, p.GetInventory().GetAllItems()[0].m_stack);
            Assert.Contains("Baited (good)", pot.GetHoverText());
            Press("Hotbar1");
            Assert.Equal("The pot is already baited.", Messages.Last());

            // The throw lands 5.5 m to the player's right. Six seconds later the pot rests at y
            // 10.05 and its buoy at about 29.85.
            var target = p.transform.position + p.transform.right * 5.5f;
            Press("AltPlace", "Use");
            Run(6f);
            Assert.Equal("Deployed", pot.StateName);
            Assert.True(Vector3.Distance(new Vector3(target.x, 10.05f, target.z), pot.transform.position) < 0.01f);
            var buoy = pot.transform.Find("buoy");
            Assert.True(Vector3.Distance(new Vector3(target.x, 29.85f, target.z), buoy.position) < 0.1f);
            Assert.Equal("Lobster pot buoy", pot.GetHoverName());
            Assert.Contains("Soaking for 0 min", pot.GetHoverText());

            pot.AddSoakMinutes(60f);
            Assert.Contains("Equip a boat hook to haul it in", pot.GetHoverText());
            var hook = Give(p, Ids.BoatHook);
            p.EquipItem(hook);
            Aim(p, buoy.position + Vector3.up * 0.2f);
            Press("Use");
            // The buoy is 5.5 m away against a 2.6 m reach, so this hook attempt is refused. The
            // boat is then moved 3.5 m, and the hover text confirms the buoy is in reach.
            Assert.Equal("Too far to hook the buoy (5.5 m) - get within 2.6 m of it.", Messages.Last());

            Karve.transform.position += new Vector3(3.5f, 0f, 0f);
            Run(0.1f);
            Assert.Contains("Hook the buoy and haul", pot.GetHoverText());
            Aim(p, buoy.position + Vector3.up * 0.2f);
            Press("Use");
            Run(2f);
            // The seabed height is kept to prove the taps lifted the pot more than 5 m before the
            // haul ended.
            float seabed = pot.transform.position.y;
            for (int i = 0; i < Plugin.PotHaulTaps.Value; i++)
            {
                Press("Use"); // the buoy still in view, as the haul HUD asks
                if (i + 1 < Plugin.PotHaulTaps.Value) Assert.Equal("Hauling", pot.StateName);
            }
            Assert.True(pot.transform.position.y > seabed + 5f);
            Assert.DoesNotContain("The pot was left half-hauled; it's back on the seabed.", Messages);
            Run(3f);
            Assert.Equal("Idle", pot.StateName);
            Assert.Same(Karve, pot.BoundShip);
            var caught = CatchList.Get(pot.Zdo);
            Assert.NotEmpty(caught);
            Assert.Equal($"Pot hauled: {CatchList.Describe(caught)}.", Messages.Last());
            // The hook stays equipped after the haul, and the bait is used up.
            Assert.True(hook.m_equipped);
            Assert.DoesNotContain("Baited", pot.GetHoverText());

            Aim(p, pot.transform.position + Vector3.up * 0.3f);
            Press("AltPlace", "Use");
            Assert.Empty(CatchList.Get(pot.Zdo));
            // Only MF_Lobster_ and MF_Crab_ stacks are counted, so each caught key must become one
            // such item.
            Assert.Equal(caught.Count, p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name.StartsWith("MF_Lobster_") || i.m_dropPrefab.name.StartsWith("MF_Crab_")).Sum(i => i.m_stack));
        }

        [Fact]
        public void ThrowRefusalsChangeNothing()
        {
            var p = OnKarve();
            var pot = PotBeside(p);
            // Each refused throw must change nothing: the expected message is the latest one, and
            // the pot is still Idle and not carried.
            void Refused(string message)
            {
                Press("AltPlace", "Use");
                Run(0.5f);
                Assert.Equal(message, Messages.Last());
                Assert.Equal("Idle", pot.StateName);
                Assert.False(pot.IsCarried);
            }
            Refused("Bait the pot first: use raw fish, entrails or meat on it from your hotbar.");
            pot.Zdo.Set("mf_bait", "FishRaw");

            // With the pot placed ahead of the player, the player faces away from the water. It is
            // then moved to the right side for the later checks.
            pot.PlaceAt(p.transform.position + p.transform.forward * 0.9f, p.transform.rotation, Karve);
            Run(0.1f);
            Aim(p, pot.transform.position + Vector3.up * 0.3f);
            Refused("Face the water to throw it over the side.");
            pot.PlaceAt(p.transform.position + p.transform.right * 0.9f, p.transform.rotation, Karve);
            Run(0.1f);

            // At x 13 the water is 3.0 m deep, under the 4 m minimum. At x 20 it is deep enough
            // but still too close to shore.
            Karve.transform.position = new Vector3(13f, 30f, 0f);
            Run(0.1f);
            Aim(p, pot.transform.position + Vector3.up * 0.3f);
            Refused("Too shallow for the pot (3.0 m, needs 4 m).");
            Karve.transform.position = new Vector3(20f, 30f, 0f);
            Run(0.1f);
            Aim(p, pot.transform.position + Vector3.up * 0.3f);
            Refused("Too close to shore for the pot - sail further out.");

            // The boat is shifted 0.2 m with no frame run before the press; the throw reads this
            // as the boat moving.
            Karve.transform.position += new Vector3(0f, 0f, 0.2f);
            Aim(p, pot.transform.position + Vector3.up * 0.3f);
            Refused("Slow the boat down first.");

            // Lifted 5 m and placed with no ship, the pot is no longer on a boat.
            pot.PlaceAt(pot.transform.position + Vector3.up * 5f, Quaternion.identity, null);
            Run(0.1f);
            Aim(p, pot.transform.position + Vector3.up * 0.3f);
            Refused("Put the pot on your boat and stand on the boat to throw it.");
        }

        [Fact]
        public void BaitsAreRatedAndOthersRefused()
        {
            var p = OnKarve();
            var pot = PotBeside(p);
            foreach (var (bait, message) in new[] { ("Entrails", "Baited the pot (excellent bait)."), ("RawMeat", "Baited the pot (decent bait)."),
                         ("Wood", "That's no good as bait. Try raw fish, entrails or meat."),
                         ("MF_Mackerel_T1", "That's no good as bait. Try raw fish, entrails or meat.") })
            {
                // mf_bait is cleared before each use, so every item is judged as a first bait
                // rather than refused as already baited.
                pot.Zdo.Set("mf_bait", "");
                pot.UseItem(p, Give(p, bait));
                Assert.Equal(message, Messages.Last());
            }
            Assert.Equal(1.0f, pot.Zdo.GetFloat("mf_baitmult", 0f));
        }

        [Fact]
        public void LettingGoSinksThePotBack()
        {
            var p = OnKarve();
            var pot = PotBeside(p);
            pot.Zdo.Set("mf_bait", "FishRaw");
            Press("AltPlace", "Use");
            Run(6f);
            p.EquipItem(Give(p, Ids.BoatHook));
            Karve.transform.position += new Vector3(3.5f, 0f, 0f);
            Run(0.1f);
            Aim(p, pot.transform.Find("buoy").position + Vector3.up * 0.2f);
            Press("Use");
            Run(2f);
            Press("Attack");
            Assert.Equal("Hauling", pot.StateName);
            // With stamina drained, a tap must leave mf_haul unchanged and show the tired label.
            float hauled = pot.Zdo.GetFloat("mf_haul", 0f);
            Assert.True(hauled > 0f);
            p.UseStamina(100f);
            Press("Attack");
            Assert.Equal(hauled, pot.Zdo.GetFloat("mf_haul", 0f));
            Assert.Contains(GUI.Labels, l => l.Contains("Too tired - catch your breath"));
            Press("Block");
            Run(0.5f);
            Assert.Equal("You let go - the pot sinks back down.", Messages.Last());
            Assert.Equal("Deployed", pot.StateName);
            // The default of 1 makes this prove that mf_haul was written back to 0, not merely
            // absent.
            Assert.Equal(0f, pot.Zdo.GetFloat("mf_haul", 1f));

            // Left half-hauled (its hauler's claim stale, no haul running): Use lets it back down.
            pot.Zdo.Set("mf_state", 2);
            pot.Zdo.Set("mf_busy", p.GetPlayerID());
            Press("Use");
            Assert.Equal("The pot was left half-hauled; it's back on the seabed.", Messages.Last());
            Assert.Equal("Deployed", pot.StateName);
        }

        [Fact]
        public void TakingTheCatchKeepsWhatDoesNotFit()
        {
            var p = OnKarve();
            var pot = PotBeside(p);
            CatchList.Set(pot.Zdo, new List<string> { "Lobster_T1", "Crab_T1", "Lobster_T1", "Crab_T1", "Lobster_T1" });
            // 31 stacks of 50 Wood leave room for only three of the five caught items. The two
            // crabs that did not fit stay on the pot in their order.
            Give(p, "Wood", 31 * 50);
            Press("AltPlace", "Use");
            Assert.Equal("Took 3; no room for the other 2. Bring a fish box.", Messages.Last());
            Assert.Equal(new[] { "Crab_T1", "Crab_T1" }, CatchList.Get(pot.Zdo));
        }

        [Fact]
        public void RollPotFollowsSoakAndBait()
        {
            float Mean(float minutes, float bait, out float tier1Share)
            {
                // 2000 rolls per setting keep the means steady enough to compare. Each roll holds
                // 0 to 6 keys.
                var all = Enumerable.Range(0, 2000).Select(_ => CatchList.RollPot(minutes, bait)).ToList();
                Assert.All(all, r => Assert.InRange(r.Count, 0, 6));
                var keys = all.SelectMany(r => r).ToList();
                tier1Share = keys.Count(k => k.EndsWith("_T1")) / (float)keys.Count;
                return (float)all.Average(r => r.Count);
            }
            // A longer soak and better bait raise the mean count. A longer soak lowers the share
            // of _T1 keys.
            float shortSoak = Mean(5f, 1f, out var shortT1), fullSoak = Mean(40f, 1f, out var fullT1), poorBait = Mean(40f, 0.5f, out _);
            Assert.True(shortSoak < fullSoak);
            Assert.True(poorBait < fullSoak);
            Assert.True(fullT1 < shortT1);
        }
    }
}
