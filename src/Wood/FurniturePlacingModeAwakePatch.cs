/*
 * Harmony prefix on FurniturePlacingMode.Awake that fills the private fields of a newly added
 * placing mode with parts of Helper.CurrentPallet, so a pallet built in code can be placed like
 * game furniture. It acts only while Helper.CreatingPallet is raised, which CreatePallet does
 * before adding the component, and it lowers the flag at once so any other Awake passes through
 * unchanged. Fields are written by reflection through SetField, which logs and swallows failures,
 * so one missing field does not stop the rest.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SMS_PalletsDisplay.Wood
{
    public static class FurniturePlacingModeAwakePatch
    {
        [HarmonyPatch(typeof(FurniturePlacingMode), "Awake")]
        private static void Prefix(FurniturePlacingMode __instance)
        {
            try
            {
                Helper.Log("[Step 1] Entering FurniturePlacingMode.Awake Patch", "Msg");

                // Check if CreatingPallet is set
                if (Helper.CreatingPallet)
                {
                    // Lowered before the null check, so a failed attempt still uses up the flag
                    // and the next placing mode's Awake is left alone.
                    Helper.CreatingPallet = false;
                    Helper.Log("[Step 2] Pallet creation detected. Preparing to modify placing mode...", "Msg");

                    // Ensure CurrentPallet is assigned
                    if (Helper.CurrentPallet == null)
                    {
                        Helper.Log("[Error] CurrentPallet is NULL! Ensure CreatePallet() is working correctly.", "Err");
                        // The prefix returns void, so the original Awake still runs here, on a
                        // component whose fields were never set.
                        return;
                    }

                    // Get Type of FurniturePlacingMode
                    Type furniturePlacingModeType = typeof(FurniturePlacingMode);

                    // Set the necessary fields
                    Helper.Log("[Step 3] Setting required fields for FurniturePlacingMode...", "Msg");

                    SetField(furniturePlacingModeType, __instance, "m_Furniture", Helper.CurrentPallet);
                    SetField(furniturePlacingModeType, __instance, "m_InteractionZoneCanvas", Helper.InteractionZoneCanvas);
                    SetField(furniturePlacingModeType, __instance, "m_PlacingTag", new List<string> { "Floor" });
                    SetField(furniturePlacingModeType, __instance, "m_PhysicalColliders", new Collider[] { Helper.CurrentPallet.GetComponent<Collider>() });
                    // Only the root collider counts as physical, while m_AllColliders takes every
                    // collider under the pallet, including those on inactive children because of
                    // the true argument.
                    SetField(furniturePlacingModeType, __instance, "m_AllColliders", Helper.CurrentPallet.GetComponentsInChildren<Collider>(true).ToList());
                    SetField(furniturePlacingModeType, __instance, "m_PlacingCollider", Helper.CurrentPallet.GetComponent<Collider>());

                    // Set rendering settings for the placing mode
                    Helper.Log("[Step 4] Configuring rendering settings in IPlacingMode...", "Msg");
                    // GetField on a derived type does not return a base type's private fields, so
                    // m_Renderers and m_ExcludeTag are looked up on IPlacingMode itself.
                    Type iPlacingModeType = typeof(IPlacingMode);
                    var visuals = Helper.CurrentPallet.transform.Find("Visuals");
                    // An early return from here on leaves the collider fields already written but
                    // the renderer fields untouched.
                    if (visuals == null) { Helper.Log("[Error] 'Visuals' object not found under CurrentPallet!", "Err"); return; }

                    var palletObj = visuals.Find("Pallet_01");
                    if (palletObj == null) { Helper.Log("[Error] 'Pallet_01' object not found under 'Visuals'!", "Err"); return; }

                    var palletRenderer = palletObj.GetComponent<MeshRenderer>();
                    if (palletRenderer == null) { Helper.Log("[Error] MeshRenderer not found on 'Pallet_01'!", "Err"); return; }

                    SetField(iPlacingModeType, __instance, "m_Renderers", new MeshRenderer[] { palletRenderer });
                    SetField(iPlacingModeType, __instance, "m_ExcludeTag", new List<string>());

                    Helper.Log("[Step 5] Successfully completed placing mode modifications.", "Msg");
                }
                else
                {
                    Helper.Log("[Step 2] No pallet creation detected. Skipping modifications.", "Warn");
                }
            }
            catch (Exception ex)
            {
                Helper.Log($"[Error] Exception in FurniturePlacingMode.Awake Patch: {ex.Message}\n{ex.StackTrace}", "Err");
            }
        }

        // Helper function to set private fields via reflection
        private static void SetField(Type type, object instance, string fieldName, object value)
        {
            try
            {
                // Only non-public instance fields match; a public or static field of that name is
                // logged as not found.
                var fieldInfo = type.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
                if (fieldInfo != null)
                {
                    fieldInfo.SetValue(instance, value);
                    Helper.Log($"[Field Set] {fieldName} successfully updated.", "Msg");
                }
                else
                {
                    Helper.Log($"[Warning] Field {fieldName} not found!", "Warn");
                }
            }
            catch (Exception ex)
            {
                Helper.Log($"[Error] Failed to set field {fieldName}: {ex.Message}", "Err");
            }
        }
    }
}
