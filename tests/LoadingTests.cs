/*
 * Checks what plugin start-up leaves behind: the config file with its header and defaults, the
 * default items file, both asset bundles and the AddProduct prefix, then what loading the main
 * scene builds for the wood and plastic pallets. Each test uses its own folder from
 * Game.NewFolder. A second Game.Start on that folder reads back the config the first one wrote,
 * which is how edits made with Game.EditConfig take effect.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MyBox;
using Newtonsoft.Json.Linq;
using SMS_PalletsDisplay;
using SMS_PalletsDisplay.Plastic;
using SMS_PalletsDisplay.Wood;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using Xunit;

namespace PalletsDisplay.Tests
{
    public class LoadingTests
    {
        /// <summary>
        /// Every generated config must begin with this exact line, directly followed by the General
        /// section.
        /// </summary>
        private const string Header = "# NOTE: A reload is required for changes to take effect.\n";

        [Fact]
        public void AwakeWritesConfigItemsBundlesAndPatchesOnce()
        {
            var folder = Game.NewFolder();
            Game.Start(folder);
            // The second start finds the files already written and must still leave the expected
            // config entries, items file, bundles and prefix in place.
            Game.Start(folder);

            var config = File.ReadAllText(Game.ConfigPath(folder));
            Assert.StartsWith(Header + "[General]", config);
            foreach (var entry in new[] { "Enable Debug Logs = false", "Reload Items Key = F3", "Wood Pallet = 125", "Plastic Pallet = 125",
                         "Items Json Path = " + Game.ItemsPath(folder) })
                Assert.Contains(entry, config);

            var defaults = JObject.Parse(File.ReadAllText(Path.Combine(Game.ItemsPath(folder), "defultitems.json")));
            // The shipped default items file lists 60 product entries.
            Assert.Equal(60, ((JArray)defaults["products"]).Count);
            Assert.NotNull(Helper.Bundle.LoadAsset<GameObject>("Pallet"));
            Assert.NotNull(PlasticHelper.Bundle.LoadAsset<GameObject>("Pallet2"));
            var prefixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(DisplaySlot), "AddProduct")).Prefixes;
            // The prefix is matched by Harmony owner id and by declaring type, so another patch on
            // AddProduct does not satisfy it.
            Assert.Contains(prefixes, p => p.owner == "SMS_PalletsDisplay" && p.PatchMethod.DeclaringType == typeof(DisplaySlotAddProductPatch));
        }

        [Fact]
        public void AValueChangedInTheConfigFileIsUsedAtTheNextStart()
        {
            var folder = Game.NewFolder();
            Game.Start(folder);
            Game.EditConfig(folder, "Wood Pallet", "200");

            var plugin = Game.Start(folder);

            // Only the edited Wood Pallet entry changes; the plastic cost keeps its default of
            // 125.
            Assert.Equal(200f, plugin.Cost.Value);
            Assert.Equal(125f, plugin.CostPlastic.Value);
        }

        [Fact]
        public void DebugLogsAreWrittenOnlyWhenEnabledAtTheirLevel()
        {
            var folder = Game.NewFolder();
            Game.Start(folder);
            // Debug logs are off by default, so even an error-level message writes nothing.
            Assert.Empty(Game.Console(() => Plugin.Log("quiet", "Err")));

            Game.EditConfig(folder, "Enable Debug Logs", "true");
            Game.Start(folder);

            // Level strings map Err to Error, Warn to Warning and anything else to Info, each
            // padded to one width inside the brackets.
            Assert.Equal("[Error  :Pallets Display] broken", Game.Console(() => Plugin.Log("broken", "Err")).Trim());
            Assert.Equal("[Warning:Pallets Display] odd", Game.Console(() => Plugin.Log("odd", "Warn")).Trim());
            Assert.Equal("[Info   :Pallets Display] plain", Game.Console(() => Plugin.Log("plain", "Other")).Trim());
        }

        [Fact]
        public void MainSceneSetsUpBothPalletsAndTheirProducts()
        {
            var folder = Game.NewFolder();
            Game.Start(folder);
            // Plastic cost is set to 80 so the furniture list below can tell the two pallets apart
            // from the shared default of 125.
            Game.EditConfig(folder, "Plastic Pallet", "80");
            Game.Start(folder);

            SceneManager.LoadScene("Main Scene");

            // Wood uses furniture ID 1337 and plastic 1338, but both prefabs carry display type
            // 1337, so one display type covers both pallets.
            foreach (var (prefab, id, visual) in new[] { (Helper.PalletPrefab, 1337, "Visuals/Pallet_01"), (PlasticHelper.PalletPrefab, 1338, "Visuals/model 1/pallet_low") })
            {
                var display = prefab.GetComponent<Display>();
                Assert.Equal(id, display.Data.FurnitureID);
                Assert.Equal((DisplayType)1337, display.DisplayType);
                // Falls back to the single DisplaySlot in the prefab, inactive children included,
                // when Game.Slot finds none.
                var slot = Game.Slot(prefab) ?? prefab.GetComponentsInChildren<DisplaySlot>(true).Single();
                Assert.Same(prefab.transform.Find("Displays/Display Slot/Label").GetComponent<Label>(), Game.Field<Label>(slot, "m_Label"));
                Assert.Same(prefab.transform.Find("Displays/Display Slot/Price Tag").GetComponent<PriceTag>(), Game.Field<PriceTag>(slot, "m_PriceTag"));
                Assert.Same(slot.GetComponent<Highlightable>(), Game.Field<Highlightable>(slot, "m_Highlightable"));
                Assert.NotNull(prefab.transform.Find(visual));

                var placingMode = prefab.GetComponentsInChildren<FurniturePlacingMode>(true).Single();
                Assert.Same(prefab, Game.Field<GameObject>(placingMode, "m_Furniture"));
                Assert.Equal(new[] { "Floor" }, Game.Field<List<string>>(placingMode, "m_PlacingTag"));
                Assert.Same(prefab.GetComponent<Collider>(), Game.Field<Collider>(placingMode, "m_PlacingCollider"));
                Assert.Same(Helper.PalletPrefab.transform.Find("Visuals/Pallet_01").GetComponent<MeshRenderer>(),
                    Game.Field<MeshRenderer[]>(placingMode, "m_Renderers", typeof(IPlacingMode)).Single());
            }

            var localization = Singleton<LocalizationManager>.Instance;
            var names = Game.Field<Dictionary<int, string>>(localization, "m_LocalizedFurnitureNames");
            Assert.Equal("Pallet", names[1337]);
            Assert.Equal("Pallet", names[1338]);
            // Each pallet adds its own display-type entry for 1337 pointing at the _pallet key, so
            // exactly two are expected.
            Assert.Equal(2, Game.Field<DisplayTypeEntry[]>(localization, "m_DisplayTypeLocalizations").Count(e => e.DisplayType == (DisplayType)1337 && e.LocalizationEntry.TableEntry == "_pallet"));
            var tables = LocalizationSettings.StringDatabase.Tables;
            Assert.Equal("Pallet", tables.Single(t => t.name.StartsWith("Furnitures")).Entries["_pallet"]);
            Assert.Equal("Pallet", tables.Single(t => t.name.StartsWith("Display Type")).Entries["_pallet"]);
            // The key must also be in the shared table data, not only in the Furnitures table's
            // entries.
            Assert.Contains("_pallet", tables.Single(t => t.name.StartsWith("Furnitures")).SharedData.Keys);

            var furnitures = Singleton<IDManager>.Instance.Furnitures;
            Assert.Equal(125f, furnitures.Single(f => f.ID == 1337).Cost);
            Assert.Equal(80f, furnitures.Single(f => f.ID == 1338).Cost);
            Assert.Same(Helper.PalletPrefab, furnitures.Single(f => f.ID == 1337).FurniturePrefab);
            // With only the default items file, the pallet product list holds exactly products 57,
            // 75 and 153.
            Assert.Equal(new[] { 57, 75, 153 }, Singleton<PalletProductManager>.Instance.PalletProducts.Select(p => p.ProductSO.ID).OrderBy(i => i));
        }
    }
}
