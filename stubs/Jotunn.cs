// Stand-in for Jotunn: PrefabManager and ItemManager put prefabs, items and recipes into ZNetScene and ObjectDB.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogInfo(object data) => Console.WriteLine($"[Info] {data}");
        public static void LogWarning(object data) => Console.WriteLine($"[Warning] {data}");
        public static void LogError(object data) => Console.WriteLine($"[Error] {data}");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced
    }

    public enum VersionStrictness
    {
        None
    }

    public class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) : Attribute;
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Forge = "forge";
    }

    public record RequirementConfig(string Item, int Amount, int AmountPerLevel, bool Recover);

    public class ItemConfig
    {
        internal readonly List<RequirementConfig> Requirements = [];

        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public Sprite Icon { get; set; }

        public void AddRequirement(RequirementConfig requirementConfig) => Requirements.Add(requirementConfig);
    }
}

namespace Jotunn.Entities
{
    public record CustomItem(GameObject ItemPrefab, bool FixReference, ItemConfig ItemConfig);
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        // Clones sleep in an inactive container, as prefabs do.
        private readonly Transform m_container = new GameObject("PrefabContainer") { activeSelf = false }.transform;

        public static event Action OnVanillaPrefabsAvailable;

        public static PrefabManager Instance { get; } = new();

        /// <summary>
        /// Looks only in ZNetScene; Jotunn's GetPrefab also searches its own registered prefabs and
        /// a cache of game assets.
        /// </summary>
        public GameObject GetPrefab(string name) => ZNetScene.instance.GetPrefab(name);
        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));
        public void AddPrefab(GameObject prefab) => ZNetScene.instance.m_prefabs.Add(prefab);
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            GameObject clone = UnityEngine.Object.Instantiate(prefab, m_container, false);
            clone.name = name;
            return clone;
        }
    }

    public class ItemManager
    {
        public static event Action OnItemsRegistered;

        public static ItemManager Instance { get; } = new();

        internal static void RaiseItemsRegistered() => OnItemsRegistered?.Invoke();

        // The item, with its config applied, and its recipe go into ObjectDB.
        public void AddItem(CustomItem customItem)
        {
            (GameObject prefab, _, ItemConfig config) = customItem;
            // Item and recipe go in at once, a missing station or requirement item throws, and
            // Recover and FixReference are ignored; Jotunn adds custom items when ObjectDB loads
            // and returns whether it took the item.
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            (item.m_itemData.m_shared.m_name, item.m_itemData.m_shared.m_description) = (config.Name, config.Description);
            if (config.Icon)
            {
                item.m_itemData.m_shared.m_icons = [config.Icon];
            }
            ZNetScene.instance.m_prefabs.Add(prefab);
            ObjectDB.instance.m_items.Add(prefab);
            ObjectDB.instance.m_recipes.Add(new Recipe
            {
                m_item = item,
                m_craftingStation = ZNetScene.instance.GetPrefab(config.CraftingStation).GetComponent<CraftingStation>(),
                m_minStationLevel = config.MinStationLevel,
                m_resources = config.Requirements.ConvertAll(requirement => new Piece.Requirement
                {
                    m_resItem = ZNetScene.instance.GetPrefab(requirement.Item).GetComponent<ItemDrop>(),
                    m_amount = requirement.Amount,
                    m_amountPerLevel = requirement.AmountPerLevel
                }).ToArray()
            });
        }
    }
}
