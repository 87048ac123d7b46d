/*
 * Adds a summonable, tamed Surtling and a forge-crafted staff that raises it, built by cloning
 * existing prefabs once they are available. Awake binds the hand-model config, applies the Harmony
 * patches and subscribes to prefab and item events. AddContent then clones the Surtling into the
 * companion and the Dead Raiser into the staff, whose attack projectile is swapped for
 * SurtlingSpawnProjectile. Firing the staff unsummons the caster's earlier companion, finds a free
 * spot in front of them and spawns a new one whose level follows the staff quality. A postfix on
 * Piece.Requirement.GetAmount gives the staff recipe its per-quality costs from StaffCosts.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SurtlingCompanion
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    internal class SurtlingCompanionPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance, so UnpatchSelf in OnDestroy removes only the patches
        /// applied by this plugin.
        /// </summary>
        public const string PluginGUID = "peldalix.SurtlingCompanion";
        public const string PluginName = "Surtling Companion";
        public const string PluginVersion = "0.1.1";

        /// <summary>
        /// Public because SurtlingSpawnProjectile looks this name up in ZNetScene and compares it
        /// with the prefab names of live characters.
        /// </summary>
        public const string CompanionPrefabName = "SurtlingCompanion";
        private const string CompanionName = "Surtling Companion";

        private const string StaffPrefabName = "StaffSurtlingCompanion";
        private const string SpawnProjectilePrefabName = "SurtlingCompanion_spawn";

        // Crafting and upgrade cost per staff quality.
        private static readonly Dictionary<string, int[]> StaffCosts = new Dictionary<string, int[]>
        {
            { "SurtlingCore", new[] { 5, 7, 10 } },
            { "Wisp", new[] { 1, 2, 3 } }
        };

        // Trophy model replacing the small Dead Raiser orb in the hand.
        private static ConfigEntry<Vector3> handTrophyOffset;
        private static ConfigEntry<Vector3> handTrophyRotation;
        private static ConfigEntry<float> handTrophyScale;

        /// <summary>
        /// Created with the plugin GUID as its id; PatchAll and UnpatchSelf both work through this
        /// instance.
        /// </summary>
        private readonly Harmony harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            // The config entries must be bound here, before AddContent runs, because
            // ReplaceHandModelWithTrophy reads their values when it builds the staff prefab.
            handTrophyOffset = Config.Bind("Hand trophy (restart to apply)", "Offset", new Vector3(0f, 0.12f, 0f),
                "Position of the trophy relative to the hand.");
            handTrophyRotation = Config.Bind("Hand trophy (restart to apply)", "Rotation", new Vector3(270f, 90f, 180f),
                "Rotation of the trophy in degrees (x, y, z).");
            handTrophyScale = Config.Bind("Hand trophy (restart to apply)", "Scale", 1f,
                "Size of the trophy in the hand.");

            // Picks up RequirementAmountPatch through its HarmonyPatch attribute.
            harmony.PatchAll();
            PrefabManager.OnVanillaPrefabsAvailable += AddContent;
            // The recipe lookup is rebuilt whenever items are registered, so the requirement
            // objects it holds belong to the current ObjectDB.
            ItemManager.OnItemsRegistered += RequirementAmountPatch.RegisterStaffRecipe;
            Jotunn.Logger.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        private void OnDestroy()
        {
            harmony.UnpatchSelf();
        }

        private void AddContent()
        {
            // Unsubscribing first means the prefabs are cloned and registered only once, even if
            // the event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddContent;

            // Both clone sources are required; if either is missing, neither the companion nor the
            // staff is added.
            if (!PrefabManager.Instance.GetPrefab("Surtling") || !PrefabManager.Instance.GetPrefab("StaffSkeleton"))
            {
                Jotunn.Logger.LogError("Vanilla Surtling or Dead Raiser prefab not found, companion disabled");
                return;
            }

            AddCompanion();
            AddStaff();
        }

        private static void AddCompanion()
        {
            GameObject companion = PrefabManager.Instance.CreateClonedPrefab(CompanionPrefabName, "Surtling");
            companion.GetComponent<Character>().m_name = CompanionName;

            CharacterDrop drops = companion.GetComponent<CharacterDrop>() ?? companion.AddComponent<CharacterDrop>();
            // Replaces whatever drops the cloned Surtling had with exactly one core and one coal.
            drops.m_drops = new List<CharacterDrop.Drop>
            {
                FixedDrop("SurtlingCore"),
                FixedDrop("Coal")
            };

            Tameable tameable = companion.GetComponent<Tameable>() ?? companion.AddComponent<Tameable>();
            tameable.m_startsTamed = true;
            tameable.m_commandable = true;
            tameable.m_randomStartingName = new List<string> { "Surtur" };

            // Pet and tamed effects are borrowed from the wolf; without a Wolf prefab the cloned
            // values stay as they were.
            Tameable wolf = PrefabManager.Instance.GetPrefab("Wolf")?.GetComponent<Tameable>();
            if (wolf)
            {
                tameable.m_petEffect = wolf.m_petEffect;
                tameable.m_tamedEffect = wolf.m_tamedEffect;
            }

            // Unsummon distance, logout timeout and unsummon effect are taken from Skeleton Friendly.
            Tameable skeletonFriend = PrefabManager.Instance.GetPrefab("Skeleton_Friendly")?.GetComponent<Tameable>();
            if (skeletonFriend)
            {
                tameable.m_unsummonDistance = skeletonFriend.m_unsummonDistance;
                tameable.m_unsummonOnOwnerLogoutSeconds = skeletonFriend.m_unsummonOnOwnerLogoutSeconds;
                tameable.m_unSummonEffect = skeletonFriend.m_unSummonEffect;
            }

            PrefabManager.Instance.AddPrefab(companion);
        }

        /// <summary>
        /// Builds a drop of exactly one item at full chance, not raised by the creature's level. An
        /// unknown item name leaves m_prefab null.
        /// </summary>
        private static CharacterDrop.Drop FixedDrop(string itemName)
        {
            return new CharacterDrop.Drop
            {
                m_prefab = PrefabManager.Instance.GetPrefab(itemName),
                m_amountMin = 1,
                m_amountMax = 1,
                m_chance = 1f,
                m_levelMultiplier = false,
                m_dontScale = true
            };
        }

        private static void AddStaff()
        {
            GameObject staff = PrefabManager.Instance.CreateClonedPrefab(StaffPrefabName, "StaffSkeleton");

            ItemDrop.ItemData.SharedData item = staff.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Three qualities match the three entries of each StaffCosts array, which the
            // GetAmount postfix indexes by quality.
            item.m_maxQuality = 3;

            // Removes the eitr cost of the cloned Dead Raiser attack and charges stamina instead.
            item.m_attack.m_attackEitr = 0f;
            item.m_attack.m_attackStamina = 50f;

            // Done before the item is registered so the registered prefab already carries the
            // trophy model.
            ReplaceHandModelWithTrophy(staff);

            // Its own spawn projectile, taking over the effects of the vanilla SpawnAbility.
            GameObject projectile =
                PrefabManager.Instance.CreateClonedPrefab(SpawnProjectilePrefabName, item.m_attack.m_attackProjectile);
            // The vanilla SpawnAbility is copied for its effects and then removed, so Setup in
            // SurtlingSpawnProjectile is the only spawn logic on the projectile.
            SpawnAbility vanillaSpawn = projectile.GetComponent<SpawnAbility>();
            SurtlingSpawnProjectile spawn = projectile.AddComponent<SurtlingSpawnProjectile>();
            if (vanillaSpawn)
            {
                spawn.m_preSpawnEffects = vanillaSpawn.m_preSpawnEffects;
                spawn.m_spawnEffects = vanillaSpawn.m_spawnEffects;
                Object.DestroyImmediate(vanillaSpawn);
            }
            PrefabManager.Instance.AddPrefab(projectile);
            // From here on, the staff's attack fires the new projectile instead of the Dead
            // Raiser's.
            item.m_attack.m_attackProjectile = projectile;

            ItemConfig config = new ItemConfig
            {
                Name = "Surtling Raiser",
                Description = "Summons a tamed Surtling that follows you and fights by your side. " +
                              "Costs 50 stamina and a sacrifice of health, like the Dead Raiser. " +
                              "Upgrade it at the forge to summon starred Surtlings.",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1
            };
            // Only the first two entries are passed in: the quality 1 amount and the per-level
            // amount. For SurtlingCore that is 5 and 7; the upgrade costs themselves, 7 and 10,
            // come from RequirementAmountPatch.
            foreach (KeyValuePair<string, int[]> cost in StaffCosts)
            {
                config.AddRequirement(new RequirementConfig(cost.Key, cost.Value[0], cost.Value[1], true));
            }

            // The staff reuses the Surtling trophy's inventory icon when it is available.
            Sprite icon = PrefabManager.Instance.GetPrefab("TrophySurtling")?.GetComponent<ItemDrop>().m_itemData.GetIcon();
            if (icon)
            {
                config.Icon = icon;
            }

            ItemManager.Instance.AddItem(new CustomItem(staff, false, config));
        }

        // The in-hand model is a copy of the trophy's visible parts (colliders, rigidbodies and scripts stripped),
        // mounted on a fresh attach in place of the Dead Raiser's.
        private static void ReplaceHandModelWithTrophy(GameObject staff)
        {
            GameObject trophy = PrefabManager.Instance.GetPrefab("TrophySurtling");
            Transform attach = staff.transform.Find("attach");
            if (!trophy || !attach)
            {
                Jotunn.Logger.LogWarning("Could not swap the Surtling Raiser hand model, keeping the Dead Raiser model");
                return;
            }

            // The fresh attach copies the old one's local position and rotation; destroying the
            // old attach also removes the Dead Raiser orb beneath it.
            GameObject newAttach = new GameObject("attach");
            newAttach.transform.SetParent(staff.transform, false);
            newAttach.transform.localPosition = attach.localPosition;
            newAttach.transform.localRotation = attach.localRotation;
            Object.DestroyImmediate(attach.gameObject);

            // Placement transform: offset, rotation and scale from the config.
            GameObject placement = new GameObject("trophy");
            placement.transform.SetParent(newAttach.transform, false);
            placement.transform.localPosition = handTrophyOffset.Value;
            placement.transform.localEulerAngles = handTrophyRotation.Value;
            // A single config value scales all three axes equally.
            placement.transform.localScale = Vector3.one * handTrophyScale.Value;

            // Fit transform: scaled and centered by FitToHand.
            Transform fit = new GameObject("fit").transform;
            fit.SetParent(placement.transform, false);

            // Only top-level trophy children with a renderer somewhere below them are copied. The
            // original name is restored to drop Unity's "(Clone)" suffix.
            foreach (Transform piece in trophy.transform)
            {
                if (piece.GetComponentInChildren<Renderer>(true))
                {
                    Object.Instantiate(piece.gameObject, fit, false).name = piece.name;
                }
            }

            // The search includes inactive objects. Transforms, mesh filters and renderers are
            // kept, so the copy is purely visual.
            foreach (Component component in fit.GetComponentsInChildren<Component>(true))
            {
                if (component is Collider || component is Rigidbody || component is MonoBehaviour)
                {
                    Object.DestroyImmediate(component);
                }
            }

            FitToHand(fit);
        }

        // Computes the trophy bounds in the fit transform's space, scales it so the largest side is 0.35, and
        // centers it on the placement point.
        private static void FitToHand(Transform fit)
        {
            // Measured while fit still has its default scale and position, so fit space equals
            // placement space before the result is applied.
            Matrix4x4 toFit = fit.worldToLocalMatrix;
            Bounds? bounds = null;
            foreach (MeshFilter meshFilter in fit.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!meshFilter.sharedMesh)
                {
                    continue;
                }
                Bounds local = meshFilter.sharedMesh.bounds;
                // Maps each mesh's own space into fit space in one matrix.
                Matrix4x4 meshToFit = toFit * meshFilter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The low three bits of i pick minus or plus extents per axis; for i = 5,
                    // binary 101 gives (1, -1, 1) and the corner center + (ex, -ey, ez).
                    // Transforming all eight corners keeps the box correct under rotated pieces.
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1) * 2f - Vector3.one);
                    Vector3 point = meshToFit.MultiplyPoint3x4(corner);
                    // Bounds is a struct, so it is copied out, grown and stored back. Starting
                    // from the first corner rather than a zero box keeps the origin from being
                    // included.
                    if (bounds.HasValue)
                    {
                        Bounds b = bounds.Value;
                        b.Encapsulate(point);
                        bounds = b;
                    }
                    else
                    {
                        bounds = new Bounds(point, Vector3.zero);
                    }
                }
            }
            if (!bounds.HasValue)
            {
                Jotunn.Logger.LogWarning("Surtling trophy has no meshes to fit, hand model left unscaled");
                return;
            }
            Vector3 size = bounds.Value.size;
            float maxSide = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // Worked example: a largest side of 0.7 gives scale 0.5, and a center at (0, 0.2, 0)
            // gives localPosition (0, -0.1, 0), placing the trophy's center on the placement
            // point. A zero-size box leaves scale at 1.
            float scale = maxSide > 0f ? 0.35f / maxSide : 1f;
            fit.localScale = Vector3.one * scale;
            fit.localPosition = -bounds.Value.center * scale;
            Jotunn.Logger.LogInfo($"Hand trophy fitted: size {size}, center {bounds.Value.center}, scale {scale}");
        }

        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        internal static class RequirementAmountPatch
        {
            /// <summary>
            /// Keyed by the staff recipe's own requirement objects, so other recipes using cores or
            /// wisps keep their normal amounts.
            /// </summary>
            private static readonly Dictionary<Piece.Requirement, int[]> Amounts = new Dictionary<Piece.Requirement, int[]>();

            // Resources of the staff recipe are matched to StaffCosts by prefab name.
            public static void RegisterStaffRecipe()
            {
                // Cleared first so repeated registrations leave no entries from an earlier
                // ObjectDB.
                Amounts.Clear();
                GameObject staff = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(StaffPrefabName) : null;
                Recipe recipe = staff ? ObjectDB.instance.GetRecipe(staff.GetComponent<ItemDrop>().m_itemData) : null;
                if (!recipe)
                {
                    return;
                }
                foreach (Piece.Requirement requirement in recipe.m_resources)
                {
                    // The resource item's name is its prefab name, which is what the StaffCosts
                    // keys hold.
                    if (requirement.m_resItem && StaffCosts.TryGetValue(requirement.m_resItem.name, out int[] amounts))
                    {
                        Amounts[requirement] = amounts;
                    }
                }
            }

            private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                if (Amounts.TryGetValue(__instance, out int[] amounts))
                {
                    // Quality is clamped into 1..3 before indexing: quality 0 or 1 gives 5 cores,
                    // 2 gives 7, and anything above 3 still gives 10.
                    __result = amounts[Mathf.Clamp(qualityLevel, 1, amounts.Length) - 1];
                }
            }
        }
    }

    // The staff projectile: unsummons the player's existing companion and raises a new one in front of them.
    public class SurtlingSpawnProjectile : MonoBehaviour, IProjectile
    {
        // Distances in front of the owner tried in turn for the spawn point.
        private static readonly float[] SpawnDistances = { 2.5f, 2f, 1.5f };

        // ZDO key holding the id of the player who raised the companion.
        private static readonly int SummonerKey = "SurtlingCompanion_summoner".GetStableHashCode();

        /// <summary>
        /// Filled from the vanilla SpawnAbility in AddStaff; both lists are played at the spawn
        /// point.
        /// </summary>
        public EffectList m_preSpawnEffects = new EffectList();
        public EffectList m_spawnEffects = new EffectList();

        /// <summary>
        /// All the work happens in this one call and the object then destroys itself, so nothing
        /// actually flies. A non-player owner or a missing companion prefab spawns nothing.
        /// </summary>
        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item,
            ItemDrop.ItemData ammo)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(SurtlingCompanionPlugin.CompanionPrefabName);
            if (prefab)
            {
                if (owner is Player player)
                {
                    // Runs before the new companion is tagged, so only older companions of this
                    // player are unsummoned.
                    UnsummonExisting(player.GetPlayerID());

                    Vector3 spawnPoint = FindSpawnPoint(owner, prefab.GetComponent<CapsuleCollider>());
                    m_preSpawnEffects.Create(spawnPoint, Quaternion.identity);
                    GameObject companion = Instantiate(prefab, spawnPoint, owner.transform.rotation);
                    // Staff quality becomes creature level: quality 3 spawns a level 3 Surtling.
                    // Level 1 is left as spawned.
                    int quality = item != null ? Mathf.Max(1, item.m_quality) : 1;
                    if (quality > 1)
                    {
                        companion.GetComponent<Character>().SetLevel(quality);
                    }
                    // This tag is what UnsummonExisting matches on the next cast.
                    companion.GetComponent<ZNetView>().GetZDO().Set(SummonerKey, player.GetPlayerID());
                    Tameable tameable = companion.GetComponent<Tameable>();
                    if (tameable)
                    {
                        // Commands the new companion on the caster's behalf right away, so it
                        // starts out following them.
                        tameable.Command(player, false);
                    }
                    m_spawnEffects.Create(spawnPoint, Quaternion.identity);
                }
            }
            Destroy(gameObject);
        }

        // The first spot with nothing solid between the owner's chest and it, ground up to 3 m below it, and free
        // space for the capsule there. If none of the distances work out, the owner's own position is used.
        private static Vector3 FindSpawnPoint(Character owner, CapsuleCollider capsule)
        {
            // Terrain layers are used for line of sight and ground; the capsule check also counts
            // characters as blockers.
            int terrain = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            int blockers = terrain | LayerMask.GetMask("character", "character_net", "character_noenv");
            // A 25% margin around the companion's collider; 0.6 and 1.5 are used when it has none.
            float radius = capsule ? capsule.radius * 1.25f : 0.6f;
            float height = capsule ? Mathf.Max(capsule.height * 1.25f, radius * 2f) : 1.5f;

            Vector3 forward = owner.transform.forward;
            forward.y = 0f;
            // The forward direction is flattened; when it is near vertical, the world forward axis
            // is used instead.
            forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            Vector3 chest = owner.transform.position + Vector3.up;

            foreach (float distance in SpawnDistances)
            {
                // Candidates sit at chest height, so the downward ray searches up to about 2 m
                // below the owner's feet.
                Vector3 candidate = chest + forward * distance;
                if (!Physics.Linecast(chest, candidate, terrain)
                    && Physics.Raycast(candidate, Vector3.down, out RaycastHit ground, 3f, terrain))
                {
                    // Example with radius 0.5 and height 1.5: the capsule runs from 0.55 to 1.0
                    // above the ground, starting just clear of the surface.
                    Vector3 feet = ground.point + Vector3.up * (radius + 0.05f);
                    Vector3 head = ground.point + Vector3.up * (height - radius);
                    if (!Physics.CheckCapsule(feet, head, radius, blockers))
                    {
                        // Returns the ground hit rather than the chest-height candidate, so the
                        // companion spawns standing on the ground.
                        return ground.point;
                    }
                }
            }
            return owner.transform.position;
        }

        // Unsummons every companion raised by this player, so only one is out at a time.
        private static void UnsummonExisting(long playerID)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                ZNetView view = character.GetComponent<ZNetView>();
                // Skips characters without a valid network view and any that are not this
                // companion prefab.
                if (!view || !view.IsValid() || Utils.GetPrefabName(character.gameObject) != SurtlingCompanionPlugin.CompanionPrefabName)
                {
                    continue;
                }
                // Companions that lack the tag read as 0 and only match a player id equal to 0.
                if (view.GetZDO().GetLong(SummonerKey, 0L) == playerID)
                {
                    character.GetComponent<Tameable>()?.UnSummon();
                }
            }
        }

        /// <summary>
        /// The spawn projectile adds no tooltip text.
        /// </summary>
        public string GetTooltipString(int itemQuality) => "";
    }
}
