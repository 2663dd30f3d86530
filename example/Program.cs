// The start: plays BepInEx's and the game's part. It sets up the game (the inventory screen, a local
// player with a few items), loads SeneaL UI, Path of Valheiman, the soft dependencies installed
// here (VNEI, Hunter Legacy, Beyond, Worldhalla) and the bridge through the loader (so its Awake runs), then the world
// (its item database), opens the inventory for a few frames and exits.
using BepInEx.Bootstrap;
using UnityEngine;

var world = new GameObject("_GameMain");
world.AddComponent<InventoryGui>();
world.AddComponent<StoreGui>();
world.AddComponent<Minimap>();
world.AddComponent<EnemyHud>();
world.AddComponent<Hud>();
var player = new GameObject("Player").AddComponent<Player>();
foreach (var (name, stack) in new[] { ("$item_wood", 20), ("$item_stone", 12), ("$item_resin", 5) })
    player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = { m_name = name, m_maxStackSize = 50 }, m_stack = stack });

Chainloader.Load(typeof(LanlaNia.Plugin));
Chainloader.Load(typeof(PassiveTree.Plugin));
Chainloader.Load(typeof(VNEI.Plugin));
Chainloader.Load(typeof(Hunter_Legacy.Plugin));
Chainloader.Load(typeof(Beyond.Plugin.BeyondPlugin));
Chainloader.Load(typeof(Worldhalla.WorldhallaPlugin));
Chainloader.Load(typeof(LanlaNia.PovSkills.Plugin));
new GameObject("_World").AddComponent<ObjectDB>();

InventoryGui.instance.Show(null);
Engine.Frames(5);
InventoryGui.instance.Hide();
Engine.Frame();
System.Console.WriteLine("config: " + System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "synedor.lanlania.povskills.cfg"));
