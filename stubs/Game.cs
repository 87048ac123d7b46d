// Stand-in for the game: the classes that the mod calls, and GameHost: a new game with the vanilla prefabs that the
// mod looks up, Jotunn's events in the game's order, players, and the end of a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    internal static readonly List<Character> s_characters = [];
    public string m_name;
    private int m_level = 1;
    private bool m_tamed;

    protected void Awake() => s_characters.Add(this);
    protected void OnDestroy() => s_characters.Remove(this);
    public static List<Character> GetAllCharacters() => s_characters;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
}

public class Player : Character
{
    internal long m_playerID;

    public long GetPlayerID() => m_playerID;
}

public class MonsterAI : MonoBehaviour
{
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject target) => m_follow = target;
}

public class Tameable : MonoBehaviour
{
    public bool m_startsTamed;
    public bool m_commandable;
    public List<string> m_randomStartingName;
    public EffectList m_petEffect = new();
    public EffectList m_tamedEffect = new();
    public EffectList m_unSummonEffect = new();
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;

    private void Awake() => GetComponent<Character>().SetTamed(m_startsTamed);
    /// <summary>
    /// The message argument is ignored and the user always becomes the follow target, while the
    /// game's Command stops the following when a target is already set.
    /// </summary>
    public void Command(Player user, bool message) => GetComponent<MonsterAI>().SetFollowTarget(user.gameObject);

    public void UnSummon()
    {
        m_unSummonEffect.Create(transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = [];

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin;
        public int m_amountMax;
        public float m_chance;
        public bool m_levelMultiplier;
        public bool m_dontScale;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public int m_quality = 1;
        public SharedData m_shared = new();

        /// <summary>
        /// Always the first icon; the game picks the icon by the item's variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons[0];

        [Serializable]
        public class SharedData
        {
            public string m_name;
            public string m_description;
            public int m_maxQuality = 1;
            public Sprite[] m_icons;
            public Attack m_attack = new();
        }
    }
}

[Serializable]
public class Attack
{
    public float m_attackStamina;
    public float m_attackEitr;
    public GameObject m_attackProjectile;

    // As the game fires it: from the owner's chest.
    public GameObject Fire(Character owner, ItemDrop.ItemData weapon)
    {
        Transform from = owner.transform;
        GameObject projectile = Object.Instantiate(m_attackProjectile, from.position + Vector3.up, from.rotation);
        projectile.GetComponent<IProjectile>().Setup(owner, from.forward, 0f, new HitData(), weapon, null);
        return projectile;
    }
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class HitData
{
}

public class SpawnAbility : MonoBehaviour
{
    public EffectList m_preSpawnEffects = new();
    public EffectList m_spawnEffects = new();
}

public class LightFlicker : MonoBehaviour
{
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = [];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        Array.ConvertAll(m_effectPrefabs, effect => Object.Instantiate(effect.m_prefab, basePos, baseRot));

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly Dictionary<int, long> m_longs = [];

    public void Set(int hash, long value) => m_longs[hash] = value;
    public long GetLong(int hash, long defaultValue) => m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = [];

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class ObjectDB : Object
{
    public static ObjectDB instance;
    public List<GameObject> m_items = [];
    public List<Recipe> m_recipes = [];

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.Find(recipe => recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel;
    public Piece.Requirement[] m_resources;
}

public class CraftingStation : MonoBehaviour
{
}

public class Piece
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Split('(')[0];
}

public static class StringExtensionMethods
{
    /// <summary>
    /// Not the game's hash function, so these values differ from the hashes the game stores and
    /// compares.
    /// </summary>
    public static int GetStableHashCode(this string str) => str.Aggregate(17, (hash, c) => unchecked(hash * 31 + c));
}

public static class GameHost
{
    private static Transform s_vanilla;

    public static void Start()
    {
        GameObject.s_all.Clear();
        Character.s_characters.Clear();
        (ZNetScene.instance, ObjectDB.instance) = (new(), new());
        s_vanilla = new GameObject("vanilla") { activeSelf = false }.transform;
        Box("ground", "terrain", Vector3.down * 0.5f, new Vector3(200f, 1f, 200f));
        Prefab("forge").AddComponent<CraftingStation>();
        Item("Wisp");
        ObjectDB.instance.m_recipes.Add(new Recipe { m_item = Item("Lantern"), m_resources = [new Piece.Requirement { m_resItem = Item("SurtlingCore") }] });

        // Pieces of other sizes and offsets: the socket has no renderer, the body a collider and a rigidbody.
        Transform trophy = Item("TrophySurtling").transform;
        Piece(trophy, "body", Vector3.up * 0.1f, 1f, new Vector3(0.6f, 0.5f, 0.4f), Vector3.up * 0.2f, typeof(BoxCollider), typeof(Rigidbody));
        Piece(trophy, "flame", new Vector3(0.1f, 0.5f, 0.05f), 0.5f, new Vector3(0.4f, 1.2f, 0.4f), default, typeof(LightFlicker));
        new GameObject("socket").transform.SetParent(trophy, false);

        SpawnAbility spawn = Prefab("staff_skeleton_spawn").AddComponent<SpawnAbility>();
        (spawn.m_preSpawnEffects, spawn.m_spawnEffects) = (Effect("vfx_prespawn"), Effect("vfx_spawn"));
        ItemDrop staff = Item("StaffSkeleton");
        staff.m_itemData.m_shared.m_maxQuality = 4;
        staff.m_itemData.m_shared.m_attack = new Attack { m_attackStamina = 10f, m_attackEitr = 60f, m_attackProjectile = spawn.gameObject };
        Transform attach = new GameObject("attach").transform;
        attach.SetParent(staff.transform, false);
        Piece(attach, "orb", default, 1f, Vector3.one * 0.1f, default);

        GameObject surtling = Body(Prefab("Surtling"), 1.2f);
        surtling.AddComponent<Character>().m_name = "$enemy_surtling";
        surtling.AddComponent<ZNetView>();
        surtling.AddComponent<MonsterAI>();
        surtling.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Item("Coal").gameObject, m_amountMax = 3 });
        Tameable wolf = Prefab("Wolf").AddComponent<Tameable>();
        (wolf.m_petEffect, wolf.m_tamedEffect) = (Effect("fx_wolf_pet"), Effect("fx_wolf_tamed"));
        Tameable skeleton = Prefab("Skeleton_Friendly").AddComponent<Tameable>();
        (skeleton.m_unsummonDistance, skeleton.m_unsummonOnOwnerLogoutSeconds, skeleton.m_unSummonEffect) = (50f, 3f, Effect("vfx_unsummon"));
    }

    // ZNetScene and ObjectDB wake.
    public static void EnterWorld()
    {
        PrefabManager.RaiseVanillaPrefabsAvailable();
        ItemManager.RaiseItemsRegistered();
    }

    public static void EndFrame() => Object.EndFrame();

    public static Player SpawnPlayer(long playerID, Vector3 position)
    {
        GameObject obj = Body(new GameObject("Player"), 1.8f);
        obj.transform.localPosition = position;
        Player player = obj.AddComponent<Player>();
        player.m_playerID = playerID;
        return player;
    }

    public static GameObject Box(string name, string layer, Vector3 position, Vector3 size)
    {
        GameObject box = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        box.transform.localPosition = position;
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    private static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(s_vanilla, false);
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    private static ItemDrop Item(string name)
    {
        ItemDrop item = Prefab(name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_icons = [new Sprite()];
        ObjectDB.instance.m_items.Add(item.gameObject);
        return item;
    }

    private static void Piece(Transform parent, string name, Vector3 position, float scale, Vector3 size, Vector3 center, params Type[] components)
    {
        GameObject piece = new GameObject(name);
        piece.transform.SetParent(parent, false);
        (piece.transform.localPosition, piece.transform.localScale) = (position, Vector3.one * scale);
        piece.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(center, size) };
        piece.AddComponent<Renderer>();
        Array.ForEach(components, type => piece.AddComponent(type));
    }

    private static GameObject Body(GameObject obj, float height)
    {
        CapsuleCollider body = obj.AddComponent<CapsuleCollider>();
        (obj.layer, body.center, body.radius, body.height) = (LayerMask.NameToLayer("character"), Vector3.up * (height / 2f), 0.4f, height);
        return obj;
    }

    private static EffectList Effect(string name) => new() { m_effectPrefabs = [new EffectList.EffectData { m_prefab = Prefab(name) }] };
}
