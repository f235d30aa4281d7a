/*
 * Holds shared wood-pallet state: a static Instance, a list of fired restocker IDs, and a map from
 * an int key to PalletList records of pallet ID, product ID and count.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace SMS_PalletsDisplay.Wood
{
    public class Settings
    {
        internal static Settings Instance { get; set; }

        /// <summary>
        /// Instance stays null until Int is called on some object.
        /// </summary>
        public void Int()
        {
            Instance = this;
        }
        public List<int> firedRestockerIds = new();

        internal Dictionary<int, PalletList> productCounts = new();
        public class PalletList
        {
            public int PalletId { get; set; }
            public int ProductId { get; set; }
            public int ProductCount { get; set; }
            public PalletList(int palletId, int productId, int productCount)
            {
                PalletId = palletId;
                ProductId = productId;
                ProductCount = productCount;
            }
        }
    }
}
