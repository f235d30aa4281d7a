/*
 * Covers stocking pallets through the game's own interactions: where products from a box land in
 * the grid, capacity and refusal warnings, separators between layers, taking products off,
 * restoring saved slots, restocker claims, highlighting, the layer of label and price tag, and the
 * placing mode. PalletLayout reads a product's grid from the pallet product list, so positions are
 * checked against the same layout the slots use. LabelText reads the quantity text under the
 * slot's label.
 */
using System.Linq;
using MyBox;
using SMS_PalletsDisplay.Plastic;
using SMS_PalletsDisplay.Wood;
using TMPro;
using UnityEngine;
using Xunit;

namespace PalletsDisplay.Tests
{
    public class StockingTests
    {
        /// <summary>
        /// Single throws when the product has no pallet entry, so it is only called for products in
        /// the default list.
        /// </summary>
        private static GridLayout3D.GridLayout PalletLayout(int productID) =>
            Singleton<PalletProductManager>.Instance.PalletProducts.Single(p => p.ProductSO.ID == productID).GridLayoutOnPallet;

        private static string LabelText(DisplaySlot slot) => slot.transform.Find("Label/UI/Quantity").GetComponent<TMP_Text>().text;

        [Fact]
        public void ProductsFromABoxGoIntoTheNextGridCells()
        {
            Game.StartInMainScene();
            var slot = Game.Slot(GameHost.BuyFurniture(1337));
            // Step 2 is set so the test can see that stocking a pallet advances onboarding to 3.
            Singleton<OnboardingManager>.Instance.Step = 2;

            // Two products taken from a box of five leave three in the box.
            var player = Game.Stock(slot, 75, 2, boxSize: 5);

            var layout = PalletLayout(75);
            Assert.Equal(new Vector3(0.449f, 0.15f, -0.245f), layout.firstObjectPosition);
            for (int i = 0; i < 2; i++)
            {
                var product = slot.m_Products[i].transform;
                // Product i sits in grid cell i of the pallet layout, turned 90 degrees about Y
                // and scaled by the layout's multiplier.
                Assert.Equal(ItemPosition.GetPosition(layout, i), product.localPosition);
                // Formatted strings are compared so the rotation only has to match at printed
                // precision.
                Assert.Equal(Quaternion.Euler(0f, 90f, 0f).ToString(), product.localRotation.ToString());
                Assert.Equal(Vector3.one * layout.scaleMultiplier, product.localScale);
            }
            Assert.Equal(2, slot.ProductCount);
            Assert.Equal("2", LabelText(slot));
            Assert.Contains(slot, Singleton<DisplayManager>.Instance.GetDisplaySlots(75));
            Assert.Equal(2, Singleton<InventoryManager>.Instance.ProductsOnDisplay[75]);
            Assert.Equal(3, Singleton<OnboardingManager>.Instance.Step);
            Assert.Equal(3, player.Box.ProductCount);
        }

        [Fact]
        public void PalletCapacityAndRefusedPlacements()
        {
            Game.StartInMainScene();
            var slot = Game.Slot(GameHost.BuyFurniture(1337));
            var warnings = Singleton<WarningSystem>.Instance;
            Assert.False(slot.Full);

            // A wood pallet holds 36 of product 75: 35 leaves one cell free, and of the next two
            // only one fits, so the box of 200 keeps 199.
            Game.Stock(slot, 75, 35);
            Assert.False(slot.Full);
            var player = Game.Stock(slot, 75, 2);
            Assert.True(slot.Full);
            Assert.Equal(InteractionWarningType.DISPLAY_FULL, warnings.LastWarning);
            Assert.Equal(36, slot.ProductCount);
            Assert.Equal(199, player.Box.ProductCount);

            // A pallet holding 75 refuses 153, and the box keeps all 200.
            player = Game.Stock(slot, 153, 1);
            Assert.Equal(InteractionWarningType.DISPLAY_CONTAINS_A_DIFFERENT_PRODUCT, warnings.LastWarning);
            Assert.Equal(200, player.Box.ProductCount);

            // A fridge is a different display type and refuses 75 without setting a label.
            var fridge = Game.SceneSlot("Fridge");
            Game.Stock(fridge, 75, 1);
            Assert.Equal(InteractionWarningType.DIFFERENT_DISPLAY_TYPE, warnings.LastWarning);
            Assert.False(fridge.Data.HasLabel);

            // A product without a pallet entry keeps the game's own placement.
            var shelf = Game.SceneSlot("Shelf");
            Game.Stock(shelf, 400, 1);
            Assert.Equal(1, shelf.ProductCount);
            // An empty pallet refuses product 400, which has no pallet entry.
            var emptyPallet = Game.Slot(GameHost.BuyFurniture(1338));
            Game.Stock(emptyPallet, 400, 1);
            Assert.Equal(InteractionWarningType.DIFFERENT_DISPLAY_TYPE, warnings.LastWarning);
            Assert.False(emptyPallet.Data.HasLabel);
        }

        [Fact]
        public void ASeparatorRisesUnderEachNewLayerOnWoodAndPlasticPallets()
        {
            Game.StartInMainScene();
            // The most recently built pallets are gone before any layer fills.
            Object.Destroy(Helper.InstantiatePallet(Vector3.zero, Quaternion.identity));
            Object.Destroy(PlasticHelper.InstantiatePallet(Vector3.zero, Quaternion.identity));
            // Destroy takes effect at the end of a frame, so a frame runs before new pallets are
            // bought.
            Engine.Frame();
            foreach (var furnitureID in new[] { 1337, 1338 })
            {
                var slot = Game.Slot(GameHost.BuyFurniture(furnitureID));
                var separators = slot.transform.Find("Separators");

                // Thirty of product 57 give one separator; the 31st starts a new layer and adds a
                // second.
                Game.Stock(slot, 57, 30);
                Assert.Equal(1, separators.childCount);
                Game.Stock(slot, 57, 1);

                Assert.Equal(2, separators.childCount);
                Assert.True(separators.GetChild(1).gameObject.activeSelf);
                // The new separator sits 0.255 times the layout's scale multiplier above the
                // first, checked to four decimal places.
                Assert.Equal(separators.GetChild(0).localPosition.y + 0.255f * PalletLayout(57).scaleMultiplier * 1, separators.GetChild(1).localPosition.y, 4);
            }
        }

        [Fact]
        public void TakingProductsOffTakesTheTopOne()
        {
            Game.StartInMainScene();
            var withSeparators = Game.Slot(GameHost.BuyFurniture(1337));
            Game.Stock(withSeparators, 57, 31);
            // Index 30 is the only product on the second layer.
            var top = withSeparators.m_Products[30];

            Assert.Same(top, withSeparators.TakeProductFromDisplay());
            // A frame passes before the count is checked; taking the second layer's only product
            // leaves one separator.
            Engine.Frame();
            Assert.Equal(30, withSeparators.ProductCount);
            Assert.Equal("30", LabelText(withSeparators));
            Assert.Equal(1, withSeparators.transform.Find("Separators").childCount);

            var plain = Game.Slot(GameHost.BuyFurniture(1338));
            Game.Stock(plain, 75, 2);
            Assert.Same(plain.m_Products[1], plain.TakeProductFromDisplay());
            Assert.Equal("1", LabelText(plain));
            // The price tag stays visible while any product remains and hides at zero.
            Assert.True(plain.transform.Find("Price Tag").gameObject.activeSelf);
            plain.TakeProductFromDisplay();
            Assert.Equal(0, plain.ProductCount);
            Assert.False(plain.transform.Find("Price Tag").gameObject.activeSelf);
        }

        [Fact]
        public void SavedPalletsComeBackInTheirGridCells()
        {
            Game.StartInMainScene();
            var overCapacity = Game.Slot(GameHost.BuyFurniture(1337));
            // A saved quantity of 40 is capped at the capacity of 36, and the last product takes
            // grid cell 35.
            overCapacity.Data = new ItemQuantity { Products = { [75] = 40 } };
            overCapacity.Initialize();

            Assert.Equal(36, overCapacity.ProductCount);
            Assert.Equal(36, overCapacity.m_Products.Count);
            Assert.Equal(ItemPosition.GetPosition(PalletLayout(75), 35), overCapacity.m_Products[35].transform.localPosition);
            Assert.Equal("36", LabelText(overCapacity));

            var labelOnly = Game.Slot(GameHost.BuyFurniture(1338));
            // A saved count of zero still registers the slot for 153 and shows its label, with no
            // products built.
            labelOnly.Data = new ItemQuantity { Products = { [153] = 0 } };
            labelOnly.Initialize();
            Assert.Contains(labelOnly, Singleton<DisplayManager>.Instance.GetDisplaySlots(153));
            Assert.True(labelOnly.Label.gameObject.activeSelf);
            Assert.Empty(labelOnly.m_Products);

            var notOnPallets = Game.Slot(GameHost.BuyFurniture(1337));
            notOnPallets.Data = new ItemQuantity { Products = { [400] = 3 } };
            notOnPallets.Initialize();
            // Product 400 has no pallet entry, so its saved products are placed by its storage
            // grid instead.
            var storage = Singleton<IDManager>.Instance.ProductSO(400).GridLayoutInStorage;
            Assert.Equal(ItemPosition.GetPosition(storage, 2), notOnPallets.m_Products[2].transform.localPosition);

            // A top layer holding one product has its separator, as when stocked from a box.
            foreach (var furnitureID in new[] { 1337, 1338 })
            {
                var saved = Game.Slot(GameHost.BuyFurniture(furnitureID));
                // 61 products of 57 fill layers of 30, 30 and 1, hence three separators either
                // way.
                saved.Data = new ItemQuantity { Products = { [57] = 61 } };
                saved.Initialize();
                var stocked = Game.Slot(GameHost.BuyFurniture(furnitureID));
                Game.Stock(stocked, 57, 61);
                Assert.Equal(3, stocked.transform.Find("Separators").childCount);
                Assert.Equal(3, saved.transform.Find("Separators").childCount);
            }
        }

        [Fact]
        public void OneRestockerAtATimeClaimsAPalletProduct()
        {
            Game.StartInMainScene();
            var restockers = Singleton<EmployeeManager>.Instance.m_ActiveRestockers;
            var (first, second) = (restockers[0], restockers[1]);
            var slot = Game.Slot(GameHost.BuyFurniture(1337));
            // An empty pallet is not offered to restockers.
            Assert.False(first.IsDisplaySlotAvailableToRestock(slot));

            Game.Stock(slot, 75, 35);
            // With a free cell the first restocker asked claims the pallet, so the second is
            // refused.
            Assert.True(first.IsDisplaySlotAvailableToRestock(slot));
            Assert.False(second.IsDisplaySlotAvailableToRestock(slot));
            Game.Stock(slot, 75, 1);
            // A full pallet is unavailable to all; once a product is taken off, the second
            // restocker may restock it, so the claim did not outlast the full state.
            Assert.False(first.IsDisplaySlotAvailableToRestock(slot));
            slot.TakeProductFromDisplay();
            Assert.True(second.IsDisplaySlotAvailableToRestock(slot));

            var notOnPallets = Game.Slot(GameHost.BuyFurniture(1338));
            notOnPallets.Data = new ItemQuantity { Products = { [400] = 1 } };
            // A pallet slot whose product has no pallet entry is not offered.
            Assert.False(first.IsDisplaySlotAvailableToRestock(notOnPallets));

            var shelf = Game.SceneSlot("Shelf");
            Game.Stock(shelf, 400, 1);
            Assert.True(first.IsDisplaySlotAvailableToRestock(shelf));
            // The claim does not apply to shelves, so both restockers may restock one.
            Assert.True(second.IsDisplaySlotAvailableToRestock(shelf));
        }

        [Fact]
        public void PalletSlotsAreNeverHighlighted()
        {
            Game.StartInMainScene();
            var manager = Singleton<HighlightManager>.Instance;
            var pallet = GameHost.BuyFurniture(1337);

            manager.SetHighlight(Game.Slot(pallet).GetComponent<Highlightable>());
            // Highlighting the pallet's slot is ignored and leaves nothing highlighted.
            Assert.Null(manager.Highlighted);

            var palletBody = pallet.GetComponent<Highlightable>();
            manager.SetHighlight(palletBody);
            // The pallet body itself and ordinary shelves still highlight.
            Assert.Same(palletBody, manager.Highlighted);
            var shelf = Game.SceneSlot("Shelf").GetComponent<Highlightable>();
            manager.SetHighlight(shelf);
            Assert.Same(shelf, manager.Highlighted);
        }

        [Fact]
        public void LabelsAndPriceTagsGoToTheInteractableLayer()
        {
            Game.StartInMainScene();
            var slot = Game.Slot(GameHost.BuyFurniture(1337));
            // Before anything is stocked the label sits on the default layer 0.
            Assert.Equal(0, slot.Label.gameObject.layer);

            Game.Stock(slot, 75, 1);

            Assert.Equal(LayerMask.NameToLayer("Interactable"), slot.Label.gameObject.layer);
            Assert.Equal(LayerMask.NameToLayer("Interactable"), slot.transform.Find("Price Tag").gameObject.layer);
        }

        [Fact]
        public void PlacingModeTogglesAndReenablesThePlacingCollider()
        {
            Game.StartInMainScene();
            var mode = GameHost.BuyFurniture(1337).GetComponentInChildren<FurniturePlacingMode>();
            var collider = Game.Field<Collider>(mode, "m_PlacingCollider");
            var zone = Game.Field<GameObject>(mode, "m_InteractionZoneCanvas");

            // Entering placing mode enables the placing collider and shows the interaction zone;
            // leaving it hides the zone.
            mode.PlacingMode(true);
            Assert.True(collider.enabled);
            Assert.True(zone.activeSelf);

            mode.PlacingMode(false);
            Assert.False(zone.activeSelf);
        }
    }
}
