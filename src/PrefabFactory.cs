// Builds catch and gear as networked clones of vanilla prefabs, once, in the right order: items first, then what refers to them.
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxleLio
{
    internal static class PrefabFactory
    {
        /// <summary>
        /// Backing field for Holder. Unity's overloaded null check means a destroyed holder is
        /// replaced on the next access.
        /// </summary>
        static Transform _holder;
        public static Transform Holder
        {
            get
            {
                // The holder is created inactive and kept across scene loads, so every clone
                // parented under it is inactive in the hierarchy. Because of that, its components
                // don't wake up while it sits here.
                if (_holder == null)
                {
                    GameObject holder = new GameObject("IxleLio_Prefabs");
                    holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    _holder = holder.transform;
                }
                return _holder;
            }
        }

        /// <summary>
        /// Registry of everything built, keyed by prefab name. EnsureBuilt checks it so that it
        /// builds only the names not yet present.
        /// </summary>
        static readonly Dictionary<string, GameObject> Built = new Dictionary<string, GameObject>();

        /// <summary>
        /// Returns null for names never built or whose build failed, instead of throwing.
        /// </summary>
        public static GameObject Get(string name)
        {
            GameObject prefab;
            return Built.TryGetValue(name, out prefab) ? prefab : null;
        }

        /// <summary>
        /// Yields in ItemDefs.All order and skips defs that failed to build, so it can yield fewer
        /// prefabs than there are defs.
        /// </summary>
        public static IEnumerable<GameObject> AllItems()
        {
            foreach (ItemDef def in ItemDefs.All)
            {
                GameObject prefab;
                if (Built.TryGetValue(def.Name, out prefab))
                {
                    yield return prefab;
                }
            }
        }

        // Everything this mod has built that carries a ZNetView.
        public static IEnumerable<GameObject> AllNetworked()
        {
            // Tests each registered prefab for the component, so an item clone is included only if
            // its vanilla template brought a ZNetView along.
            foreach (GameObject prefab in Built.Values)
            {
                if (prefab.GetComponent<ZNetView>() != null)
                {
                    yield return prefab;
                }
            }
        }

        /// <summary>
        /// Can be called repeatedly: each step checks Built first, so a later call only retries
        /// what is still missing, such as an item whose vanilla template wasn't found earlier.
        /// Items are built before the gear, table and wildlife prefabs.
        /// </summary>
        public static void EnsureBuilt()
        {
            foreach (ItemDef def in ItemDefs.All)
            {
                if (!Built.ContainsKey(def.Name))
                {
                    TryBuildItem(def);
                }
            }
            // Placed gear uses the same model name and placeholder size as its carried item; for
            // the pot that size is 0.7 by 0.45 by 0.5.
            if (!Built.ContainsKey(Ids.LobsterPotGear))
            {
                Add(BuildGear<LobsterPotGear>(Ids.LobsterPotGear, "Model_LobsterPot", new Vector3(0.7f, 0.45f, 0.5f)));
            }
            if (!Built.ContainsKey(Ids.GillNetGear))
            {
                Add(BuildGear<GillNetGear>(Ids.GillNetGear, "Model_NetPile", new Vector3(0.8f, 0.35f, 0.6f)));
            }
            if (!Built.ContainsKey(Ids.FishBoxGear))
            {
                Add(BuildFishBox());
            }
            if (!Built.ContainsKey(Ids.BoatHookGear))
            {
                Add(BuildBoatHookGear());
            }
            if (!Built.ContainsKey(Ids.PrepTable))
            {
                Add(BuildPrepTable());
            }
            // A null result from Wildlife.Build is dropped by Add, and that name is retried on the
            // next call.
            foreach (string name in Wildlife.PrefabNames)
            {
                if (!Built.ContainsKey(name))
                {
                    Add(Wildlife.Build(name));
                }
            }
        }

        /// <summary>
        /// Skips null results. It keys by the object's own name, so a later object with the same
        /// name replaces the earlier entry.
        /// </summary>
        static void Add(GameObject go)
        {
            if (go != null)
            {
                Built[go.name] = go;
            }
        }

        /// <summary>
        /// A missing template, or one without ItemDrop, returns without registering anything, which
        /// leaves the def to be retried by the next EnsureBuilt.
        /// </summary>
        static void TryBuildItem(ItemDef def)
        {
            GameObject template = Util.Vanilla(def.Template);
            if (template == null || template.GetComponent<ItemDrop>() == null)
            {
                return;
            }
            // The clone goes under the inactive Holder without keeping its world position.
            GameObject prefab = UnityEngine.Object.Instantiate(template, Holder, false);
            prefab.name = def.Name;
            // Taken from the vanilla template rather than the clone, because the clone's children
            // are destroyed just below.
            Transform templateAttach = template.transform.Find("attach");

            // Walks backwards because DestroyImmediate removes each child at once, which would
            // shift the indices in a forward loop.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            }
            // Only colliders on the root are removed here; the new visual keeps whatever colliders
            // its model brings.
            foreach (Collider col in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(col);
            }

            GameObject model = ModAssets.Model(def.Model, def.PlaceholderSize);
            GameObject visual = UnityEngine.Object.Instantiate(model, prefab.transform, false);
            visual.name = "visual";
            visual.SetActive(true);
            // Skips a scale of 1. With 0.6, a visual at unit scale becomes 0.6 on each axis.
            if (!Mathf.Approximately(def.Scale, 1f))
            {
                visual.transform.localScale *= def.Scale;
            }

            // Only equippable defs whose template had an attach child get a held model, and the
            // boat hook is flagged for its own placement.
            if (def.Equippable && templateAttach != null)
            {
                BuildAttach(prefab, model, templateAttach, def.Name == Ids.BoatHook);
            }
            // Runs after the visual and attach are added, so every new child takes the template's
            // layer too.
            Util.SetLayerRecursive(prefab, template.layer);

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = def.DisplayName;
            shared.m_description = def.Description;
            shared.m_icons = new Sprite[] { ModAssets.Icon(def.Icon) };
            shared.m_itemType = def.Type;
            shared.m_maxStackSize = def.Stack;
            shared.m_weight = def.Weight;
            shared.m_maxQuality = 1;
            shared.m_variants = 0;
            shared.m_value = 0;
            shared.m_teleportable = true;
            // Food stats are written, with eitr forced to 0, only for defs whose Food is above
            // zero. Other items keep the template's food fields.
            if (def.Food > 0)
            {
                shared.m_food = def.Food;
                shared.m_foodStamina = def.FoodStamina;
                shared.m_foodBurnTime = def.FoodBurnTime;
                shared.m_foodRegen = def.FoodRegen;
                shared.m_foodEitr = 0f;
            }
            // Points the item data at the clone itself rather than at the template it was copied
            // from.
            drop.m_itemData.m_dropPrefab = prefab;
            // Registered only after every field is set, so an exception above leaves no entry
            // behind.
            Built[def.Name] = prefab;
            Plugin.Debug("Built item " + def.Name + " from " + def.Template);
        }

        // The attach node takes the template's local spot, so the held model is lined up inside it.
        static void BuildAttach(GameObject prefab, GameObject model, Transform templateAttach, bool boatHook)
        {
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(prefab.transform, false);
            attach.transform.localPosition = templateAttach.localPosition;
            attach.transform.localRotation = templateAttach.localRotation;
            attach.transform.localScale = templateAttach.localScale;

            // A second copy of the model, separate from the visual, goes under attach. Colliders
            // are stripped from it and from all its children, inactive ones included.
            GameObject held = UnityEngine.Object.Instantiate(model, attach.transform, false);
            held.name = "held";
            foreach (Collider col in held.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
            // For the boat hook, Place aligns the model along the spear tip direction with the
            // handle pushed behind the hand. On success a back node is added and the bounding-box
            // fallback is skipped.
            if (boatHook)
            {
                if (BoatHookModel.Place(held.transform, BoatHookModel.SpearTipDir, -BoatHookModel.SpearTipDir * BoatHookModel.HandleBehindHand))
                {
                    BuildBoatHookBack(prefab, model, templateAttach);
                    return;
                }
                Plugin.Log.LogWarning("Boat hook model doesn't match its recorded geometry; using bounding-box alignment.");
            }

            // Fallback alignment: each box is measured in its own local space. If either the
            // template's attach or the held copy has no meshes, the held model stays unrotated at
            // the attach origin.
            Bounds target;
            if (!LocalBounds(templateAttach, out target))
            {
                return;
            }
            Bounds actual;
            if (!LocalBounds(held.transform, out actual))
            {
                return;
            }
            // Turns the held model's longest axis onto the template's, then shifts it so its
            // rotated centre lands on the template's centre. Example: held size (0.1, 2, 0.1) with
            // centre (0, 1, 0) against a target of (0.05, 0.05, 1.8) centred at (0, 0, 0.5)
            // rotates up onto forward, so the position becomes (0, 0, 0.5) - (0, 0, 1) = (0, 0,
            // -0.5).
            Vector3 targetLong = LongestAxis(target.size);
            Quaternion rot = Quaternion.FromToRotation(LongestAxis(actual.size), targetLong);
            held.transform.localRotation = rot;
            held.transform.localPosition = target.center - (rot * actual.center);
        }

        /// <summary>
        /// Builds attach_back with the same local transform as the template's attach and a fresh
        /// collider-free model copy, placed with a fixed 0.85 handle offset. If Place rejects the
        /// model the whole node is destroyed, which leaves only attach.
        /// </summary>
        static void BuildBoatHookBack(GameObject prefab, GameObject model, Transform templateAttach)
        {
            GameObject attach = new GameObject("attach_back");
            attach.transform.SetParent(prefab.transform, false);
            // Index 0 puts this node ahead of visual and attach among the prefab's children.
            attach.transform.SetSiblingIndex(0);
            attach.transform.localPosition = templateAttach.localPosition;
            attach.transform.localRotation = templateAttach.localRotation;
            attach.transform.localScale = templateAttach.localScale;

            GameObject held = UnityEngine.Object.Instantiate(model, attach.transform, false);
            held.name = "held";
            foreach (Collider col in held.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(col);
            }
            if (!BoatHookModel.Place(held.transform, BoatHookModel.SpearTipDir, -BoatHookModel.SpearTipDir * 0.85f))
            {
                UnityEngine.Object.DestroyImmediate(attach);
            }
        }

        /// <summary>
        /// Unions the eight corners of every mesh's own bounds after mapping them into root's local
        /// space. Inactive children count and null meshes are skipped; when no mesh is found it
        /// returns false with a default box.
        /// </summary>
        internal static bool LocalBounds(Transform root, out Bounds b)
        {
            b = new Bounds();
            MeshFilter[] filters = root.GetComponentsInChildren<MeshFilter>(true);
            bool any = false;
            foreach (MeshFilter mf in filters)
            {
                if (mf.sharedMesh == null)
                {
                    continue;
                }
                Bounds local = mf.sharedMesh.bounds;
                // Takes the mesh's corners from its own space into the root's local space.
                Matrix4x4 m = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 (binary 101) is
                    // the corner at +x, -y, +z.
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    // The first corner seeds the box. Starting from a default zero-size box would
                    // pull the origin into the result.
                    if (!any)
                    {
                        b = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(p);
                    }
                }
            }
            return any;
        }

        /// <summary>
        /// Ties go to the earlier axis: (1, 1, 0.5) gives right and (0.1, 2, 2) gives up. Only a z
        /// strictly longer than both x and y gives forward.
        /// </summary>
        internal static Vector3 LongestAxis(Vector3 size)
        {
            if (size.x >= size.y && size.x >= size.z)
            {
                return Vector3.right;
            }
            return size.y >= size.z ? Vector3.up : Vector3.forward;
        }

        /// <summary>
        /// Bare root for gear, parented under the inactive Holder and given a persistent ZNetView.
        /// </summary>
        static GameObject NewNetworkedRoot(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(Holder, false);
            prefab.AddComponent<ZNetView>().m_persistent = true;
            return prefab;
        }

        /// <summary>
        /// Instantiate copies the source's active state, so the visual is switched on explicitly
        /// after cloning.
        /// </summary>
        static GameObject AddVisual(GameObject root, string modelName, Vector3 placeholderSize)
        {
            GameObject model = ModAssets.Model(modelName, placeholderSize);
            GameObject visual = UnityEngine.Object.Instantiate(model, root.transform, false);
            visual.name = "visual";
            visual.SetActive(true);
            return visual;
        }

        /// <summary>
        /// Builds the root first, then the visual, then sets the layer across the whole tree, and
        /// adds the GearBase component last, once its children exist.
        /// </summary>
        static GameObject BuildGear<T>(string name, string model, Vector3 placeholderSize) where T : GearBase
        {
            GameObject prefab = NewNetworkedRoot(name);
            AddVisual(prefab, model, placeholderSize);
            Util.SetLayerRecursive(prefab, Util.GearLayer);
            prefab.AddComponent<T>();
            return prefab;
        }

        /// <summary>
        /// One child per fill model, all from the same placeholder size. Only fill0 starts active,
        /// and every fill loses its colliders, so the box collider added below is the only collider
        /// on the root and its children.
        /// </summary>
        static GameObject BuildFishBox()
        {
            GameObject prefab = NewNetworkedRoot(Ids.FishBoxGear);
            Vector3 placeholderSize = new Vector3(0.9f, 0.4f, 0.55f);
            for (int i = 0; i < Ids.FishBoxFillModels.Length; i++)
            {
                GameObject fill = UnityEngine.Object.Instantiate(ModAssets.Model(Ids.FishBoxFillModels[i], placeholderSize), prefab.transform, false);
                fill.name = "fill" + i;
                fill.SetActive(i == 0);
                foreach (Collider col in fill.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(col);
                }
            }
            BoxCollider collider = prefab.AddComponent<BoxCollider>();
            Bounds bounds;
            // The box fits around all fills, inactive ones included. Without meshes it falls back
            // to the placeholder box resting on the origin: centre y 0.2, so it spans 0 to 0.4.
            if (LocalBounds(prefab.transform, out bounds))
            {
                collider.center = bounds.center;
                collider.size = bounds.size;
            }
            else
            {
                collider.center = new Vector3(0f, placeholderSize.y * 0.5f, 0f);
                collider.size = placeholderSize;
            }
            Util.SetLayerRecursive(prefab, Util.GearLayer);
            // The Container sits on a child, so m_rootObjectOverride hands it the root's ZNetView.
            // Its 5 by 3 grid gives fifteen slots.
            GameObject box = new GameObject("storage");
            box.transform.SetParent(prefab.transform, false);
            Container container = box.AddComponent<Container>();
            container.m_name = "Fish box";
            container.m_width = 5;
            container.m_height = 3;
            container.m_rootObjectOverride = prefab.GetComponent<ZNetView>();
            // The background and the open and close effects are borrowed from the vanilla wooden
            // chest when it is found; otherwise they keep their defaults.
            Container template = Util.VanillaComponent<Container>("piece_chest_wood");
            if (template != null)
            {
                container.m_bkg = template.m_bkg;
                container.m_openEffects = template.m_openEffects;
                container.m_closeEffects = template.m_closeEffects;
            }
            prefab.AddComponent<FishBoxGear>();
            return prefab;
        }

        /// <summary>
        /// The model sits under a plain visual node, so its own local rotation and offset can
        /// change while visual stays at identity.
        /// </summary>
        static GameObject BuildBoatHookGear()
        {
            GameObject prefab = NewNetworkedRoot(Ids.BoatHookGear);
            GameObject visual = new GameObject("visual");
            visual.transform.SetParent(prefab.transform, false);
            GameObject model = UnityEngine.Object.Instantiate(ModAssets.Model("Model_BoatHook", new Vector3(0.05f, 0.05f, 2.2f)), visual.transform, false);
            model.name = "model";
            model.SetActive(true);
            Bounds b;
            // Bounds are measured only when Place fails, and then the longest axis is turned to
            // forward. If both fail, the model keeps its own orientation.
            if (!BoatHookModel.Place(model.transform, Vector3.forward, Vector3.zero) && LocalBounds(model.transform, out b))
            {
                model.transform.localRotation = Quaternion.FromToRotation(LongestAxis(b.size), Vector3.forward);
            }
            Bounds standing;
            // Measured in visual's space, the same space as the model's local position.
            // Subtracting centre x and z and min y rests the hook on y = 0 over the origin: bounds
            // centred at (0.1, 0.9, 0) with min y -0.2 move the model by (-0.1, 0.2, 0).
            if (LocalBounds(visual.transform, out standing))
            {
                model.transform.localPosition -= new Vector3(standing.center.x, standing.min.y, standing.center.z);
            }
            Util.SetLayerRecursive(prefab, Util.GearLayer);
            prefab.AddComponent<BoatHookGear>();
            return prefab;
        }

        static GameObject BuildPrepTable()
        {
            // The vanilla table is preferred as the template, with the workbench as the fallback.
            // If the template, the workbench station, Wood or Flint is missing, the method returns
            // null, Add drops it, and the next EnsureBuilt tries again.
            GameObject template = Util.Vanilla("piece_table") ?? Util.Vanilla("piece_workbench");
            CraftingStation bench = Util.VanillaComponent<CraftingStation>("piece_workbench");
            GameObject wood = Util.Vanilla("Wood");
            GameObject flint = Util.Vanilla("Flint");
            if (template == null || bench == null || wood == null || flint == null)
            {
                return null;
            }
            GameObject prefab = UnityEngine.Object.Instantiate(template, Holder, false);
            prefab.name = Ids.PrepTable;
            // Every CraftingStation copied from the template, children included, is removed, and
            // PrepTable is added in their place.
            foreach (CraftingStation copied in prefab.GetComponentsInChildren<CraftingStation>(true))
            {
                UnityEngine.Object.DestroyImmediate(copied);
            }
            prefab.AddComponent<PrepTable>();
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = "Preparation table";
            piece.m_description = "Gut and clean whole fish into fillets, and crack crabs for their claws.";
            piece.m_category = Piece.PieceCategory.Crafting;
            // The vanilla workbench station is set as the one this piece needs. The piece costs 8
            // Wood and 2 Flint, both marked for recovery.
            piece.m_craftingStation = bench;
            piece.m_resources = new Piece.Requirement[]
            {
                new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 8, m_recover = true },
                new Piece.Requirement { m_resItem = flint.GetComponent<ItemDrop>(), m_amount = 2, m_recover = true }
            };
            return prefab;
        }
    }
}
