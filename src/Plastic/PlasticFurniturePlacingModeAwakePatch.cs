/*
 * Harmony prefix on FurniturePlacingMode.Awake that fills the placing mode's private fields from
 * the plastic pallet in PlasticHelper.CurrentPallet, but only when PlasticHelper.CreatingPallet is
 * set. It runs before the body of Awake. The flag is cleared on first use, so one creation request
 * configures one placing mode. SetField writes each field by reflection and logs, without
 * throwing, when a field is missing or the write fails. Any exception in the prefix is caught and
 * logged, and because the prefix returns void the original Awake always runs afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using SMS_PalletsDisplay.Plastic;
using SMS_PalletsDisplay.Wood;

namespace SMS_PalletsDisplay.Plastic
{
    public static class PlasticFurniturePlacingModeAwakePatch
    {
        /// <summary>
        /// Harmony treats a method named Prefix as a prefix without a HarmonyPrefix attribute, and
        /// the void return means it can never skip Awake.
        /// </summary>
        [HarmonyPatch(typeof(FurniturePlacingMode), "Awake")]
        private static void Prefix(FurniturePlacingMode __instance)
        {
            try
            {
                Helper.Log("[Step 1] Entering FurniturePlacingMode.Awake Patch", "Msg");

                if (!PlasticHelper.CreatingPallet)
                {
                    Helper.Log("[Step 2] No pallet creation detected. Skipping modifications.", "Warn");
                    return;
                }

                // The flag is cleared before the null check below, so a failed setup still uses up
                // the request and later placing modes are left alone.
                PlasticHelper.CreatingPallet = false;
                Helper.Log("[Step 2] Pallet creation detected. Preparing to modify placing mode...", "Msg");

                if (PlasticHelper.CurrentPallet == null)
                {
                    Helper.Log("[Error] CurrentPallet is NULL! Ensure CreatePallet() is working correctly.", "Err");
                    return;
                }

                Type type = typeof(FurniturePlacingMode);
                Helper.Log("[Step 3] Setting required fields for FurniturePlacingMode...", "Msg");

                // These are private fields declared on FurniturePlacingMode itself. The pallet's
                // root Collider serves both as the only physical collider and as the placing
                // collider, while m_AllColliders also collects inactive child colliders because
                // includeInactive is true.
                SetField(type, __instance, "m_Furniture", PlasticHelper.CurrentPallet);
                SetField(type, __instance, "m_InteractionZoneCanvas", PlasticHelper.InteractionZoneCanvas);
                // The placing tag list gets a single entry, Floor.
                SetField(type, __instance, "m_PlacingTag", new List<string> { "Floor" });
                SetField(type, __instance, "m_PhysicalColliders", new Collider[] { PlasticHelper.CurrentPallet.GetComponent<Collider>() });
                SetField(type, __instance, "m_AllColliders", PlasticHelper.CurrentPallet.GetComponentsInChildren<Collider>(true).ToList());
                SetField(type, __instance, "m_PlacingCollider", PlasticHelper.CurrentPallet.GetComponent<Collider>());

                Helper.Log("[Step 4] Configuring rendering settings in IPlacingMode...", "Msg");

                // GetField with NonPublic and Instance does not return private fields declared on
                // another type in the hierarchy, so the rendering fields are looked up on
                // IPlacingMode directly.
                Type iPlacingModeType = typeof(IPlacingMode);
                // The Visuals/Pallet_01 path is read from Helper.CurrentPallet. Each missing link
                // returns early, keeping the fields already set above while m_Renderers and
                // m_ExcludeTag keep their earlier values.
                var visualsTransform = Helper.CurrentPallet.transform.Find("Visuals");
                if (visualsTransform == null)
                {
                    Helper.Log("[Error] 'Visuals' object not found under CurrentPallet!", "Err");
                    return;
                }

                var palletModel = visualsTransform.Find("Pallet_01");
                if (palletModel == null)
                {
                    Helper.Log("[Error] 'Pallet_01' object not found under 'Visuals'!", "Err");
                    return;
                }

                MeshRenderer palletRenderer = palletModel.GetComponent<MeshRenderer>();
                if (palletRenderer == null)
                {
                    Helper.Log("[Error] MeshRenderer not found on 'Pallet_01'!", "Err");
                    return;
                }

                SetField(iPlacingModeType, __instance, "m_Renderers", new MeshRenderer[] { palletRenderer });
                // The exclude tags are replaced with an empty list rather than null.
                SetField(iPlacingModeType, __instance, "m_ExcludeTag", new List<string>());

                Helper.Log("[Step 5] Successfully completed placing mode modifications.", "Msg");
            }
            catch (Exception ex)
            {
                Helper.Log($"[Error] Exception in FurniturePlacingMode.Awake Patch: {ex.Message}\n{ex.StackTrace}", "Err");
            }
        }

        /// <summary>
        /// Writes one private instance field declared on the given type. A missing field, or a
        /// SetValue that throws (for example on a value of the wrong type), is logged, so the
        /// caller goes on to the next field.
        /// </summary>
        private static void SetField(Type type, object instance, string fieldName, object value)
        {
            try
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    field.SetValue(instance, value);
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
