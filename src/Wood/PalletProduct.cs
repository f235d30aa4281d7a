/*
 * Holds one product's pallet settings: its own ProductSO copy, grid layout, separator flag and
 * mesh height, read by HandleSeparators.
 */
using TMPro;
using UnityEngine;
using MeshFilter = UnityEngine.MeshFilter;
using Object = System.Object;

namespace SMS_PalletsDisplay.Wood
{
    public class PalletProduct
    {
        public ProductSO ProductSO;
        public GridLayout3D.GridLayout GridLayoutOnPallet;
        public bool UseSeparators;
        public float MeshHeight;

        public PalletProduct(ProductSO productSO, bool useSeparators = false, float meshHeight = 0f)
        {
            // A cloned ProductSO, so setting its display type leaves the shared asset unchanged.
            ProductSO = UnityEngine.Object.Instantiate<ProductSO>(productSO);
            ProductSO.ProductDisplayType = (DisplayType)Helper.FurnitureID;
            UseSeparators = useSeparators;
            MeshHeight = meshHeight;
            Helper.Log("Completed PalletProduct");
        }
    }
}
