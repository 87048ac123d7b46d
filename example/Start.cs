// The host's part: a new game, the plug-in loaded, the game's events, then a player: the staff's costs up to the
// quality given (default 1), two casts at that quality, and the plug-in destroyed.
#:project ../src/SurtlingCompanion.csproj
#:property PublishAot=false
using System;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

int quality = args.Length > 0 ? int.Parse(args[0]) : 1;
GameHost.Start();
Component plugin = Chainloader.LoadPlugin(AppContext.BaseDirectory + "SurtlingCompanion.dll");
GameHost.EnterWorld();
Console.WriteLine($"Registered: {ZNetScene.instance.GetPrefab("SurtlingCompanion")?.name}");
ItemDrop.ItemData.SharedData staff = ObjectDB.instance.GetItemPrefab("StaffSurtlingCompanion").GetComponent<ItemDrop>().m_itemData.m_shared;
Console.WriteLine($"{staff.m_name}: max quality {staff.m_maxQuality}, {staff.m_attack.m_attackStamina} stamina");
Recipe recipe = ObjectDB.instance.GetRecipe(new ItemDrop.ItemData { m_shared = staff });
for (int q = 1; q <= quality; q++)
{
    Console.WriteLine($"Quality {q}: " + string.Join(", ", recipe.m_resources.Select(r => $"{r.GetAmount(q)} {r.m_resItem.name}")));
}

Player player = GameHost.SpawnPlayer(1, Vector3.zero);
for (int cast = 1; cast <= 2; cast++)
{
    staff.m_attack.Fire(player, new ItemDrop.ItemData { m_shared = staff, m_quality = quality });
    GameHost.EndFrame();
    Character[] companions = Character.GetAllCharacters().Where(c => c.GetComponent<Tameable>()).ToArray();
    Console.WriteLine($"Cast {cast}, companions: {companions.Length}; " + string.Join("; ", companions.Select(c =>
        $"{c.m_name}, level {c.GetLevel()}, at {c.transform.position}, following {c.GetComponent<MonsterAI>().GetFollowTarget().name}")));
}
UnityEngine.Object.Destroy(plugin);
GameHost.EndFrame();
