using UnityEngine;

namespace IxleLio;

/// <summary>
/// Plain data describing an item the mod adds, so prefab names, model names
/// and recipes read as a table.
/// </summary>
internal sealed class ItemDef
{
    public string Name;                      // prefab name, MF_ prefix included
    public string Template;                  // vanilla prefab to clone
    public string Model;                     // Model_* prefab name in the bundle
    public string Icon;                      // Icon_* sprite name in the bundle
    public ItemDrop.ItemData.ItemType Type = ItemDrop.ItemData.ItemType.Material;
    public int Stack = 20;
    public float Weight = 0.5f;
    public string DisplayName;
    public string Description;
    public bool Equippable;
    /// <summary>Size of the placeholder box used when the model is missing.</summary>
    public Vector3 PlaceholderSize = new(0.3f, 0.12f, 0.12f);
    public float Scale = 1f;

    public float Food;
    public float FoodStamina;
    public float FoodBurnTime;
    public float FoodRegen;

    public string Station;
    public (string item, int amount)[] Recipe;
}
