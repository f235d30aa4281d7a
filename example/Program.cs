// The start: plays the host's part. It loads the plug-in into a game folder as the loader does,
// loads "Main Scene", buys a wood and a plastic pallet, and prints what it did.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using MyBox;
using SMS_PalletsDisplay;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <game folder>");
    return 1;
}

Paths.GameRootPath = Path.GetFullPath(args[0]);
Chainloader.LoadPlugins(typeof(Plugin).Assembly);
var plugin = (Plugin)Chainloader.PluginInfos["Pallets_Display"].Instance;
SceneManager.LoadScene("Main Scene");
Engine.Frame();

Console.WriteLine("Furniture registered:");
foreach (var furniture in Singleton<IDManager>.Instance.Furnitures)
    Console.WriteLine($"  {furniture.ID} {furniture.name}: costs {furniture.Cost}");

var money = Singleton<MoneyManager>.Instance;
Console.WriteLine($"Money before: {money.Money}");
var wood = GameHost.BuyFurniture(1337);
Console.WriteLine($"Bought the wood pallet '{wood.name}', money now {money.Money}");
var plastic = GameHost.BuyFurniture(1338);
Console.WriteLine($"Bought the plastic pallet '{plastic.name}', money now {money.Money}");
Console.WriteLine($"Money after: {money.Money}");

// Stock products from a box onto each pallet.
foreach (var (pallet, productID, count) in new[] { (wood, 75, 12), (plastic, 57, 31) })
{
    var slot = pallet.GetComponentInChildren<DisplaySlot>();
    var player = GameHost.HoldBox(productID, 40);
    player.CurrentDisplaySlot = slot;
    for (int i = 0; i < count; i++)
        player.PlaceProductToDisplay();
    var label = slot.transform.Find("Label/UI/Quantity").GetComponent<TMP_Text>();
    Console.WriteLine($"Stocked product {productID} on the {(pallet == wood ? "wood" : "plastic")} pallet: count {slot.ProductCount}, label text '{label.text}', separators {slot.transform.Find("Separators").childCount - 1}");
}

// Hold the reload key for a frame, then run frames until the reload is over.
Console.WriteLine($"Money before the reload: {money.Money}");
Input.HeldKeys.Add(plugin.ReloadItems.Value.MainKey);
Engine.Frame();
Input.HeldKeys.Clear();
Console.WriteLine($"Reloading: {plugin.isWoodReloading}, restockers at work: {Singleton<EmployeeManager>.Instance.m_ActiveRestockers.Count}");
Engine.RunUntil(() => !plugin.isWoodReloading, 30);
foreach (var (pallet, kind) in new[] { (wood, "wood"), (plastic, "plastic") })
{
    var slot = pallet.GetComponentInChildren<DisplaySlot>();
    Console.WriteLine($"After the reload, the {kind} pallet holds {slot.ProductCount} of product {slot.ProductID}");
}
Console.WriteLine($"Money after the reload: {money.Money}, restockers at work: {Singleton<EmployeeManager>.Instance.m_ActiveRestockers.Count}");

Console.WriteLine($"Config file: {plugin.Config.ConfigFilePath}");
Console.WriteLine($"Default items: {Path.Combine(plugin.ItemsPath.Value, "defultitems.json")}");
return 0;
