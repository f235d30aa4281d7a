/*
 * Exercises the JSON item files: adding, editing and removing pallet products, reporting a file
 * that fails to parse and refusing fruit and vegetables. It also covers when pallet products load
 * if MoreProducts is present, and the capacity lookup offered to EmployeeTrainingProgram. Files
 * are written after the first Game.Start and read when the main scene loads.
 */
using System.IO;
using System.Linq;
using EmployeeTraining;
using MyBox;
using Newtonsoft.Json;
using SMS_PalletsDisplay.Wood;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PalletsDisplay.Tests
{
    public class ProductFileTests
    {
        /// <summary>
        /// Builds one entry in the shape the item files use; each gets a 2 by 2 placement and 0.5
        /// spacing, so callers vary only the fields under test.
        /// </summary>
        private static object Entry(string action, int productId, string product = "Item", int productCount = 8, float scale = 1f, bool useSeparators = false, float meshHeight = 0f) => new
        {
            action, product, productId, productCount, useSeparators, meshHeight,
            spacing = new[] { 0.5f, 0.5f, 0.5f },
            productPlacement = new[] { 2, 2 },
            scaleMultiplier = scale,
            productAngles = new[] { 0f, 0f, 0f },
            firstObjectPosition = new[] { 0f, 0f, 0f },
        };

        [Fact]
        public void ProductFilesAddEditAndRemovePalletProducts()
        {
            var folder = Game.NewFolder();
            Game.Start(folder);
            var items = Game.ItemsPath(folder);
            var defaults = Path.Combine(items, "defultitems.json");
            // Every add in the defaults file becomes a remove, and broken.json is cut off
            // mid-object so it cannot parse.
            File.WriteAllText(defaults, File.ReadAllText(defaults).Replace("\"action\": \"add\"", "\"action\": \"remove\""));
            File.WriteAllText(Path.Combine(items, "broken.json"), "{ \"products\": [ {");
            File.WriteAllText(Path.Combine(items, "mine.json"), JsonConvert.SerializeObject(new
            {
                products = new[]
                {
                    Entry("add", 400), Entry("add", 400), Entry("remove", 400),
                    Entry("edit", 75, productCount: 10, scale: 1.5f, useSeparators: true, meshHeight: 0.5f),
                    Entry("edit", 9998), Entry("remove", 153), Entry("add", 9999), Entry("add", 300, "Apples"), Entry("replace", 57, productCount: 1),
                }
            }));

            // Output is captured during the scene load, since refusals and parse failures are
            // reported on the console rather than thrown.
            var output = Game.Console(() => SceneManager.LoadScene("Main Scene"));

            var products = Singleton<PalletProductManager>.Instance.PalletProducts;
            // The final set is 57, 75 and 400: the three 400 entries still leave it listed, 153 is
            // removed, unknown IDs 9998 and 9999 are dropped and 300 is refused.
            Assert.Equal(new[] { 57, 75, 400 }, products.Select(p => p.ProductSO.ID).OrderBy(i => i));
            var edited = products.Single(p => p.ProductSO.ID == 75);
            Assert.Equal(10, edited.GridLayoutOnPallet.productCount);
            Assert.Equal(1.5f, edited.GridLayoutOnPallet.scaleMultiplier);
            Assert.Equal(2, edited.GridLayoutOnPallet.productPlacement.y);
            Assert.True(edited.UseSeparators);
            Assert.Equal(0.5f, edited.MeshHeight);
            // The replace entry does not set 57's count to 1.
            Assert.NotEqual(1, products.Single(p => p.ProductSO.ID == 57).GridLayoutOnPallet.productCount);
            Assert.Contains("Fruits And Veggies Are Not Supported By this Mod! Apples(300)", output);
            Assert.Contains("broken.json", output);

            // The pallet entry's product is set to display type 1337 while the game's registry
            // entry for ID 75 keeps Shelf.
            Assert.Equal((DisplayType)1337, edited.ProductSO.ProductDisplayType);
            Assert.Equal(DisplayType.Shelf, Singleton<IDManager>.Instance.ProductSO(75).ProductDisplayType);
        }

        [Fact]
        public void WithMoreProductsThePalletProductsLoadRightAfterProductLicensesStart()
        {
            Game.StartInMainScene("MoreProducts");
            SceneManager.LoadScene("Main Scene");
            // Right after the scene load the manager does not exist yet; it appears after one more
            // frame.
            Assert.Null(GameObject.Find("Pallet Product Manager"));

            Engine.Frame();

            Assert.Equal(new[] { 57, 75, 153 }, Singleton<PalletProductManager>.Instance.PalletProducts.Select(p => p.ProductSO.ID).OrderBy(i => i));
            // Only one manager exists after that frame.
            Assert.Single(Object.FindObjectsOfType<PalletProductManager>());
        }

        [Fact]
        public void EmployeeTrainingProgramFindsPalletSlotsAndTheirCapacity()
        {
            Game.StartInMainScene("EmployeeTrainingProgram");
            SceneManager.LoadScene("Main Scene");
            var slot = Game.Slot(GameHost.BuyFurniture(1338));
            Game.Stock(slot, 75, 3);

            var handler = ModdedDisplayManager.Registry.Single(h => h.IsTargetDisplay(slot));

            // The handler reports 36, the grid capacity for product 75 on a pallet, not the three
            // products actually stocked.
            Assert.Equal(36, handler.GetProductCountOfGridLayout(slot));
            // No registered handler claims an ordinary shelf slot.
            Assert.DoesNotContain(ModdedDisplayManager.Registry, h => h.IsTargetDisplay(Game.SceneSlot("Shelf")));
        }
    }
}
