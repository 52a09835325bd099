/*
 * Checks what plugin load leaves in the host. Every static ConfigEntryBase field on Plugin must be
 * bound at its default and written to the config file with its description and key. Each listed
 * game method must carry a Harmony patch owned by Plugin.Guid. The log must record the missing
 * asset bundle before the load message.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using IxleLio;
using Xunit;

namespace CoastalFishing.Tests
{
    public class LoadTests : HostTest
    {
        [Fact]
        public void PluginLoadBindsSettingsPatchesTheGameAndLogsTheMissingBundle()
        {
            var file = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));
            // Settings are found by reflection on their type rather than by name, so adding or
            // removing a setting changes the count of 21 checked next.
            var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
                .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
            Assert.Equal(21, entries.Count);
            foreach (var e in entries)
            {
                Assert.Equal(e.DefaultValue, e.BoxedValue);
                Assert.Contains("## " + e.Description, file);
                Assert.Contains($"{e.Key} = ", file);
            }

            var targets = new[]
            {
                AccessTools.Method(typeof(ZNetScene), "Awake"), AccessTools.Method(typeof(ObjectDB), "Awake"),
                AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), AccessTools.Method(typeof(SpawnSystem), "Awake"),
                AccessTools.Method(typeof(Terminal), "InitTerminal"), AccessTools.Method(typeof(Hud), "UpdateCrosshair"),
                AccessTools.Method(typeof(MonsterAI), "UpdateAI"), AccessTools.Method(typeof(MonsterAI), "OnDamaged"),
                AccessTools.Method(typeof(MonsterAI), "RPC_OnNearProjectileHit"), AccessTools.Method(typeof(BaseAI), "FindEnemy"),
            };
            foreach (var m in targets) Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(m).Owners);

            // The two LogIndex positions are compared so that the error must come before the load
            // line; the first assertion requires the error line to be present at all.
            int missing = LogIndex("[Error  : Coastal Fishing] Asset bundle 'marcfishing' not found");
            Assert.True(missing >= 0);
            Assert.True(LogIndex("Coastal Fishing 2.2.6 loaded (NO BUNDLE).") > missing);
        }
    }
}
