// Starts the game afresh for a test, as the host does: the engine reset, the plug-in's patches
// removed, the plug-in loaded by the loader stand-in into a new game folder.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SMS_PalletsDisplay;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PalletsDisplay.Tests
{
    internal static class Game
    {
        public static string NewFolder() => Directory.CreateTempSubdirectory("pallets-game-").FullName;

        public static string ConfigPath(string folder) => Path.Combine(folder, "BepInEx", "config", "Pallets_Display.cfg");

        /// <summary>Changes one entry of the plug-in's config file, as a player would between starts.</summary>
        public static void EditConfig(string folder, string entry, string value)
        {
            var path = ConfigPath(folder);
            File.WriteAllLines(path, File.ReadAllLines(path).Select(line => line.StartsWith(entry + " = ") ? entry + " = " + value : line));
        }

        public static string ItemsPath(string folder) => Path.Combine(folder, "BepInEx", "config", "Pallet Items");

        /// <summary>Loads the plug-in into the folder; the other plug-ins named are listed as loaded.</summary>
        public static Plugin Start(string folder, params string[] otherPlugins)
        {
            Engine.Reset();
            new Harmony(MyPluginInfo.PLUGIN_GUID).UnpatchAll(MyPluginInfo.PLUGIN_GUID);
            Paths.GameRootPath = folder;
            foreach (var guid in otherPlugins)
                Chainloader.PluginInfos[guid] = new PluginInfo();
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            return (Plugin)Chainloader.PluginInfos["Pallets_Display"].Instance;
        }

        /// <summary>A fresh game in a new folder, in the main scene.</summary>
        public static Plugin StartInMainScene(params string[] otherPlugins)
        {
            var plugin = Start(NewFolder(), otherPlugins);
            SceneManager.LoadScene("Main Scene");
            return plugin;
        }

        public static DisplaySlot Slot(GameObject furniture) => furniture.GetComponentInChildren<DisplaySlot>();

        public static DisplaySlot SceneSlot(string displayName) => Slot(GameObject.Find(displayName));

        /// <summary>Places products one by one from a box onto the slot.</summary>
        public static BoxInteraction Stock(DisplaySlot slot, int productID, int count, int boxSize = 200)
        {
            var player = GameHost.HoldBox(productID, boxSize);
            player.CurrentDisplaySlot = slot;
            for (int i = 0; i < count; i++)
                player.PlaceProductToDisplay();
            return player;
        }

        public static T Field<T>(object instance, string name, Type declaringType = null) =>
            (T)(declaringType ?? instance.GetType()).GetField(name, AccessTools.all).GetValue(instance);

        /// <summary>What the action writes to the console.</summary>
        public static string Console(Action action)
        {
            var previous = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(previous);
            }
            return output.ToString();
        }

    }
}
