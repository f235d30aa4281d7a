/*
 * Gives EmployeeTraining a handler that picks out this plugin's pallet display slots and reports
 * how many products each slot's grid layout holds.
 */
using System.Linq;
using MyBox;
using EmployeeTraining;
using HarmonyLib;
using UnityEngine;
using EmployeeTraining.api;

namespace SMS_PalletsDisplay.Wood
{
    public static class ETPPatch
    {
        public class CustomDisplayHandler : IModdedDisplayHandler
        {
            public bool IsTargetDisplay(DisplaySlot displaySlot)
            {
                Display display = displaySlot.GetComponentInParent<Display>();
                // A slot with no parent Display yields null, which never equals the furniture
                // type, so the slot is rejected.
                DisplayType? ownerType = display != null ? display.DisplayType : (DisplayType?)null;
                return ownerType == (DisplayType)Helper.FurnitureID;
            }

            public int GetProductCountOfGridLayout(DisplaySlot displaySlot)
            {
                // Finds the pallet product whose ID matches the slot's first item; First throws if
                // none matches.
                PalletProduct palletProduct = Singleton<PalletProductManager>.Instance.PalletProducts.First(
                    pp => pp.ProductSO.ID == displaySlot.Data.FirstItemID);
                return palletProduct.GridLayoutOnPallet.productCount;
            }
        }
    }
}
