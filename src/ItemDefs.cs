// What each fish looks like, what it's worth to eat, and which meat the knife brings out in it.
using System.Collections.Generic;
using UnityEngine;

namespace IxleLio
{
    internal static class ItemDefs
    {
        /// <summary>
        /// Built once when the class is first used. PrefabFactory walks this list in order, both to
        /// build items and to list them, and it builds every def here before it builds gear, table
        /// or wildlife prefabs.
        /// </summary>
        public static readonly List<ItemDef> All = Build();

        /// <summary>
        /// Fillets from one cleaned fish by size tier: tier 3 or above gives 7 and tier 2 gives 4.
        /// Tier 1, and any lower or negative value, falls through to 2.
        /// </summary>
        public static int FilletYield(int tier)
        {
            return tier >= 3 ? 7 : tier == 2 ? 4 : 2;
        }

        /// <summary>
        /// Same tier ladder for claws from a cracked crab: 3 or more gives 5, exactly 2 gives 3,
        /// and anything else gives 2.
        /// </summary>
        public static int CrabToeYield(int tier)
        {
            return tier >= 3 ? 5 : tier == 2 ? 3 : 2;
        }

        private static List<ItemDef> Build()
        {
            List<ItemDef> list = new List<ItemDef>();

            // Carried gear items stack to one. The pot's recipe names the buoy item defined
            // further down, so both sit in the same list.
            list.Add(new ItemDef
            {
                Name = Ids.LobsterPot, Template = "Wood", Model = "Model_LobsterPot", Icon = "LobsterPot",
                DisplayName = "Lobster pot",
                Description = "Too big for your pack: you carry it in your arms, and can set it down on your boat, on the ground or in a cart. Bait it, then throw it over the side in deep water.",
                Type = ItemDrop.ItemData.ItemType.Misc, Stack = 1, Weight = 10f,
                PlaceholderSize = new Vector3(0.70f, 0.45f, 0.50f),
                Station = "piece_workbench",
                Recipe = new[] { ("Wood", 10), ("Thistle", 5), (Ids.Buoy, 1) }
            });
            list.Add(new ItemDef
            {
                Name = Ids.GillNet, Template = "Wood", Model = "Model_NetPile", Icon = "GillNet",
                DisplayName = "Gill net",
                Description = "Too big for your pack: you carry it in your arms, and can set it down on your boat, on the ground or in a cart. From your boat, throw the first buoy, sail away while the net pays out, then drop the end buoy.",
                Type = ItemDrop.ItemData.ItemType.Misc, Stack = 1, Weight = 8f,
                PlaceholderSize = new Vector3(0.80f, 0.35f, 0.60f),
                Station = "piece_workbench",
                Recipe = new[] { ("Thistle", 15), (Ids.Buoy, 2) }
            });
            list.Add(new ItemDef
            {
                Name = Ids.FishBox, Template = "Wood", Model = "Model_FishBox_Empty", Icon = "FishBox",
                DisplayName = "Fish box",
                Description = "Too big for your pack: you carry it in your arms, and can set it down on your boat, on the ground or in a cart. Keeps your catch on deck.",
                Type = ItemDrop.ItemData.ItemType.Misc, Stack = 1, Weight = 6f,
                PlaceholderSize = new Vector3(0.9f, 0.40f, 0.55f),
                Station = "piece_workbench",
                Recipe = new[] { ("Wood", 5) }
            });
            // Marked Equippable, so when its SpearFlint template has an attach node, TryBuildItem
            // also builds a held model for it. Its Scale is taken from BoatHookModel instead of
            // being set here.
            list.Add(new ItemDef
            {
                Name = Ids.BoatHook, Template = "SpearFlint", Model = "Model_BoatHook", Icon = "BoatHook",
                DisplayName = "Boat hook",
                Description = "Equip it to reach and pull in buoys from the boat. With it equipped, Shift+E lays it down on the deck or the ground.",
                Type = ItemDrop.ItemData.ItemType.OneHandedWeapon, Stack = 1, Weight = 2f,
                Equippable = true, PlaceholderSize = new Vector3(0.05f, 0.05f, 2.2f), Scale = BoatHookModel.Scale,
                Station = "forge",
                Recipe = new[] { ("Wood", 2), ("BronzeNails", 1) }
            });
            // Buoys stack to ten and feed the recipes above: one per pot and two per net.
            list.Add(new ItemDef
            {
                Name = Ids.Buoy, Template = "Wood", Model = Ids.ModelBuoy, Icon = "FishingBuoy",
                DisplayName = "Fishing buoy",
                Description = "Marks gear in the water. Used to make pots and nets.",
                Stack = 10, Weight = 1f,
                PlaceholderSize = new Vector3(0.3f, 0.55f, 0.3f),
                Station = "piece_workbench",
                Recipe = new[] { ("Wood", 2), ("Raspberry", 2) }
            });

            // Scaled sets 0.6 on the claw defs. TryBuildItem then shrinks the visual model by that
            // factor, while the boiled lobster keeps its model unscaled.
            list.Add(Scaled(Raw(Ids.CrabToesRaw, "CrabToes_Raw", "Raw crab claws", "Cook them in a cauldron."), 0.6f));
            list.Add(Scaled(Food(Ids.CrabToesCooked, "CrabToes_Cooked", "Boiled crab claws", "Sweet, succulent claw meat.", 80, 55), 0.6f));
            list.Add(Food(Ids.LobsterBoiled, "Lobster_Boiled", "Boiled lobster", "A whole boiled lobster. A real feast.", 75, 50));

            // The fillet and the roasted dish, one pair per fish species.
            Dictionary<string, (int, int, string)> dishes = new Dictionary<string, (int, int, string)>
            {
                { "Mackerel", (75, 65, "Oily and rich, straight off the fire.") },
                { "Haddock", (65, 58, "Firm white flakes.") },
                { "Pollack", (60, 55, "Roasted over an open flame.") }
            };
            // Each species in Ids.FishSpecies is looked up in dishes, so a species missing from
            // that dictionary throws while the list is built. Mackerel, for instance, gives the
            // keys Mackerel_Fillet and Mackerel_Roasted and the names Mackerel fillet and Roasted
            // mackerel.
            foreach (string species in Ids.FishSpecies)
            {
                list.Add(Raw(Ids.Fillet(species), species + "_Fillet", species + " fillet",
                    "Raw fillet. Cook it on a cooking station."));
                list.Add(Food(Ids.Roasted(species), species + "_Roasted", "Roasted " + species.ToLowerInvariant(),
                    dishes[species].Item3, dishes[species].Item1, dishes[species].Item2));
            }

            // Covers the fish species and the two shellfish added below. Every entry of allSpecies
            // needs a key here, for the same reason as dishes.
            Dictionary<string, string> catchDesc = new Dictionary<string, string>
            {
                { "Mackerel", "A whole mackerel. Clean it at a preparation table." },
                { "Haddock", "A whole haddock. Clean it at a preparation table." },
                { "Pollack", "A whole pollack. Clean it at a preparation table." },
                { "Lobster", "A live lobster. Boil it in a cauldron." },
                { "Crab", "A live crab. Crack it at a preparation table for its claws." }
            };
            // Indexed by tier - 1, so tier 1 reads Small and tier 3 reads Large.
            string[] sizeWords = new[] { "Small", "Medium", "Large" };
            // A new list copied from Ids.FishSpecies, so adding Lobster and Crab changes only this
            // local list.
            List<string> allSpecies = new List<string>(Ids.FishSpecies);
            allSpecies.Add("Lobster");
            allSpecies.Add("Crab");
            foreach (string species in allSpecies)
            {
                // Three size tiers per species, each becoming its own stackable catch item.
                for (int tier = 1; tier <= 3; tier++)
                {
                    // Weight grows from 0.6 by 0.5 per tier: tier 1 weighs 1.1, tier 2 weighs 1.6
                    // and tier 3 weighs 2.1. The placeholder's length likewise runs 0.35, 0.45 and
                    // 0.55.
                    list.Add(new ItemDef
                    {
                        Name = Ids.Catch(species, tier), Template = "FishRaw",
                        Model = Ids.Model(Ids.CatchKey(species, tier)), Icon = Ids.CatchKey(species, tier),
                        DisplayName = sizeWords[tier - 1] + " " + species.ToLowerInvariant(),
                        Description = catchDesc[species],
                        Stack = 10, Weight = 0.6f + tier * 0.5f,
                        PlaceholderSize = new Vector3(0.12f, 0.1f, 0.25f + tier * 0.1f)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Changes the def in place and returns the same object, so it can wrap a Raw or Food call
        /// inline.
        /// </summary>
        private static ItemDef Scaled(ItemDef def, float scale)
        {
            def.Scale = scale;
            return def;
        }

        /// <summary>
        /// Raw ingredients share the FishRaw template, stack to 20 and weigh 0.5. Food is left
        /// unset here, and TryBuildItem writes food stats only when Food is above zero.
        /// </summary>
        private static ItemDef Raw(string name, string key, string display, string desc)
        {
            return new ItemDef
            {
                Name = name, Template = "FishRaw", Model = Ids.Model(key), Icon = key,
                DisplayName = display, Description = desc, Stack = 20, Weight = 0.5f
            };
        }

        /// <summary>
        /// Cooked dishes use the FishCooked template and become Consumable. Health and stamina
        /// differ per dish, while each dish built here gets a burn time of 1200 and regen of 2;
        /// Mackerel's roast, for example, passes 75 and 65.
        /// </summary>
        private static ItemDef Food(string name, string key, string display, string desc, int hp, int stamina)
        {
            return new ItemDef
            {
                Name = name, Template = "FishCooked", Model = Ids.Model(key), Icon = key,
                DisplayName = display, Description = desc, Type = ItemDrop.ItemData.ItemType.Consumable, Stack = 20,
                Weight = 0.5f, Food = hp, FoodStamina = stamina, FoodBurnTime = 1200f, FoodRegen = 2f
            };
        }
    }
}
