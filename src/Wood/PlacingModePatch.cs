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
        /// The original PlacingMode runs once, through the nested call made here with the caller's
        /// value; the guard lets that call reach it. Returning false then skips it for the outer
        /// call. Harmony still runs the Postfix, which clears the flag.
        /// </summary>
        public static bool Prefix(FurniturePlacingMode __instance, bool value, Material hologramMaterial = null)
        {
            
            if (isPrefixCalled)
            {
                return true; 
            }
            isPrefixCalled = true;

            Helper.Log("Force PlacingMode logic starts", "Msg");
            bool requestedValue = value;
            value = true;
            __instance.Furniture.position = __instance.Furniture.position;

            MethodInfo origMethod = typeof(FurniturePlacingMode).GetMethod("PlacingMode",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            origMethod.Invoke(__instance, new object[] { requestedValue, hologramMaterial });

            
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
