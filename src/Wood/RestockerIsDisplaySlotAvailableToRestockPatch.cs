using HarmonyLib;
using MyBox;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SMS_PalletsDisplay.Wood
{
    /// <summary>
    /// Harmony prefix that replaces the game's restock check for pallet displays, so only one
    /// restocker at a time is given slots of a given pallet product.
    /// </summary>
    public static class RestockerIsDisplaySlotAvailableToRestockPatch
    {
        /// <summary>
        /// Maps a pallet product ID to the restocker that claimed it. All restockers share it. An
        /// entry is removed when its own restocker finds the product full, and taken over when its
        /// restocker no longer exists (a fired restocker is destroyed).
        /// </summary>
        private static readonly Dictionary<int, Restocker> _restockingProducts = new Dictionary<int, Restocker>();

        [HarmonyPatch(typeof(Restocker), "IsDisplaySlotAvailableToRestock")]
        private static bool Prefix(Restocker __instance, ref bool __result, DisplaySlot displaySlot)
        {
            Display display = displaySlot.GetComponentInParent<Display>();
            Helper.Log($"DisplayType: {display.DisplayType}", "Msg");
            Helper.Log($"Helper.FurnitureID: {Helper.FurnitureID}", "Msg");

            // Skip if the display type doesn't match the expected furniture ID.
            if ((int)display.DisplayType != Helper.FurnitureID)
            {
                Helper.Log("Display type does not match FurnitureID.", "Msg");
                // Returning true lets the original method decide for every other display type.
                return true;
            }

            // Retrieve the m_MinFillRateForDisplaySlotsToRestock field via reflection.
            var minFillRateField = __instance.GetType().GetField("m_MinFillRateForDisplaySlotsToRestock", BindingFlags.NonPublic | BindingFlags.Instance);
            if (minFillRateField == null)
            {
                Helper.Log("Field 'm_MinFillRateForDisplaySlotsToRestock' not found.", "Msg");
                // Without the field the slot is reported as not restockable and the original
                // method is skipped.
                __result = false;
                return false;
            }
            float minFillRate = (float)minFillRateField.GetValue(__instance);
            Helper.Log($"Min Fill Rate: {minFillRate}", "Msg");

            // Validate the DisplaySlot data.
            if (displaySlot.Data == null || displaySlot.Data.FirstItemID <= 0)
            {
                // Slots with no data or an item ID of zero or below are never offered for
                // restocking here.
                Helper.Log("DisplaySlot data is null or FirstItemID is invalid.", "Msg");
                __result = false;
                return false;
            }

            // Find the corresponding PalletProduct using its ProductSO.ID.
            var palletProduct = Singleton<PalletProductManager>.Instance.PalletProducts
                .FirstOrDefault(pp => pp.ProductSO.ID == displaySlot.Data.FirstItemID);
            if (palletProduct == null)
            {
                // A product with no pallet entry is not restocked by anyone.
                Helper.Log("PalletProduct not found.", "Msg");
                __result = false;
                return false;
            }

            // Determine the maximum count for the product.
            double maxProductCount = palletProduct.GridLayoutOnPallet.productCount;
            // Example: a grid productCount of 24 with 20 on the slot needs restocking; at 24 it
            // does not.
            double currentProductCount = displaySlot.Data.FirstItemCount;
            Helper.Log($"Pallet Product ID: {palletProduct.ProductSO.ID}", "Msg");
            Helper.Log($"Max Product Count: {maxProductCount}", "Msg");
            Helper.Log($"Current Item Count: {currentProductCount}", "Msg");
            bool needsRestock = currentProductCount < maxProductCount;
            Helper.Log($"Needs Restocking: {needsRestock}", "Msg");

            if (needsRestock)
            {
                int productId = palletProduct.ProductSO.ID;
                // If already assigned to a different restocker that still exists, skip this product.
                if (_restockingProducts.ContainsKey(productId) && _restockingProducts[productId] != __instance && _restockingProducts[productId] != null)
                {
                    // Another live restocker holds the claim, so this one gets false until that
                    // claim is released.
                    Helper.Log("Another restocker is already working on this product.", "Msg");
                    __result = false;
                    return false;
                }
                // Claim this product for the current restocker.
                _restockingProducts[productId] = __instance;
            }
            else
            {
                // If the product no longer needs restocking and it's claimed by this restocker, release it.
                int productId = palletProduct.ProductSO.ID;
                // Only the claiming restocker releases here; a destroyed owner's claim is taken
                // over above.
                if (_restockingProducts.ContainsKey(productId) && _restockingProducts[productId] == __instance)
                {
                    _restockingProducts.Remove(productId);
                }
            }

            __result = needsRestock;
            Helper.Log($"Final Result: {__result}", "Msg");
            // Always false from here on, so the original check never runs for pallet displays.
            return false;
        }
    }
}
