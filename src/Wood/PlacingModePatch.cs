using MyBox;
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace SMS_PalletsDisplay.Wood
{
    [HarmonyPatch(typeof(FurniturePlacingMode), "PlacingMode")]
    public class PlacingModePatch
    {
        private static bool isPrefixCalled = false;

        /// <summary>
        /// Returning false skips the original PlacingMode. Harmony still runs the Postfix, which
        /// clears the flag, so the guard only lets a nested call made during this Prefix reach the
        /// original.
        /// </summary>
        public static bool Prefix(FurniturePlacingMode __instance, bool value, Material hologramMaterial = null)
        {
            
            if (isPrefixCalled)
            {
                return true; 
            }
            isPrefixCalled = true;

            Helper.Log("Force PlacingMode logic starts", "Msg");
            value = true;
            __instance.Furniture.position = __instance.Furniture.position;

            MethodInfo origMethod = typeof(FurniturePlacingMode).GetMethod("PlacingMode",
                BindingFlags.Instance | BindingFlags.NonPublic);

            
            return false; 
        }

        public static void Postfix(FurniturePlacingMode __instance, bool value, Material hologramMaterial = null)
        {
            Helper.Log("Force PlacingMode logic ends", "Msg");

            
            isPrefixCalled = false;

            FieldInfo placingColliderField = typeof(FurniturePlacingMode).GetField("m_PlacingCollider",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (placingColliderField != null)
            {
                Collider placingCollider = (Collider)placingColliderField.GetValue(__instance);
                if (placingCollider != null)
                {
                    // Disabling and re-enabling the collider makes Unity re-add it to the physics
                    // scene, so its overlaps are evaluated afresh.
                    placingCollider.enabled = false;
                    placingCollider.enabled = true;
                }
            }
        }
    }
}
