/*
 * Registers the plastic pallet with the game's localization and furniture lists at runtime. Run
 * adds a furniture name under PlasticHelper.FurnitureID and a display type entry to non-public
 * LocalizationManager fields by reflection. It then has the instance build a DisplaySO and adds it
 * to IDManager's furnitures. CreatePalletDisplaySO adds the "_pallet" key and "Pallet" text to the
 * string tables and fills the DisplaySO from PlasticHelper's prefab and icon. Int must have been
 * called before Run, since Run reaches CreatePalletDisplaySO through Instance.
 */
using MyBox;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using System.Reflection;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using static SMS_PalletsDisplay.Wood.Helper;

namespace SMS_PalletsDisplay.Plastic
{
    public class PlasticSetupPalletLocalization
    {
        internal static PlasticSetupPalletLocalization Instance { get; set; }
        public void Int() => Instance = this;
        public static void Run()
        {
            FieldInfo localizedFurnitureNames = typeof(LocalizationManager).GetField("m_LocalizedFurnitureNames", BindingFlags.Instance | BindingFlags.NonPublic);
            var localizedFurnitureNamesValues = localizedFurnitureNames.GetValue(Singleton<LocalizationManager>.Instance) as Dictionary<int, string>;
            // Dictionary.Add throws ArgumentException if the ID is already present, so a second
            // call to Run throws here.
            localizedFurnitureNamesValues.Add(PlasticHelper.FurnitureID, "Pallet");
            localizedFurnitureNames.SetValue(Singleton<LocalizationManager>.Instance, localizedFurnitureNamesValues);

            FieldInfo displayTypeLocalizations = typeof(LocalizationManager).GetField("m_DisplayTypeLocalizations", BindingFlags.Instance | BindingFlags.NonPublic);
            var displayTypeLocalizationsValue = displayTypeLocalizations.GetValue(Singleton<LocalizationManager>.Instance) as DisplayTypeEntry[];
            // The entries are stored as an array, so they are copied into a list, extended, and
            // written back as a new array.
            List<DisplayTypeEntry> localizations = displayTypeLocalizationsValue.ToList();
            LocalizationEntry localizationEntry = new LocalizationEntry
            {
                TableCollection = "Display Type",
                TableEntry = "_pallet",
            };
            // The unqualified FurnitureID here comes from the static import of Wood.Helper. It
            // matches the m_Type that PlasticHelper.CreatePallet writes into the pallet's Display.
            DisplayTypeEntry palletEntry = new DisplayTypeEntry
            {
                DisplayType = (DisplayType)FurnitureID,
                LocalizationEntry = localizationEntry,
            };
            localizations.Add(palletEntry);
            displayTypeLocalizations.SetValue(Singleton<LocalizationManager>.Instance, localizations.ToArray());
            
            var displaySO = Instance.CreatePalletDisplaySO();
            
            Singleton<IDManager>.Instance.Furnitures.Add(displaySO);
            
            PlasticHelper.Log("Completed SetupPalletLocalization");
        }
        
        private DisplaySO CreatePalletDisplaySO()
        {
            PlasticHelper.Log("Started CreatePalletDisplaySO");
            // WaitForCompletion blocks until the asynchronous table load finishes, so this method
            // runs synchronously on the calling thread.
            var allTables = LocalizationSettings.StringDatabase.GetAllTables().WaitForCompletion(); 
            // First throws InvalidOperationException if no table matches. That stops Run before
            // the DisplaySO is added to IDManager.
            var sharedData = allTables.First(t => t.SharedData.name == "Furnitures Shared Data").SharedData;
            sharedData.AddKey("_pallet");
            PlasticHelper.Log("10% CreatePalletDisplaySO");
            // Only the first table whose name starts with "Furnitures" gets the entry, whereas
            // every "Display Type" table gets one in the loop below.
            var furnitureTable = allTables.First(t => t.name.StartsWith("Furnitures"));
            furnitureTable.AddEntry("_pallet", "Pallet");
            
            foreach (var table in allTables)
            {
                PlasticHelper.Log($"Table={table.name}");
                if (table.name.StartsWith("Display Type"))
                {
                    table.AddEntry("_pallet", "Pallet");
                }
            }
            PlasticHelper.Log("Completed CreatePalletDisplaySO foreach");
            PlasticHelper.Log("80% CreatePalletDisplaySO");
            
            // A new DisplaySO is created on each call. Its ID matches the furniture name
            // registered in Run, and its DisplayType matches the appended display type entry.
            DisplaySO palletDisplaySO = ScriptableObject.CreateInstance<DisplaySO>();
            palletDisplaySO.ID = PlasticHelper.FurnitureID;
            // The cost comes from the plugin's plastic pallet configuration entry.
            palletDisplaySO.Cost = Plugin.Instance.CostPlastic.Value;
            palletDisplaySO.BoxSize = BoxSize.LShapeWings;
            palletDisplaySO.DisplayType = (DisplayType)FurnitureID;
            // PalletPrefab and PalletIcon are read at this moment, so they must already be
            // assigned.
            palletDisplaySO.FurniturePrefab = PlasticHelper.PalletPrefab;
            palletDisplaySO.FurnitureIcon = PlasticHelper.PalletIcon;
            palletDisplaySO.AtlasIndex = 1;
            palletDisplaySO.DisplaySubType = DisplaySubType.NoSubType;
            palletDisplaySO.IsMainFurniture = true;
            palletDisplaySO.name = $"{PlasticHelper.FurnitureID}_Pallet_Shelf_Single";

            PlasticHelper.Log("Completed CreatePalletDisplaySO");
            return palletDisplaySO;
        }
    }
}
