/*
 * Two Harmony postfixes move each Label onto the Interactable layer after DisplaySetup, and each
 * PriceTag after SetPrice, so the layer is set again every time those methods run.
 */
using HarmonyLib;
using UnityEngine;

namespace SMS_PalletsDisplay.Wood
{
    public class scannerPatch
    {
        [HarmonyPatch(typeof(Label), "DisplaySetup")]
        [HarmonyPostfix]
        public static void PostfixLabelDisplaySetup(Label  __instance)
        {
            __instance.gameObject.layer = LayerMask.NameToLayer("Interactable");
        }
        [HarmonyPatch(typeof(PriceTag), "SetPrice")]
        [HarmonyPostfix]
        public static void PostfixPriceTagSetPrice(PriceTag __instance)
        {
            __instance.gameObject.layer = LayerMask.NameToLayer("Interactable");
        }
    }
}
