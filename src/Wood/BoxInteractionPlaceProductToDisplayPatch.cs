using HarmonyLib;
using Lean.Pool;
using MyBox;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SMS_PalletsDisplay.Wood
{
    /// <summary>
    /// Takes over placing a product from the held box into a slot when that product has a pallet
    /// entry. All other products use the original placement.
    /// </summary>
    public static class BoxInteractionPlaceProductToDisplayPatch
    {
        [HarmonyPatch(typeof(BoxInteraction), "PlaceProductToDisplay")]
        static bool Prefix(BoxInteraction __instance)
        {
            var mCurrentDisplaySlotField = __instance.GetType().GetField("m_CurrentDisplaySlot", BindingFlags.NonPublic | BindingFlags.Instance);
            var m_CurrentDisplaySlot = mCurrentDisplaySlotField.GetValue(__instance) as DisplaySlot;
            var mBoxField = __instance.GetType().GetField("m_Box", BindingFlags.NonPublic | BindingFlags.Instance);
            var m_Box = mBoxField.GetValue(__instance) as Box;
            var mLastPlaceTimeField = __instance.GetType().GetField("m_lastPlaceTime", BindingFlags.NonPublic | BindingFlags.Instance);
            var m_lastPlaceTime = (float)mLastPlaceTimeField.GetValue(__instance);

            // Check for null reference and handle it
            if (m_CurrentDisplaySlot == null || m_Box == null || m_Box.Product == null)
            {
                return false;
            }

            // Update place time regardless of successful placement to lock early input spam
            m_lastPlaceTime = Time.time;
            // The time is written back to the field, since the local holds only a copy of the
            // float.
            mLastPlaceTimeField.SetValue(__instance, m_lastPlaceTime);

            // Get the product pallet info with a null check
            PalletProduct palletProduct = Singleton<PalletProductManager>.Instance.PalletProducts.FirstOrDefault(
                pp => pp.ProductSO.ID == m_Box.Product.ID);
            // Products without a pallet entry use the game's own placement rules.
            if (palletProduct == null)
            {
                return true;
            }

            // Check for display type mismatch
            if (m_Box.Product.ProductDisplayType != m_CurrentDisplaySlot.Display.DisplayType && m_CurrentDisplaySlot.Display.DisplayType != palletProduct.ProductSO.ProductDisplayType)
            {
                // A warning is raised only when the slot type differs from both the box product's
                // display type and the pallet product's.
                Singleton<WarningSystem>.Instance.RaiseInteractionWarning(InteractionWarningType.DIFFERENT_DISPLAY_TYPE, new string[]
                {
            m_Box.Product.ProductDisplayType.ToString()
                });
                return false;
            }
            // Check that the display has already the same product
            if (m_CurrentDisplaySlot.HasProduct)
            {
                // If the two IDs are different, it means that the display contains a different product
                if (m_Box.Product.ID != m_CurrentDisplaySlot.ProductID)
                {
                    // A slot already holding another product refuses the item.
                    Singleton<WarningSystem>.Instance.RaiseInteractionWarning(InteractionWarningType.DISPLAY_CONTAINS_A_DIFFERENT_PRODUCT, Array.Empty<string>());
                    return false;
                }
            }
            // Check if display is full
            if (m_CurrentDisplaySlot.Full)
            {
                // Full is the patched getter, so furniture slots are limited by grid capacity.
                Singleton<WarningSystem>.Instance.RaiseInteractionWarning(InteractionWarningType.DISPLAY_FULL, Array.Empty<string>());
                return false;
            }

            int productID = m_Box.Product.ID;
            // The product leaves the box only after all checks pass. If none comes back, nothing
            // is placed.
            Product productFromBox = m_Box.GetProductFromBox();
            if (productFromBox == null)
            {
                return false;
            }

            // Ensure the product is correctly transferred to the display slot
            m_CurrentDisplaySlot.AddProduct(productID, productFromBox);
            // The inventory records one more unit on display, matching the single item moved from
            // the box into the slot.
            Singleton<InventoryManager>.Instance.AddProductToDisplay(new ItemQuantity
            {
                Products = new Dictionary<int, int>
                {
            {
                productID,
                1
            }
                }
            });
            // Additional UI or sound handling
            if (Singleton<OnboardingManager>.Instance != null && Singleton<OnboardingManager>.Instance.Step == 2)
            {
                // The onboarding advances only when it is at step 2.
                Singleton<OnboardingManager>.Instance.NextStep();
            }
            Singleton<SFXManager>.Instance.PlayPlacingProductSFX();

            mCurrentDisplaySlotField.SetValue(__instance, m_CurrentDisplaySlot);
            return false; //super important to prevent crash
        }
    }
}
