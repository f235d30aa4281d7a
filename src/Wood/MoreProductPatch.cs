/*
 * Calls WoodInt.InitializePalletProducts after ProductLicenseManager.Start; Priority.Last makes
 * this postfix run after other patches' postfixes on Start.
 */
using HarmonyLib;

namespace SMS_PalletsDisplay.Wood
{
    [HarmonyPatch(typeof(ProductLicenseManager), "Start")]
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    public class MoreProductPatch
    {
        public static void Postfix(ProductLicenseManager __instance)
        {
            Plugin.Log("ProductLicenseManager.Start() has finished!");
            WoodInt.InitializePalletProducts();
        }
    }
}
