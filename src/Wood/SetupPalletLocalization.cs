/*
 * Registers the wooden pallet as a new furniture type with the game's LocalizationManager and
 * IDManager. Run reads two private LocalizationManager fields by reflection, adds a name under
 * Helper.FurnitureID and a DisplayTypeEntry for the _pallet key, and writes both back. It then
 * appends the DisplaySO built by CreatePalletDisplaySO to IDManager.Furnitures.
 * CreatePalletDisplaySO adds the _pallet key and its Pallet text to the string tables before
 * building the DisplaySO. Run is static but reaches CreatePalletDisplaySO through Instance, so Int
 * must have been called first.
 */
using HarmonyLib;
using MyBox;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using System.Reflection;
using UnityEngine.Localization.Tables;

namespace SMS_PalletsDisplay.Wood
{
    public class SetupPalletLocalization
    {
        internal static SetupPalletLocalization Instance { get; set; }

        public void Int()
        {
            Instance = this;
        }
        public static void Run()
        {
            //Get Fields and Variables
            FieldInfo m_LocalizedFurnitureNamesField = typeof(LocalizationManager).GetField("m_LocalizedFurnitureNames", BindingFlags.Instance | BindingFlags.NonPublic);
            // Dictionary.Add below throws ArgumentException if Helper.FurnitureID is already a key
            // in this map.
            Dictionary<int, string> m_LocalizedFurnitureNames = m_LocalizedFurnitureNamesField.GetValue(Singleton<LocalizationManager>.Instance) as Dictionary<int, string>;

            FieldInfo m_DisplayTypeLocalizationsField = typeof(LocalizationManager).GetField("m_DisplayTypeLocalizations", BindingFlags.Instance | BindingFlags.NonPublic);
            DisplayTypeEntry[] m_DisplayTypeLocalizations = m_DisplayTypeLocalizationsField.GetValue(Singleton<LocalizationManager>.Instance) as DisplayTypeEntry[];
            // An array cannot grow, so the entries are copied into a list, extended, and written
            // back as a new array.
            List<DisplayTypeEntry> displayTypeList = m_DisplayTypeLocalizations.ToList();
            //Get Localized Furniture Names for DisplayType
            m_LocalizedFurnitureNames.Add(Helper.FurnitureID, "Pallet");
            m_LocalizedFurnitureNamesField.SetValue(Singleton<LocalizationManager>.Instance, m_LocalizedFurnitureNames);

            //Get Localized Keys
            LocalizationEntry localizationEntry = new LocalizationEntry();
            // These name the _pallet key that CreatePalletDisplaySO adds to every table whose name
            // starts with Display Type.
            localizationEntry.TableCollection = "Display Type";
            localizationEntry.TableEntry = "_pallet";

            //Set Localized Furniture Name
            DisplayTypeEntry palletEntry = new DisplayTypeEntry()
            {
                DisplayType = (DisplayType)Helper.FurnitureID,
                LocalizationEntry = localizationEntry
            };
            displayTypeList.Add(palletEntry);
            m_DisplayTypeLocalizationsField.SetValue(Singleton<LocalizationManager>.Instance, displayTypeList.ToArray());

            //Create Pallet DisplaySO
            DisplaySO palletSO = Instance.CreatePalletDisplaySO();
            Singleton<IDManager>.Instance.Furnitures.Add(palletSO);
            Helper.Log("Completed SetupPalletLocalization", "Msg");
        }
        private DisplaySO CreatePalletDisplaySO()
        {
            Helper.Log("Started CreatePalletDisplaySO", "Msg");

            // WaitForCompletion blocks until all string tables have loaded. First throws
            // InvalidOperationException if no table uses the Furnitures Shared Data shared data.
            IList<UnityEngine.Localization.Tables.StringTable> allTables = LocalizationSettings.StringDatabase.GetAllTables().WaitForCompletion();
            SharedTableData sharedTableData = allTables.First(t => t.SharedData.name == "Furnitures Shared Data").SharedData;
            sharedTableData.AddKey("_pallet");

            Helper.Log("10% CreatePalletDisplaySO", "Msg");
            // Only the first table whose name starts with Furnitures gets the entry, while every
            // Display Type table gets one in the loop below.
            UnityEngine.Localization.Tables.StringTable furnitureTable = allTables.First(t => t.name.StartsWith("Furnitures"));
            furnitureTable.AddEntry("_pallet", "Pallet");

            foreach (UnityEngine.Localization.Tables.StringTable stringTable in allTables)
            {
                Helper.Log("Table=" + stringTable.name, "Msg");
                if (stringTable.name.StartsWith("Display Type"))
                {
                    stringTable.AddEntry("_pallet", "Pallet");
                }
            }
            Helper.Log("Completed CreatePalletDisplaySO foreach", "Msg");
            Helper.Log("80% CreatePalletDisplaySO", "Msg");
            DisplaySO palletDisplaySO = ScriptableObject.CreateInstance<DisplaySO>();

            // ID and DisplayType both take Helper.FurnitureID, the same number the localization
            // entries are keyed on, and Helper.PalletPrefab must already be built when this runs.
            palletDisplaySO.ID = Helper.FurnitureID;
            // Cost is taken from the plugin's config entry as it stands at this call.
            palletDisplaySO.Cost = Plugin.Instance.Cost.Value;
            palletDisplaySO.BoxSize = BoxSize.Medium;
            palletDisplaySO.DisplayType = (DisplayType)Helper.FurnitureID;
            palletDisplaySO.FurniturePrefab = Helper.PalletPrefab;
            palletDisplaySO.FurnitureIcon = Helper.PalletIcon;
            palletDisplaySO.AtlasIndex = 1;
            palletDisplaySO.DisplaySubType = DisplaySubType.Standard;
            palletDisplaySO.IsMainFurniture = true;
            palletDisplaySO.name = $"{Helper.FurnitureID}_Pallet_Shelf_Single";

            Helper.Log("Completed CreatePalletDisplaySO", "Msg");
            return palletDisplaySO;
        }
    }
}
