/*
 * Startup setup for both pallet kinds. Run loads two embedded asset bundles, fills the static
 * texture, icon and material fields on Helper and PlasticHelper from them, and then applies the
 * Harmony patch classes under the SMS_PalletsDisplay id. Each failed step logs and returns, so a
 * loading error leaves every later asset and every patch unapplied. InitializePalletProducts is
 * separate and needs a loaded scene: it attaches a PalletProductManager under ---MANAGERS--- and
 * has it load products from JSON.
 */
using HarmonyLib;
using MyBox;
using System.IO;
using System;
using UnityEngine;
using System.Linq;
using System.Reflection;
using SMS_PalletsDisplay.Plastic;

namespace SMS_PalletsDisplay.Wood
{
    public class WoodInt
    {
        internal static WoodInt Instance { get; set; }

        public void Int()
        {
            Instance = this;
        }
  
        public void Run()
        {
            // Run is an instance method, so a new WoodInt here only fills Instance for later
            // static users, while this call keeps running on the current object.
            if (Instance == null)
            {
                Plugin.Log("WoodInt.Instance is null! Creating new instance.", "Msg");
                Instance = new WoodInt();
            }

            if (Plugin.Instance == null || Plugin.Instance.ItemsPath == null)
            {
                Plugin.Log("Plugin.Instance or ItemsPath is null!", "Msg");
                return;
            }
            Plugin.Logger.LogInfo("Pallets Display Plugin Initialized. Future logs require Debug to be set to true.");
            // File.Exists is false for a folder, so this branch runs whenever the path is a folder
            // or absent, and CreateDirectory leaves an existing folder as it is.
            if (!File.Exists(Plugin.Instance.ItemsPath.Value))
            {
                Directory.CreateDirectory(Plugin.Instance.ItemsPath.Value);
                Plugin.Log("Items Folder Made", "Msg");
            }
            Plugin.Log("Loading Patches", "Msg");
            //Default Items
            CreateDefaultItems.Run();
            Plugin.Log("Starting to setup Wood Pallets", "Msg");

            // Get the current assembly
            var assembly = Assembly.GetExecutingAssembly();

            // Get all embedded resource names
            string[] resourceNames = assembly.GetManifestResourceNames();

            // Log the available resources for debugging
            Plugin.Log("Available Embedded Resources: " + string.Join(", ", resourceNames), "Msg");
            // The name is checked against the listed resources first, so a missing bundle is
            // reported by name before any stream is opened.
            if (!resourceNames.Contains("SMS_PalletsDisplay.assets.dp_assets38"))
            {
                Plugin.Log($"Resource 'dp_assets38' not found!", "Msg");
                return;
            }

            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SMS_PalletsDisplay.assets.dp_assets38");
            if (stream == null)
            {
                Plugin.Log("Could not load the dp_assets", "Msg");

                return;
            }
            // Helper.Bundle has to stay loaded, because WoodOnSceneActive loads the Pallet prefab
            // from it on each entry to Main Scene.
            Helper.Bundle = AssetBundle.LoadFromStream(stream);
            if (Helper.Bundle == null)
            {
                Plugin.Log("Helper.Bundle failed to load!", "Msg");
                return;
            }
            // LoadAsset yields null for a name that is not in the bundle, and that null is stored
            // as it is.
            Helper.PalletTexture = Helper.Bundle.LoadAsset<Texture2D>("Pallet [Albedo]");
            Helper.WoodTexture = Helper.Bundle.LoadAsset<Texture2D>("wood");
            Helper.PalletIcon = Helper.Bundle.LoadAsset<Sprite>("pallet_icon");
            Helper.PalletCardboardMaterial = Helper.Bundle.LoadAsset<Material>("Pallet tag 1");
            Helper.PalletDefaultMaterial = Helper.Bundle.LoadAsset<Material>("Pallet tag");
            Helper.CardboardTexture = Helper.Bundle.LoadAsset<Texture2D>("cardboard");

            // The plastic bundle is loaded second, so a failure here returns after the wood assets
            // are set but before any patch is applied.
            var plasticStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SMS_PalletsDisplay.assets.dp_assets39");
            if (plasticStream == null)
            {
                Plugin.Log("Could not load the dp_assets", "Msg");

                return;
            }
            PlasticHelper.Bundle = AssetBundle.LoadFromStream(plasticStream);
            if (PlasticHelper.Bundle == null)
            {
                Plugin.Log("Helper.Bundle failed to load!", "Msg");
                return;
            }
            PlasticHelper.PalletTexture = PlasticHelper.Bundle.LoadAsset<Texture2D>("Pallet2 [Albedo]");
            PlasticHelper.PalletIcon = PlasticHelper.Bundle.LoadAsset<Sprite>("pallet_icon2");
            PlasticHelper.PalletCardboardMaterial = PlasticHelper.Bundle.LoadAsset<Material>("Pallet tag 2");
            PlasticHelper.PalletDefaultMaterial = PlasticHelper.Bundle.LoadAsset<Material>("Pallet tag3");
            PlasticHelper.CardboardTexture = PlasticHelper.Bundle.LoadAsset<Texture2D>("cardboard2");
   
            // Two placing-mode classes are patched, and the plastic prefix acts only while
            // PlasticHelper.CreatingPallet is set.
            Harmony.CreateAndPatchAll(typeof(FurniturePlacingModeAwakePatch), "SMS_PalletsDisplay");
            Harmony.CreateAndPatchAll(typeof(PlasticFurniturePlacingModeAwakePatch), "SMS_PalletsDisplay");

            Harmony.CreateAndPatchAll(typeof(DisplaySlotAddProductPatch), "SMS_PalletsDisplay");
            Harmony.CreateAndPatchAll(typeof(DisplaySlotAddProductPatch.DisplaySlotFullPatch), "SMS_PalletsDisplay");
            Harmony.CreateAndPatchAll(typeof(DisplaySlotAddProductPatch.DisplaySlotSpawnProductPatch), "SMS_PalletsDisplay");
            Harmony.CreateAndPatchAll(typeof(DisplaySlotInitializePatch), "SMS_PalletsDisplay");

            Harmony.CreateAndPatchAll(typeof(BoxInteractionPlaceProductToDisplayPatch), "SMS_PalletsDisplay");

            //RestockerIsDisplaySlotAvailabletoRestockPatch
            Harmony.CreateAndPatchAll(typeof(RestockerIsDisplaySlotAvailableToRestockPatch), "SMS_PalletsDisplay");

            Harmony.CreateAndPatchAll(typeof(DisplaySlotAddProductPatch.DisplaySlotTakeProductFromDisplayPatch), "SMS_PalletsDisplay");

            Harmony.CreateAndPatchAll(typeof(HighlightManagerPatches), "SMS_PalletsDisplay");

            Harmony.CreateAndPatchAll(typeof(PlacingModePatch), "SMS_PalletsDisplay");

            Harmony.CreateAndPatchAll(typeof(scannerPatch), "SMS_PalletsDisplay");

            Plugin.Log("Wood Patches Applied", "Msg");
        }
        public static void InitializePalletProducts()
        {
            if (Singleton<IDManager>.Instance == null)
            {
                Plugin.Log("IDManager instance is null! Cannot initialize pallet products.", "Msg");
                return;
            }

            // GameObject.Find returns only active objects, so the managers root must be active in
            // the loaded scene.
            GameObject parentObject = GameObject.Find("---MANAGERS---");
            if (parentObject == null)
            {
                Plugin.Log("GameObject '---MANAGERS---' not found!", "Msg");
                return;
            }

            // The new manager object is parented under ---MANAGERS--- before the
            // PalletProductManager component is added.
            GameObject managerObject = new GameObject();

            managerObject.name = "Pallet Product Manager";
            managerObject.transform.parent = parentObject.transform;
            managerObject.AddComponent<PalletProductManager>();
            // The manager is reached through Singleton<PalletProductManager>.Instance rather than
            // through the component returned above.
            Singleton<PalletProductManager>.Instance.InitializePalletProductsFromJson();
            Helper.Log("Completed InitializePalletProducts", "Msg");
        }
    }
}
