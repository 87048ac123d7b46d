/*
 * Exercises the Surtling Companion plug-in against a hosted game. Each test gets a fresh working
 * folder and console log, can strip vanilla prefabs first, then loads the plug-in DLL through the
 * Chainloader and enters a world. The checks then read prefabs, recipes, the written config file
 * and the captured log, or fire the staff's attack and inspect the characters it leaves behind.
 * Companions are matched to their caster through a long stored in each character's ZDO under a
 * hashed key, so ownership is checked by player ID rather than by name.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SurtlingCompanion;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The game's state and the patches are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts a new game in a folder of its own and loads the plug-in as the example does.
public class SurtlingCompanionTests : IDisposable
{
    /// <summary>
    /// Captures everything written to the console, including the plug-in's log lines, for the
    /// Contains checks on log.ToString().
    /// </summary>
    private readonly StringWriter log = new();
    private BaseUnityPlugin plugin;

    public SurtlingCompanionTests()
    {
        // The config file lives under a relative BepInEx/config path, so a fresh folder per test
        // means each load starts from defaults unless the test writes the file first.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory("BepInEx/config");
        Console.SetOut(log);
        GameHost.Start();
    }

    /// <summary>
    /// Removes the plug-in at once so its GetAmount postfix does not carry into the next test, as
    /// the destroy test shows for recipe amounts.
    /// </summary>
    public void Dispose() => Object.DestroyImmediate(plugin);

    private void Load(params string[] missing)
    {
        // Prefabs are removed before the plug-in loads, so it sees the game as if those vanilla
        // assets never existed; with no arguments nothing is removed.
        ZNetScene.instance.m_prefabs.RemoveAll(prefab => missing.Contains(prefab.name));
        plugin = Chainloader.LoadPlugin(AppContext.BaseDirectory + "SurtlingCompanion.dll");
        GameHost.EnterWorld();
    }

    private static T Get<T>(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<T>();
    private static ItemDrop.ItemData.SharedData Staff(string name = "StaffSurtlingCompanion") => Get<ItemDrop>(name).m_itemData.m_shared;
    /// <summary>
    /// The lookup uses an item whose shared data is the staff's, so it finds the recipe that crafts
    /// the staff.
    /// </summary>
    private static Recipe Recipe() => ObjectDB.instance.GetRecipe(new ItemDrop.ItemData { m_shared = Staff() });
    /// <summary>
    /// One amount per requirement in recipe order, e.g. quality 2 gives [7, 2].
    /// </summary>
    private static int[] Costs(int quality) => Recipe().m_resources.Select(requirement => requirement.GetAmount(quality)).ToArray();

    // The game fires the staff; by the end of the frame the projectile is gone.
    private static void Cast(Character owner, int quality = 1)
    {
        // The item carries the requested quality, which the raised companion's level follows.
        GameObject projectile = Staff().m_attack.Fire(owner, new ItemDrop.ItemData { m_shared = Staff(), m_quality = quality });
        GameHost.EndFrame();
        // A destroyed Unity object converts to false, so this proves the projectile removed itself
        // within the frame.
        Assert.False(projectile);
    }

    /// <summary>
    /// A character without a ZNetView yields null, which never equals the ID, so it is skipped; one
    /// without the key reads 0.
    /// </summary>
    private static Character[] Companions(Player player) => Character.GetAllCharacters().Where(c =>
        c.GetComponent<ZNetView>()?.GetZDO().GetLong("SurtlingCompanion_summoner".GetStableHashCode(), 0L) == player.GetPlayerID()).ToArray();

    [Fact]
    public void LoadWritesTheConfigAndPatchesGetAmount()
    {
        Load();
        Assert.Equal("[Hand trophy (restart to apply)]\n\n## Position of the trophy relative to the hand.\nOffset = {\"x\":0,\"y\":0.12,\"z\":0}\n\n"
            + "## Rotation of the trophy in degrees (x, y, z).\nRotation = {\"x\":270,\"y\":90,\"z\":180}\n\n## Size of the trophy in the hand.\nScale = 1\n",
            File.ReadAllText("BepInEx/config/peldalix.SurtlingCompanion.cfg"));
        // A single postfix shows that loading installs the GetAmount patch exactly once.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Piece.Requirement), "GetAmount")).Postfixes);
        Assert.Contains("Surtling Companion 0.1.1 loaded", log.ToString());
    }

    [Fact]
    public void CompanionIsATamedSurtlingClone()
    {
        Load();
        Tameable tameable = Get<Tameable>("SurtlingCompanion");
        Tameable wolf = Get<Tameable>("Wolf");
        Assert.Equal("Surtling Companion", Get<Character>("SurtlingCompanion").m_name);
        Assert.Equal(["SurtlingCore 1 1 1", "Coal 1 1 1"], Get<CharacterDrop>("SurtlingCompanion").m_drops
            .Select(d => $"{d.m_prefab.name} {d.m_amountMin} {d.m_amountMax} {d.m_chance}"));
        // Effects are compared by reference with the vanilla wolf's and friendly skeleton's, so
        // the companion reuses those assets.
        Assert.Equal((true, true, "Surtur", wolf.m_petEffect, wolf.m_tamedEffect, 50f, 3f, Get<Tameable>("Skeleton_Friendly").m_unSummonEffect),
            (tameable.m_startsTamed, tameable.m_commandable, tameable.m_randomStartingName.Single(), tameable.m_petEffect,
            tameable.m_tamedEffect, tameable.m_unsummonDistance, tameable.m_unsummonOnOwnerLogoutSeconds, tameable.m_unSummonEffect));
        // The vanilla Surtling stays untamed, so the companion is a separate clone and the source
        // prefab is left unchanged.
        Assert.Null(Get<Tameable>("Surtling"));
    }

    // Without a source prefab nothing is added; without the trophy the staff keeps the Dead Raiser's orb.
    [Theory]
    [InlineData("Surtling", "[Error] Vanilla Surtling or Dead Raiser prefab not found")]
    [InlineData("StaffSkeleton", "[Error] Vanilla Surtling or Dead Raiser prefab not found")]
    [InlineData("TrophySurtling", "[Warning] Could not swap the Surtling Raiser hand model")]
    public void MissingVanillaPrefabIsLogged(string missing, string logged)
    {
        Load(missing);
        Assert.Contains(logged, log.ToString());
        // With Surtling or StaffSkeleton removed neither prefab exists and the ?. makes the orb
        // check false; with only the trophy removed both exist and the staff still has its
        // attach/orb child.
        Assert.Equal((missing == "TrophySurtling", missing == "TrophySurtling"), ((bool)ZNetScene.instance.GetPrefab("SurtlingCompanion"),
            (bool)ObjectDB.instance.GetItemPrefab("StaffSurtlingCompanion")?.transform.Find("attach").Find("orb")));
    }

    [Fact]
    public void StaffIsInObjectDBWithItsRecipe()
    {
        Load();
        ItemDrop.ItemData.SharedData staff = Staff();
        SurtlingSpawnProjectile spawn = Get<SurtlingSpawnProjectile>("SurtlingCompanion_spawn");
        // The icon is the trophy item's first icon, and the attack fires the spawn prefab rather
        // than a vanilla projectile.
        Assert.Equal(("Surtling Raiser", true, 3, 50f, 0f, Staff("TrophySurtling").m_icons[0], "forge", 1, spawn.gameObject),
            (staff.m_name, staff.m_description.StartsWith("Summons a tamed Surtling"), staff.m_maxQuality, staff.m_attack.m_attackStamina,
            staff.m_attack.m_attackEitr, staff.m_icons.Single(), Recipe().m_craftingStation.name, Recipe().m_minStationLevel, staff.m_attack.m_attackProjectile));
        // The spawn prefab carries the vanilla pre-spawn and spawn effects but no SpawnAbility
        // component.
        Assert.Equal(("vfx_prespawn", "vfx_spawn", null), (spawn.m_preSpawnEffects.m_effectPrefabs[0].m_prefab.name,
            spawn.m_spawnEffects.m_effectPrefabs[0].m_prefab.name, spawn.GetComponent<SpawnAbility>()));
        // The Dead Raiser keeps quality 4 although the staff built from it is capped at 3.
        Assert.Equal(4, Staff("StaffSkeleton").m_maxQuality);
    }

    [Fact]
    public void HandTrophyIsFittedWhereTheConfigPlacesIt()
    {
        // Non-default values for all three settings, so each can be told apart from the defaults
        // checked in the first test.
        File.WriteAllText("BepInEx/config/peldalix.SurtlingCompanion.cfg",
            "[Hand trophy (restart to apply)]\nOffset = {\"x\":0.1,\"y\":0.2,\"z\":0.3}\nRotation = {\"x\":10,\"y\":45,\"z\":30}\nScale = 2\n");
        Load();
        Transform trophy = Get<Transform>("StaffSurtlingCompanion").Find("attach").Find("trophy");
        Transform fit = trophy.Find("fit");
        Assert.Equal((new Vector3(0.1f, 0.2f, 0.3f), Quaternion.Euler(new Vector3(10f, 45f, 30f)), Vector3.one * 2f),
            (trophy.localPosition, trophy.localRotation, trophy.localScale));
        Assert.Equal(["body", "flame"], fit.Cast<Transform>().Select(piece => piece.name));
        Assert.DoesNotContain(fit.GetComponentsInChildren<Component>(true), c => c is Collider || c is Rigidbody || c is MonoBehaviour);
        // The pieces measure 0.6 x 0.75 x 0.4 around (0, 0.425, 0).
        Assert.Contains("Hand trophy fitted: size (0.60, 0.75, 0.40)", log.ToString());
        // The tallest side, 0.75, is scaled to 0.35: 0.35 / 0.75 ≈ 0.46667.
        Assert.Equal(0.35f / 0.75f, fit.localScale.y, 5);
        // Shifting by the scaled centre, -0.425 × 0.46667 ≈ -0.19833, puts the pieces' centre on
        // the trophy's origin.
        Assert.Equal(-0.425f * 0.35f / 0.75f, fit.localPosition.y, 5);
    }

    [Fact]
    public void StaffCostsFollowItsQualityAndOtherRecipesKeepTheirs()
    {
        Load();
        // Pairs for quality 1 to 4; quality 4 repeats quality 3's [10, 3], so amounts stop growing
        // at the staff's max quality.
        Assert.Equal([5, 1, 7, 2, 10, 3, 10, 3], new[] { 1, 2, 3, 4 }.SelectMany(Costs));
        // The first recipe in ObjectDB is not the staff's and still gives 1 at quality 1,
        // unaffected by the postfix.
        Assert.Equal(1, ObjectDB.instance.m_recipes[0].m_resources.Single().GetAmount(1));
    }

    [Fact]
    public void DestroyingThePluginRestoresTheRecipeAmounts()
    {
        Load();
        Object.Destroy(plugin);
        // Destroy takes effect at the end of the frame, so the frame is ended before costs are
        // read.
        GameHost.EndFrame();
        // Unpatched, quality 3 costs 14 and 4 instead of the patched 10 and 3.
        Assert.Equal([14, 4], Costs(3));
    }

    [Fact]
    public void CastingRaisesOneCompanionPerPlayer()
    {
        Load();
        // A non-player owner raises nothing.
        Cast(Object.Instantiate(ZNetScene.instance.GetPrefab("Surtling"), Vector3.one * 20f, Quaternion.identity).GetComponent<Character>());
        Assert.DoesNotContain(Character.GetAllCharacters(), c => c.m_name == "Surtling Companion");
        Player player = GameHost.SpawnPlayer(1, Vector3.zero);
        Player other = GameHost.SpawnPlayer(2, Vector3.one * 10f);
        // The other player casts first, so the checks below show one player's cast does not
        // replace another's companion.
        Cast(other);
        Cast(player, 2);
        Character companion = Companions(player).Single();
        // The player stands at the origin, so 2.5 m forward is where the companion appears when
        // nothing is in the way; its level equals the cast quality.
        Assert.Equal((Vector3.forward * 2.5f, 2, true, player.gameObject), (companion.transform.position, companion.GetLevel(),
            companion.IsTamed(), companion.GetComponent<MonsterAI>().GetFollowTarget()));
        Assert.True(GameObject.Find("vfx_prespawn(Clone)") && GameObject.Find("vfx_spawn(Clone)"));
        // A second cast leaves the player with a single companion, now at level 3.
        Cast(player, 3);
        Assert.Equal((3, 1), (Companions(player).Single().GetLevel(), Companions(other).Length));
    }

    [Theory]
    [InlineData(2.7f, 1.5f)] // the line to 2.5 m crosses the wall, the capsule at 2 m touches it
    [InlineData(1.2f, 0f)] // no spot is free
    public void SpawnPointSkipsWhatAWallRulesOut(float wall, float distance)
    {
        Load();
        Player player = GameHost.SpawnPlayer(1, Vector3.zero);
        // The wall is 4 m wide, 2 m tall and 0.8 m thick, centred at z = wall and resting on the
        // ground, so its near face is at 2.3 m in the first case and 0.8 m in the second.
        GameHost.Box("wall", "piece", new Vector3(0f, 1f, wall), new Vector3(4f, 2f, 0.8f));
        Cast(player);
        // With no free spot the companion appears at the player's own position.
        Assert.Equal(Vector3.forward * distance, Companions(player).Single().transform.position);
    }
}
