/*
 * Rebuilds pallet displays after the pallet product definitions change.
 * ReloadAllProductsUsingPatches empties pallet slots whose product is in PalletProductsPre and
 * saves each slot's product ID and count in Settings.productCounts, keyed by the slot's instance
 * ID. RefillAllProductsUsingPatches then clears slots whose product is no longer in
 * PalletProductManager. It respawns the saved count in the others, capped at the new layout's
 * productCount, and refunds the overflow at the slot's price. Refunds reach the player through
 * MoneyManager as checkout income. The clearing pass must come before the refill, since the refill
 * skips slots with no saved count and clears all saved counts when it ends.
 */
using HarmonyLib;
using MyBox;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;
using Object = UnityEngine.Object;

namespace SMS_PalletsDisplay.Wood
{
    public class ReloadWood : MonoBehaviour
    {
        internal static ReloadWood Instance { get; set; }
        /// <summary>
        /// The set of products whose slots the clearing pass empties. Nothing in this class adds to
        /// it, so it must be filled before ReloadAllProductsUsingPatches runs.
        /// </summary>
        public List<PalletProduct> PalletProductsPre = new List<PalletProduct>();
        public bool isReloading = false;

        // Call this method to destroy and reload all pallets
        public void ReloadAllPallets()
        {
            // Find all existing pallets
            GameObject[] existingPallets = GameObject.FindGameObjectsWithTag("Pallet");
            // Positions and rotations are kept in parallel lists, so index i of both belongs to
            // the same old pallet.
            List<Vector3> palletPositions = new List<Vector3>();
            List<Quaternion> palletRotations = new List<Quaternion>();

            // Store positions and rotations before destroying
            foreach (var pallet in existingPallets)
            {
                palletPositions.Add(pallet.transform.position);
                palletRotations.Add(pallet.transform.rotation);
                // Unity's Destroy takes effect at the end of the frame, so old and new pallets
                // exist together until then.
                Destroy(pallet);
            }

            Plugin.Log($"Destroyed {existingPallets.Length} pallets. Now reloading...", "Msg");

            // Instantiate new pallets in the same positions
            for (int i = 0; i < palletPositions.Count; i++)
            {
                // Each new pallet gets only the old transform. Slot contents are not carried over
                // here.
                Helper.InstantiatePallet(palletPositions[i], palletRotations[i]);
            }

            Plugin.Log("All pallets have been reloaded.", "Msg");
        }
        /// <summary>
        /// Clearing pass. Only slots whose product is in PalletProductsPre are emptied, so an empty
        /// PalletProductsPre clears nothing. RemoveAllProducts saves each slot's count before
        /// clearing it, for RefillAllProductsUsingPatches.
        /// </summary>
        public void ReloadAllProductsUsingPatches()
        {
            // Find all active DisplaySlots in the scene
            DisplaySlot[] displaySlots = FindObjectsOfType<DisplaySlot>();

            for (int i = 0; i < displaySlots.Length; i++)
            {
                DisplaySlot displaySlot = displaySlots[i];

                // Skip null object
                if (displaySlot == null || displaySlot.Data == null)
                {
                    Helper.Log("Skipping product reload: Invalid DisplaySlot.", "Msg");
                    continue;
                }
                // A slot counts as a pallet slot only when both its display type, cast from
                // Helper.FurnitureID, and its furniture ID match. The same pair of checks guards
                // most methods below.
                if (displaySlot.Display.DisplayType != (DisplayType)Helper.FurnitureID) continue;
                if (displaySlot.Display.Data.FurnitureID != Helper.FurnitureID) continue;
                // Empty slots are not cleared, so no count is saved for them and the refill pass
                // skips them.
                if (displaySlot.Data.FirstItemID == 0 || displaySlot.Data.FirstItemCount == 0)
                {
                    Helper.Log($"Skipping DisplaySlot {displaySlot.name}: No products to reload.", "Msg");
                    continue;
                }

                // Get the ProductSO info
                var productID = displaySlot.Data.FirstItemID;
                var palletProduct = PalletProductsPre.FirstOrDefault(p => p.ProductSO.ID == displaySlot.Data.FirstItemID);
                if (palletProduct == null)
                {
                    Helper.Log($"Skipping DisplaySlot {displaySlot.Data.FirstItemID}: No matching pallet found.", "Msg");
                    continue;
                }

                // Remove existing products
                RemoveAllProducts(displaySlot);

                Helper.Log($"Finished reloading products for DisplaySlot {displaySlot.Data.FirstItemID}.", "Msg");
            }
            Plugin.Logger.LogInfo("Reloading scene..."); 

            Helper.Log("Finished reloading all products.", "Msg");
        }
        public void RefillAllProductsUsingPatches()
        {
            // Pallets are found by the exact name "Pallet", not by tag as in ReloadAllPallets.
            // FindObjectsOfType returns only active objects, and a name such as Pallet(Clone) does
            // not match.
            var pallets = new List<GameObject>(FindObjectsOfType<GameObject>().Where(obj => obj.name == "Pallet"));
            List<RefundEntry> refundList = new List<RefundEntry>(); // Store all products that need refunds

            foreach (var pallet in pallets)
            {
                if (pallet == null)
                {
                    Helper.Log("Skipping: Null pallet.", "Msg");

                    continue;
                }

                // Only the first DisplaySlot under each pallet is refilled.
                DisplaySlot displaySlot = pallet.GetComponentInChildren<DisplaySlot>();

                if (displaySlot == null || displaySlot.Data == null)
                {
                    Helper.Log($"Skipping pallet {pallet.name}: No DisplaySlot found.", "Msg");

                    continue;
                }
                if (displaySlot.Display.Data.FurnitureID != Helper.FurnitureID) continue;

                int productID = displaySlot.Data.FirstItemID;
                if (productID == 0)
                {
                    Helper.Log($"Skipping pallet {pallet.name}: No product assigned.", "Msg");

                    continue;
                }

                // The slot's product is no longer defined for pallets. The slot is then emptied
                // for good rather than refilled.
                var productExists = MyBox.Singleton<PalletProductManager>.Instance.PalletProducts.Any(pp => pp.ProductSO.ID == productID);
                if (!productExists)
                {
                    // The ID and count are written through the properties' private backing fields,
                    // found by name. If a field is not found, that value is left as it is.
                    var firstItemIDField = displaySlot.Data.GetType().GetField("<FirstItemID>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (firstItemIDField != null)
                    {
                        firstItemIDField.SetValue(displaySlot.Data, 0);
                        Helper.Log("FirstItemID reset.", "Msg");
                    }
                    var firstItemCountField = displaySlot.Data.GetType().GetField("<FirstItemCount>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (firstItemCountField != null)
                    {
                        firstItemCountField.SetValue(displaySlot.Data, 0);
                        Helper.Log("FirstItemCount reset.", "Msg");
                    }
                    
                    // The count is already 0 here, so RemoveAllProducts skips its take loop and
                    // only destroys what is left in m_Products. It saves product ID 0 for this
                    // slot, and that saved entry is dropped when productCounts is cleared at the
                    // end.
                    RemoveAllProducts(displaySlot);
                    displaySlot.Label.InstantInteract();
                    Helper.Log("ProductTagRemoved", "Msg");
                    continue;

                }else
                {
                    // Only slots emptied by the clearing pass have a saved entry, so other slots
                    // are left untouched.
                    if (!Settings.Instance.productCounts.ContainsKey(displaySlot.GetInstanceID())) continue;
                    // The product ID stored by the clearing pass is used, not the one the slot
                    // holds now.
                    productID = Settings.Instance.productCounts[displaySlot.GetInstanceID()].ProductId;
                    var palletProduct = MyBox.Singleton<PalletProductManager>.Instance.PalletProducts.FirstOrDefault(p => p.ProductSO.ID == productID);
                    if (palletProduct == null)
                    {
                        Helper.Log($"Skipping pallet {pallet.name}: No matching pallet product found.", "Msg");

                        continue;
                    }
                    int savedCount = 0;

                    if (Settings.Instance.productCounts.ContainsKey(displaySlot.GetInstanceID()))
                    {
                        savedCount = Settings.Instance.productCounts[displaySlot.GetInstanceID()].ProductCount;
                    }

                    int itemsToAdd = savedCount;

                    var maxProductCount = palletProduct.GridLayoutOnPallet.productCount;

                    // Example: saved count 120 and a new layout productCount of 100 put 20 on the
                    // refund list at the slot's current price, and 100 are spawned.
                    if (itemsToAdd > maxProductCount)
                    {
                        int excessItems = itemsToAdd - maxProductCount;
                        AddToRefundList(refundList, productID, excessItems, displaySlot.m_CurrentPrice, displaySlot);
                        itemsToAdd = maxProductCount;
                    }

                    // FirstItemCount is raised here by the same number that is then passed to
                    // SpawnProduct.
                    displaySlot.Data.FirstItemCount += itemsToAdd;
                    displaySlot.SpawnProduct(productID, itemsToAdd);

                    UpdateLabel(displaySlot);

                    Helper.Log($"Added {itemsToAdd} products to pallet {pallet.name} (Product ID: {productID}).", "Msg");
                }
            }

            // Surplus is paid for every entry, whether or not the product is still defined, unlike
            // ProcessRefunds.
            ProcessSurplusRefunds(refundList);
            // All saved counts are dropped, so a second refill without a new clearing pass
            // restores nothing.
            Settings.Instance.productCounts.Clear();
            Helper.Log("Finished adding 100 products to all pallets.", "Msg");
        }


        // Find an existing product in the DisplaySlot (or stop if none exist)
        private Product GetExistingProduct(DisplaySlot displaySlot)
        {

            // Returns the first Product under the slot, or null when there is none or the slot is
            // not pallet furniture.
            Product existingProduct = displaySlot.GetComponentsInChildren<Product>().FirstOrDefault();

            if (displaySlot.Display.Data.FurnitureID != Helper.FurnitureID) return null;
            if (existingProduct != null)
            {
                Helper.Log($"Reusing existing product for DisplaySlot {displaySlot.Data.FirstItemID}", "Msg");
                return existingProduct;
            }

            Helper.Log($"No existing product found in DisplaySlot {displaySlot.Data.FirstItemID}", "Msg");
            return null;
        }

        // Ensure product is placed correctly on pallet
        private void ApplyCorrectPositioning(DisplaySlot displaySlot, Product product, GridLayout3D.GridLayout gridLayout, int index)
        {
            if (displaySlot.Display.Data.FurnitureID != Helper.FurnitureID) return;
            if (displaySlot.Display.DisplayType != (DisplayType)Helper.FurnitureID) return;
            if (gridLayout == null)
            {
                Helper.Log("GridLayout is null! Cannot apply product positioning.", "Msg");
                return;
            }
            // The position comes from ItemPosition.GetPosition for this index in the layout. The
            // rotation is productAngles read as Euler degrees.
            Vector3 correctPosition = ItemPosition.GetPosition(gridLayout, index);
            Quaternion correctRotation = Quaternion.Euler(gridLayout.productAngles);

            // Parenting comes first so that the local position and rotation below are taken
            // relative to the slot.
            product.transform.SetParent(displaySlot.transform);

            product.transform.localPosition = correctPosition; // Position it properly on the pallet
            product.transform.localRotation = correctRotation; // Rotate it correctly

            Helper.Log($"Product {product.name} repositioned to {correctPosition}", "Msg");
        }
        // Update separators and ensure they work with products
        private void UpdateProductPositions(DisplaySlot displaySlot, PalletProduct palletProduct)
        {
            if (displaySlot.Display.Data.FurnitureID != Helper.FurnitureID) return;

            // If the DisplaySlot contains products, recalculate their positions
            List<Product> products = displaySlot.GetComponentsInChildren<Product>().ToList();

            // Ensure the products are properly retained and placed correctly
            foreach (var product in products)
            {
                // Each child product is registered again with the slot under the pallet product's
                // ID.
                displaySlot.AddProduct(palletProduct.ProductSO.ID, product); // Ensures products remain in the display
            }
            Helper.Log($"Updated product positions for DisplaySlot {displaySlot.Data.FirstItemID}.", "Msg");
        }

        // Ensure product labels update correctly
        private void UpdateLabel(DisplaySlot displaySlot)
        {
            if (displaySlot.Display.Data.FurnitureID != Helper.FurnitureID) return;
            if (displaySlot.Display.DisplayType != (DisplayType)Helper.FurnitureID) return;
            // The label, SetLabel and SetPriceTag are private members reached by reflection. Each
            // step is skipped quietly if its member is not found.
            FieldInfo labelField = displaySlot.GetType().GetField("m_Label", BindingFlags.NonPublic | BindingFlags.Instance);
            if (labelField != null)
            {
                var label = labelField.GetValue(displaySlot) as Label;
                if (label != null)
                {
                    // The label count is set before SetLabel and SetPriceTag run, so they redraw
                    // with the slot's current FirstItemCount.
                    label.ProductCount = displaySlot.Data.FirstItemCount; // Sync with actual count

                    // Call `SetLabel()` using reflection
                    MethodInfo setLabelMethod = displaySlot.GetType().GetMethod("SetLabel", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (setLabelMethod != null)
                    {
                        setLabelMethod.Invoke(displaySlot, null);
                    }
                    MethodInfo setPriceTag = displaySlot.GetType().GetMethod("SetPriceTag", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (setPriceTag != null)
                    {
                        setPriceTag.Invoke(displaySlot, null);
                    }

                    Helper.Log($"Updated label for DisplaySlot {displaySlot.Data.FirstItemID}, new count: ", "Msg");
                }
            }
        }

        private void RemoveAllProducts(DisplaySlot displaySlot)
        {
            if (displaySlot.Display.Data.FurnitureID != Helper.FurnitureID) return;
            if (displaySlot.Display.DisplayType != (DisplayType)Helper.FurnitureID) return;

            Helper.Log($"Removing products from DisplaySlot {displaySlot.Data.FirstItemID}...", "Msg");

            // Create a single refund list to store all products that need refunds
            List<RefundEntry> refundList = new List<RefundEntry>();

            // Get the current DisplaySlot's product info
            int productID = displaySlot.Data.FirstItemID;
            int displayID = displaySlot.GetInstanceID();
            int productCount = displaySlot.Data.FirstItemCount;
            float productPrice = displaySlot.m_CurrentPrice;


            // Saved before anything is removed, so the refill sees the count the slot had. An
            // earlier entry for the same slot is overwritten.
            Settings.Instance.productCounts[displayID] = new Settings.PalletList(displayID, productID, productCount);

            Helper.Log($"Saved count for ProductID {productID}: {productCount}.", "Msg");

            // Products are taken one at a time, each adding 1 to this product's refund entry. A
            // null product ends the loop, since the loop relies on each take lowering
            // FirstItemCount.
            while (displaySlot.Data.FirstItemCount > 0)
            {
                Product product = displaySlot.TakeProductFromDisplay();
                if (product != null)
                {
                    AddToRefundList(refundList, productID, 1, productPrice, displaySlot);
                    Destroy(product.gameObject);
                }
                else
                {
                    Helper.Log($"Warning: `TakeProductFromDisplay()` failed for DisplaySlot {displaySlot.Data.FirstItemID}.", "Msg");
                    break;
                }
            }

            // Products still left in the private m_Products list are destroyed and counted for
            // refund as well, and the list is emptied in place.
            FieldInfo productListField = displaySlot.GetType().GetField("m_Products", BindingFlags.NonPublic | BindingFlags.Instance);
            if (productListField != null)
            {
                var productList = productListField.GetValue(displaySlot) as List<Product>;
                if (productList != null && productList.Count > 0)
                {
                    foreach (var product in productList)
                    {
                        AddToRefundList(refundList, productID, 1, productPrice, displaySlot);
                        Destroy(product.gameObject);
                    }
                    productList.Clear();
                    productListField.SetValue(displaySlot, productList);
                }
            }

            // Separator children are collected into a list first and then destroyed, so the loop
            // does not walk the transform while removing from it.
            Transform separators = displaySlot.transform.Find("Separators"); 

            if (separators != null && separators.childCount > 0)
            {
                List<GameObject> toDestroy = new List<GameObject>();
                foreach (Transform child in separators)
                {
                    toDestroy.Add(child.gameObject);
                }

                foreach (var separator in toDestroy)
                {
                    Destroy(separator);
                }

                Helper.Log($"Removed all separators from DisplaySlot {displaySlot.Data.FirstItemID}.", "Msg");
            }

            // Process refunds **after** all items are removed
            ProcessRefunds(refundList);

            Helper.Log($"Successfully removed all products and separators from DisplaySlot {displaySlot.Data.FirstItemID}.", "Msg");
        }


        // Private helper to store refund info
        private void AddToRefundList(List<RefundEntry> refundList, int productID, int count, float price, DisplaySlot displaySlot)
        {
            // Entries for non-pallet slots are ignored. Counts are merged per product ID, and the
            // price of the first entry is kept. Example: three calls for ID 5 at price 2.5 give
            // one entry with Count 3 and Price 2.5.
            if (displaySlot.Display.Data.FurnitureID != Helper.FurnitureID) return;

            RefundEntry existingEntry = refundList.FirstOrDefault(e => e.ProductID == productID);

            if (existingEntry != null)
            {
                existingEntry.Count += count;
            }
            else
            {
                refundList.Add(new RefundEntry { ProductID = productID, Count = count, Price = price });
            }
        }

        // Class to store refund information
        private class RefundEntry
        {
            public int ProductID { get; set; }
            public int Count { get; set; }
            public float Price { get; set; }
        }

        // Process refunds after all removals are done
        private void ProcessRefunds(List<RefundEntry> refundList)
        {
            // Only products no longer in PalletProductManager are paid for; example: 3 items at
            // 2.5 pay 7.5. Products still defined are removed without payment and come back in the
            // refill.
            float totalRefund = 0f;
            foreach (var entry in refundList)
            {
                var productExists = MyBox.Singleton<PalletProductManager>.Instance.PalletProducts.Any(pp => pp.ProductSO.ID == entry.ProductID);
                if (!productExists)
                {

                    float refundPerItem = entry.Price;

                    float refund = refundPerItem * entry.Count;

                    totalRefund += refund;

                    Helper.Log($"Refunded {refund} for {entry.Count}x ProductID: {entry.ProductID} at {entry.Price} each.", "Msg");
                }
            }

            if (totalRefund > 0)
            {
                RefundPlayer(totalRefund);
                refundList = new List<RefundEntry>();
                totalRefund = 0;
            }
        }

        private void ProcessSurplusRefunds(List<RefundEntry> refundList)
        {
            // Every entry is paid as Price times Count, summed into a single payment to the
            // player.
            float totalRefund = 0f;

            foreach (var entry in refundList)
            {
                float refund = entry.Price * entry.Count;

                totalRefund += refund;

                Helper.Log($"Refunded {refund} for {entry.Count}x ProductID: {entry.ProductID} at {entry.Price} each.", "Msg");
            }

            if (totalRefund > 0)
            {
                RefundPlayer(totalRefund);
                refundList = new List<RefundEntry>();
                totalRefund = 0;
            }
        }

        // Refund the player
        private void RefundPlayer(float amount)
        {
            Helper.Log($"RefundPlayer called with amount: {amount}", "Msg");

            // With no MoneyManager nothing is paid and no sound plays.
            if (MyBox.Singleton<MoneyManager>.Instance == null)
            {
                Helper.Log("MoneyManager is null!", "Msg");
                return;
            }

            float oldBalance = MoneyManager.Instance.Money;
            Helper.Log($"Old Balance: {oldBalance}", "Msg");

            // The amount is added through MoneyManager as checkout income; the balances before and
            // after are logged.
            MoneyManager.Instance.MoneyTransition(amount, MoneyManager.TransitionType.CHECKOUT_INCOME, true);

            float newBalance = MoneyManager.Instance.Money;
            Helper.Log($"New Balance: {newBalance}", "Msg");

            // The sounds play only when an SFXManager instance exists.
            MyBox.Singleton<SFXManager>.Instance?.PlayCheckoutSFX();
            MyBox.Singleton<SFXManager>.Instance?.PlayCashRegister(false);
        }




        /// <summary>
        /// Destroys the products in m_Products and empties the list. Unlike RemoveAllProducts, it
        /// saves no count, pays no refund and has no furniture check.
        /// </summary>
        private void ClearProductsFromDisplaySlot(DisplaySlot displaySlot)
        {
            FieldInfo productListField = displaySlot.GetType().GetField("m_Products", BindingFlags.NonPublic | BindingFlags.Instance);

            if (productListField != null)
            {
                var productList = productListField.GetValue(displaySlot) as List<Product>;
                if (productList != null)
                {
                    // Destroy all products individually
                    foreach (var product in productList)
                    {
                        Destroy(product.gameObject); // Removes physical objects from the scene
                    }

                    productList.Clear(); // Clears internal list
                    productListField.SetValue(displaySlot, productList); // Save back the empty list
                }
            }
        }

        /// <summary>
        /// Destroys the "Pallet Product Manager" child under the "---MANAGERS---" object, but only
        /// while an IDManager instance exists. If either object is missing, it only logs.
        /// </summary>
        public static void DestroyPalletProducts()
        {
            if (MyBox.Singleton<IDManager>.Instance)
            {
                GameObject managersObject = GameObject.Find("---MANAGERS---");
                if (managersObject != null)
                {
                    Transform child = managersObject.transform.Find("Pallet Product Manager");
                    if (child != null)
                    {
                        Destroy(child.gameObject);

                        Helper.Log("Completed DestroyPalletProducts", "Msg");
                    }
                    else
                    {
                        Helper.Log("Pallet Product Manager not found, skipping DestroyPalletProducts", "Msg");
                    }
                }
                else
                {
                    Helper.Log("---MANAGERS--- object not found, skipping DestroyPalletProducts", "Msg");
                }

            }

        }
        /// <summary>
        /// Sets the static Instance; it must run before other code uses ReloadWood.Instance.
        /// </summary>
        public void Int()
        {
            Instance = this; 
        }
    }
}
