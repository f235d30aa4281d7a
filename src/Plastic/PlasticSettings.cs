/*
 * Holds shared plastic pallet state, reachable through Instance once Int has run: pallet records
 * of pallet ID, product ID and product count stored by int key, and a list of restocker IDs.
 */
using MyBox;
using System.Collections.Generic;
using UnityEngine;

namespace SMS_PalletsDisplay.Plastic
{
    public class PlasticSettings
    {
        internal static PlasticSettings Instance { get; set; }
        public void Int() => Instance = this;

        /// <summary>
        /// Keyed by an int; each value keeps its own pallet ID alongside its product ID and count.
        /// </summary>
        internal Dictionary<int, PlasticPalletList> productCounts = new Dictionary<int, PlasticPalletList>();
        public List<int> firedRestockerIds = new List<int>();
        public class PlasticPalletList
        {
            public int PalletId { get; set; }
            public int ProductId { get; set; }
            public int ProductCount  { get; set; } 
            public PlasticPalletList(int palletId, int productId, int productCount)
            {
                PalletId = palletId;
                ProductId = productId;
                ProductCount = productCount;
            }
        }
    }
}
