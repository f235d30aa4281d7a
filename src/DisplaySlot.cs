/*
 * Harmony prefixes on DisplaySlot that take over adding, fullness checks, spawning, taking and
 * initialization for slots on displays whose DisplayType equals Helper.FurnitureID, laying
 * products out by the matching PalletProduct's GridLayoutOnPallet. All of them work on the slot's
 * Data (FirstItemID, FirstItemCount, Products) and, through reflection, on its m_Products list,
 * m_Highlightable and m_Label. Products are kept in placement order, so the product at index n
 * sits at grid position n. Adding appends at index FirstItemCount and then increments it, and
 * taking removes the last entry and decrements it. Initialize clamps the saved count to the grid
 * capacity and rebuilds the products through SpawnProduct, which is also patched here. A prefix
 * that returns false skips the game's method, and one that returns true lets it run.
 */
using GridLayout3D;
using HarmonyLib;
using Lean.Pool;
using MyBox;
using DG.Tweening;
using UnityEngine;
using System.Collections.Generic;
using SMS_PalletsDisplay.Wood;
using System.Reflection;
using System.Linq;
using System;

namespace SMS_PalletsDisplay
{
    public static class DisplaySlotAddProductPatch
    {
        /// <summary>
        /// Replaces AddProduct for furniture displays. The product is placed at the next free grid
        /// cell, and the count, label, highlight and separators are updated.
        /// </summary>
        [HarmonyPatch(typeof(DisplaySlot), "AddProduct")]
        static bool Prefix(DisplaySlot __instance, int productID, Product item)
        {
            Helper.Log("Entering AddProduct Prefix", "Msg");

            // Check if the display type is Furniture(Wood)
            if ((int)__instance.Display.DisplayType == Helper.FurnitureID)
            {
                Helper.Log("Displayslot Ran@@@", "Msg");
        
                // SetPriceTag and SetLabel are non-public, so they are looked up by name and
                // invoked through reflection further down.
                var mSetPriceTag = __instance.GetType().GetMethod("SetPriceTag", BindingFlags.Instance | BindingFlags.NonPublic);
                Helper.Log($"mSetPriceTag method: {mSetPriceTag != null}", "Msg");
                var mSetLabel = __instance.GetType().GetMethod("SetLabel", BindingFlags.Instance | BindingFlags.NonPublic);
                Helper.Log($"mSetLabel method: {mSetLabel != null}", "Msg");

                // Check if DisplaySlot has no product data
                if (!__instance.Data.HasProduct)
                {
                    Helper.Log("No product found in DisplaySlot, proceeding with product addition", "Msg");

                    // Remove existing display slot if the first item ID does not match
                    if (__instance.Data.FirstItemID > 0 && __instance.Data.FirstItemID != productID)
                    {
                        Helper.Log($"First item ID mismatch, removing old display slot with ID {__instance.Data.FirstItemID}", "Msg");
                        Singleton<DisplayManager>.Instance.RemoveDisplaySlot(__instance.Data.FirstItemID, __instance);
                        // Clear the products in the slot
                        __instance.Data.Products.Clear();
                    }

                    // Update DisplaySlot data with new product information
                    __instance.Data.Products[productID] = 0;
                    mSetPriceTag.Invoke(__instance, null);
                    mSetLabel.Invoke(__instance, null);
                    // Registers the slot under the new product ID with DisplayManager, after its
                    // product entry, price tag and label have been set.
                    Singleton<DisplayManager>.Instance.AddDisplaySlot(productID, __instance);
                    Helper.Log("DisplaySlot successfully updated with new product", "Msg");
                }

                // Find the corresponding PalletProduct and GridLayout
                var palletProduct = Singleton<PalletProductManager>.Instance.PalletProducts.First(
                    pp => pp.ProductSO.ID == __instance.Data.FirstItemID);
                // First throws if no pallet product matches, so FirstItemID must belong to a
                // registered pallet product by this point.
                Helper.Log($"PalletProduct found with ID {palletProduct.ProductSO.ID}", "Msg");

                var gridLayout = palletProduct.GridLayoutOnPallet;
                Helper.Log($"GridLayout retrieved: Position = , Angles = {gridLayout.productAngles}", "Msg");

                // Calculate position and rotate the product
                var position = ItemPosition.GetPosition(gridLayout, __instance.Data.FirstItemCount);

                // Setting product transform
                item.transform.SetParent(__instance.transform);
                // Tweens the item to its cell over 0.3 seconds with one hop of height 0.3, while
                // it rotates to the layout angles and scales to scaleMultiplier.
                item.transform.DOLocalJump(position, 0.3f, 1, 0.3f);
                item.transform.DOLocalRotateQuaternion(Quaternion.Euler(gridLayout.productAngles), 0.3f);
                item.transform.DOScale(gridLayout.scaleMultiplier, 0.2f);
                Helper.Log("Product transform set and animated.", "Msg");

                // Accessing m_Products via reflection
                var mProductsField = __instance.GetType().GetField("m_Products", BindingFlags.Instance | BindingFlags.Public);
                var existingProducts = mProductsField.GetValue(__instance) as List<Product>;
                Helper.Log($"Products list size before addition: {existingProducts.Count}", "Msg");

                // Adding product to m_Products list
                existingProducts.Add(item);
                mProductsField.SetValue(__instance, existingProducts);
                Helper.Log("Product added to m_Products list", "Msg");

                var mHighlightableField = __instance.GetType().GetField("m_Highlightable", BindingFlags.Instance | BindingFlags.NonPublic);
                var highlightable = mHighlightableField.GetValue(__instance) as Highlightable;
                // Passing true adds the item's renderers, including inactive children, so the slot
                // highlight covers the new product.
                highlightable.AddOrRemoveRenderer(item.GetComponentsInChildren<Renderer>(true), true);
                mHighlightableField.SetValue(__instance, highlightable);
                Helper.Log("Highlightable updated with product renderer", "Msg");

                var mLabelField = __instance.GetType().GetField("m_Label", BindingFlags.Instance | BindingFlags.NonPublic);
                var mLabel = mLabelField.GetValue(__instance) as Label;
                // The count is incremented only after the position is taken, and the label is then
                // set to the new total.
                __instance.Data.FirstItemCount++;
                mLabel.ProductCount = __instance.Data.FirstItemCount;
                Helper.Log($"Updated m_Label with new product count: ", "Msg");
                mLabelField.SetValue(__instance, mLabel);
               
                Helper.HandleSeparators(palletProduct, __instance, __instance.ProductCount);
                Helper.Log("Separators handled", "Msg");

                // Skip original method
                return false;
            }

            Helper.Log("Prefix skipped, condition not met", "Msg");
            return true;
        }

        /// <summary>
        /// Makes Full depend on the pallet grid capacity rather than the game's own limit.
        /// </summary>
        public static class DisplaySlotFullPatch
        {
            [HarmonyPatch(typeof(DisplaySlot), "Full", MethodType.Getter)]
            static bool Prefix(DisplaySlot __instance, ref bool __result)
            {
                if ((int)__instance.Display.DisplayType == Helper.FurnitureID)
                {
                    // A slot with no product ID is never full, and the pallet lookup is skipped.
                    if (__instance.Data.FirstItemID == 0)
                    {
                        __result = false;
                        return false;
                    }
                        

                    var Layout = Singleton<PalletProductManager>.Instance.PalletProducts.
                            First(pp => pp.ProductSO.ID == __instance.Data.FirstItemID).GridLayoutOnPallet;

                    // The slot is full once the stored count reaches the grid's productCount. For
                    // example, with productCount 12, a count of 12 gives true and a count of 11
                    // gives false.
                    __result = __instance.Data.FirstItemID != 0 && __instance.Data.FirstItemCount >= Layout.productCount;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Rebuilds a stack of count products in one go, with no animation, placing each one
        /// directly at its grid cell.
        /// </summary>
        public static class DisplaySlotSpawnProductPatch
        {
            [HarmonyPatch(typeof(DisplaySlot), "SpawnProduct")]
            static bool Prefix(DisplaySlot __instance, int productID, int count)
            {
                Helper.Log($"SpawnPRODUCT YA", "Msg");

                // The display is found through the parent hierarchy. If there is none, the game's
                // SpawnProduct handles the call.
                var mDisplay = __instance.GetComponentInParent<Display>();

                // Check if mDisplay is null after the assignment
                if (mDisplay == null)
                {
                    Helper.Log("Display component not found on the parent of DisplaySlot.", "Msg");
                    return true;  // Exit early if no display is found
                }                
              
                Helper.Log(mDisplay.DisplayType.ToString(), "Msg");
                Helper.Log(Helper.FurnitureID.ToString(), "Msg");
               
                // The display type and FurnitureID are compared as text, and any mismatch leaves
                // the call to the game.
                if (mDisplay.DisplayType.ToString() != Helper.FurnitureID.ToString())
                    return true;  // Not the type we need, skip custom logic

                // Check if the product exists in the pallet manager list
               bool palletProductExists = Singleton<PalletProductManager>.Instance.PalletProducts.Exists(pp => pp.ProductSO.ID == productID);
            
                if (!palletProductExists)
                {
                    Helper.Log("palletProductExists is null or does not exsist", "Msg");
                    return true;  // Handle missing pallet product
                }

                // Find the PalletProduct corresponding to the ProductID
                var palletProduct = Singleton<PalletProductManager>.Instance.PalletProducts.FirstOrDefault(
                    pp => pp.ProductSO.ID == productID);

                // Check if the PalletProduct is null
                if (palletProduct == null)
                {

                    Helper.Log($"ProductSO is null for productID: {productID}", "Msg");
                    return true;  // Handle missing product data
                }

                if (palletProduct.ProductSO == null)
                {
                    Helper.Log($"Product data is null for productID: {productID}", "Msg");
                    return true;
                }
               Helper.Log("Step4", "Msg"); 
               
                Helper.Log("Step 5 "+palletProduct.ProductSO.ProductDisplayType.ToString(), "Msg");
                // The custom placement runs only when the product's own display type matches
                // FurnitureID as text. Otherwise the original method runs.
                if (palletProduct.ProductSO.ProductDisplayType.ToString() == Helper.FurnitureID.ToString())
                { 
                    Helper.Log("Step 1: Checking ProductDisplayType against Helper.FurnitureID.", "Msg");

                    // Each pass places the item with index itemCount, so a count of 3 fills grid
                    // cells 0, 1 and 2.
                    for (int itemCount = 0; itemCount < count; itemCount++)
                    {
                        Helper.Log($"Step 2: Iterating, itemCount = {itemCount}", "Msg");

                        // Separators are handled before each spawn, using the count once this
                        // item is added, as AddProduct does.
                        Helper.HandleSeparators(palletProduct, __instance, itemCount + 1);
                        Helper.Log($"Step 3: Handled separators for itemCount = {itemCount}", "Msg");

                        // Products are taken from the LeanPool pool and parented to the slot, so
                        // the local position, rotation and scale set below are relative to the
                        // slot.
                        Product product = LeanPool.Spawn<Product>(Singleton<IDManager>.Instance.ProductSO(productID).ProductPrefab, __instance.transform);

                        if (product == null)
                        {
                            Helper.Log($"Step 4: Failed to spawn product for productID: {productID}", "Msg");
                        }
                        else
                        {
                            Helper.Log($"Step 5: Product spawned for productID: {productID}, itemCount = {itemCount}", "Msg");
                            product.transform.localPosition = ItemPosition.GetPosition(palletProduct.GridLayoutOnPallet, itemCount);

                            Helper.Log($"Step 7: Position set for productID: {productID}, itemCount = {itemCount}", "Msg");
                            product.transform.localRotation = Quaternion.Euler(palletProduct.GridLayoutOnPallet.productAngles);
                            product.transform.localScale = Vector3.one * palletProduct.GridLayoutOnPallet.scaleMultiplier;
                            Helper.Log($"Step 8: Rotation and scale set for productID: {productID}, itemCount = {itemCount}", "Msg");

                            // Access and update fields
                            FieldInfo mProductsField = __instance.GetType().GetField("m_Products", BindingFlags.Instance | BindingFlags.Public);
                                // If a reflected field or its value is missing, returning true
                                // hands the spawn over to the original method.
                                if (mProductsField == null)
                                {
                                    Helper.Log("mProducts is null", "Msg");
                                    return true;
                                }

                            FieldInfo mHighlightableField = __instance.GetType().GetField("m_Highlightable", BindingFlags.Instance | BindingFlags.NonPublic);
                                if (mHighlightableField == null)
                                {
                                    Helper.Log("mHighlightable is null", "Msg");
                                    return true;
                                }
                            var mProducts = mProductsField.GetValue(__instance) as List<Product>;
                                if (mProducts == null)
                                {
                                    Helper.Log("m_Products is null", "Msg");
                                    return true;
                                }

                            var mHighlightable = mHighlightableField.GetValue(__instance) as Highlightable;
                                if (mHighlightable == null)
                                {
                                    Helper.Log("m_Highlightable is null", "Msg");
                                    return true;
                                }


                            if (mProducts == null || mHighlightable == null)
                            {
                                Helper.Log("Step 9: Failed to access m_Products or m_Highlightable fields.", "Msg");
                            }
                            else
                            {
                                Helper.Log("Step 10: Successfully accessed m_Products and m_Highlightable fields.", "Msg");
                                // The product is appended after the earlier ones, which keeps list
                                // order equal to grid order for later removal.
                                mProducts.Add(product);
                                mHighlightable.AddOrRemoveRenderer(product.GetComponentsInChildren<Renderer>(true), true);
                                mProductsField.SetValue(__instance, mProducts);
                                mHighlightableField.SetValue(__instance, mHighlightable);
                                Helper.Log($"Step 11: Product added to m_Products and m_Highlightable for productID: {productID}, itemCount = {itemCount}", "Msg");
                            }
                        }

                    }

                    // The slot is registered with DisplayManager only if at least one product was
                    // requested.
                    if (count > 0)
                    {
                        Singleton<DisplayManager>.Instance.AddDisplaySlot(productID, __instance);
                        Helper.Log("Step 12: Display slot added for productID: " + productID.ToString(), "Msg");
                    }

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Replaces TakeProductFromDisplay for furniture displays whose pallet product uses
        /// separators. The last placed product is removed, along with a separator when a layer
        /// boundary is crossed.
        /// </summary>
        public static class DisplaySlotTakeProductFromDisplayPatch
        {
            [HarmonyPatch(typeof(DisplaySlot), "TakeProductFromDisplay")]
            static bool Prefix(DisplaySlot __instance, ref Product __result)
            {
                // Products without a pallet entry, or without separators, fall back to the game's
                // method.
                if ((int)__instance.Display.DisplayType != Helper.FurnitureID)
                    return true;

                // Accessing necessary information
                var palletProduct = Singleton<PalletProductManager>.Instance.PalletProducts.FirstOrDefault(
                    pp => pp.ProductSO.ID == __instance.ProductID);

                // Check if the product requires separators
                if (palletProduct == null || !palletProduct.UseSeparators)
                    return true;

                // Access private fields using reflection
                FieldInfo mProductsField = __instance.GetType().GetField("m_Products", BindingFlags.Instance | BindingFlags.Public);
                List<Product> mProducts = mProductsField.GetValue(__instance) as List<Product>;

                FieldInfo mPriceTagField = __instance.GetType().GetField("m_PriceTag", BindingFlags.Instance | BindingFlags.NonPublic);
                PriceTag mPriceTag = mPriceTagField.GetValue(__instance) as PriceTag;

                FieldInfo mHighlightableField = __instance.GetType().GetField("m_Highlightable", BindingFlags.Instance | BindingFlags.NonPublic);
                Highlightable mHighlightable = mHighlightableField.GetValue(__instance) as Highlightable;

                FieldInfo mLabelField = __instance.GetType().GetField("m_Label", BindingFlags.Instance | BindingFlags.NonPublic);
                Label mLabel = mLabelField.GetValue(__instance) as Label;

                // An empty slot skips the original and leaves __result unchanged.
                if (!__instance.Data.HasProduct)
                    return false;

                // The last placed product sits at index FirstItemCount minus one. With a count of
                // 5, m_Products[4] is removed and the count drops to 4.
                Product product = mProducts[__instance.Data.FirstItemCount - 1];
                mProducts.RemoveAt(__instance.Data.FirstItemCount - 1);
                __instance.Data.FirstItemCount--;

                // The price tag is disabled only when both the count and the list show the slot is
                // empty.
                if (__instance.Data.FirstItemCount <= 0 && !(mProducts.Count > 0))
                    mPriceTag.DisableTag();

                // Passing false removes the taken product's renderers from the slot highlight.
                mHighlightable.AddOrRemoveRenderer(product.GetComponentsInChildren<Renderer>(true), false);
                mLabel.ProductCount = __instance.Data.FirstItemCount;

                // One layer holds x times y products. With a 3 by 4 placement, that is 12 per
                // layer.
                int totalProductsPerLayer = palletProduct.GridLayoutOnPallet.productPlacement.x * palletProduct.GridLayoutOnPallet.productPlacement.y;
                // When the remaining ProductCount is a positive multiple of one layer, such as 24
                // with 12 per layer, the loop destroys only the child at the last index of
                // Separators.
                if (__instance.ProductCount > 0 && __instance.ProductCount % totalProductsPerLayer == 0)
                {
                    // Remove the separator
                    Transform separatorsParent = __instance.transform.Find("Separators");
                    for (int i = 0; i < separatorsParent.childCount; i++)
                    {
                        if (i == separatorsParent.childCount - 1)
                        {
                            UnityEngine.Object.Destroy(separatorsParent.GetChild(i).gameObject);
                        }
                    }
                }

                __result = product;
                return false;
            }
        }
    }

    /// <summary>
    /// Rebuilds a slot from its saved m_ProductCountData, but only for products that have a pallet
    /// entry.
    /// </summary>
    public static class DisplaySlotInitializePatch
    {
        [HarmonyPatch(typeof(DisplaySlot), "Initialize")]
        static bool Prefix(DisplaySlot __instance)
        {
            // The saved quantity data is private, so it is read through reflection.
            FieldInfo mProductCountDataField = __instance.GetType().GetField("m_ProductCountData", BindingFlags.Instance | BindingFlags.NonPublic);
            var m_ProductCountData = mProductCountDataField.GetValue(__instance) as ItemQuantity;

            var mSetPriceTag = __instance.GetType().GetMethod("SetPriceTag", BindingFlags.Instance | BindingFlags.NonPublic);
            var mSetLabel = __instance.GetType().GetMethod("SetLabel", BindingFlags.Instance | BindingFlags.NonPublic);

            var palletProductExists = Singleton<PalletProductManager>.Instance.PalletProducts
                    .Exists(pp => pp.ProductSO.ID == m_ProductCountData.FirstItemID);

            // Products that are not pallet products keep the game's own initialization.
            if (!palletProductExists)
                return true;

            // An empty slot that keeps a label is registered and labeled. An empty slot without
            // one is left as is, and the original is skipped in both cases.
            if (!m_ProductCountData.HasProduct)
            {
                if (!m_ProductCountData.HasLabel)
                    return false;

                Singleton<DisplayManager>.Instance.AddDisplaySlot(m_ProductCountData.FirstItemID, __instance);
                mSetLabel.Invoke(__instance, null);
                return false;
            }

            var displayProduct = Singleton<PalletProductManager>.Instance.PalletProducts.FirstOrDefault(
               pp => pp.ProductSO.ID == m_ProductCountData.FirstItemID);

            // Clamps the saved count to the grid capacity. A saved count of 15 with productCount
            // 12 spawns 12.
            int maxProductCount = displayProduct.GridLayoutOnPallet.productCount;
            if (m_ProductCountData.FirstItemCount > maxProductCount)
                m_ProductCountData.FirstItemCount = maxProductCount;

            // This call goes through the SpawnProduct prefix above, which places the products and
            // registers the slot for furniture displays.
            __instance.SpawnProduct(m_ProductCountData.FirstItemID, m_ProductCountData.FirstItemCount);

            // Call additional methods
            mSetPriceTag.Invoke(__instance, null);
            // The price tag and label are set after spawning, so they reflect the rebuilt slot.
            mSetLabel.Invoke(__instance, null);

            return false;
        }
    }
}
