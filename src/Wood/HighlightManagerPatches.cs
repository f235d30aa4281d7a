/*
 * Blocks HighlightManager.SetHighlight for display slots under a Display whose DisplayType equals
 * FurnitureID; every other highlightable passes through.
 */
using HarmonyLib;

namespace SMS_PalletsDisplay.Wood
{
    public static class HighlightManagerPatches
    {
        [HarmonyPatch(typeof(HighlightManager), nameof(HighlightManager.SetHighlight), typeof(Highlightable))]
        private static bool Prefix(HighlightManager __instance, Highlightable highlightable)
        {
            if (highlightable == null) return true;
            var displaySlot = highlightable.gameObject.GetComponent<DisplaySlot>();
            if (displaySlot == null) return true;
            var display = displaySlot.GetComponentInParent<Display>();
            // Returning false skips the original, so such a slot is not highlighted.
            var canHighlight = (int)display.DisplayType != Helper.FurnitureID;
            return canHighlight;
        }
    }
}
