/*
 * Builds the pallet objects on entry to Main Scene. For the wood pallet and then the plastic one,
 * it instantiates the bundle's base prefab under ---GAME---, hides it, and builds a hidden prefab
 * through CreatePallet. It then runs both localization setups, which need those prefabs.
 * Plugin.Instance._mainSceneLoaded marks whether Main Scene has been entered before. Pallet
 * products are set up here only when MoreProducts is not loaded.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using SMS_PalletsDisplay.Plastic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SMS_PalletsDisplay.Wood
{
    public class WoodOnSceneActive
    {
        internal static WoodOnSceneActive Instance { get; set; }

        public void Int()
        {
            Instance = this;
        }
        /// <summary>
        /// Scene change handler that acts only on "Main Scene" and repeats each time that scene is
        /// entered. The other plug-ins are patched on the first entry only.
        /// </summary>
        public static void Run(Scene oldScene, Scene newScene)
        {
            if (newScene.name == "Main Scene")
            {
                Plugin.Logger.LogInfo("MainScene detected, initializing...");
                Helper.Computer = GameObject.Find("Computer &&");
                Helper.GameParent = GameObject.Find("---GAME---");
                // The flag is read before the next line sets it, which is what separates the first
                // entry from later ones.
                bool firstEntry = !Plugin.Instance._mainSceneLoaded;
                Plugin.Instance._mainSceneLoaded = true;

                // The bundle must already be loaded by WoodInt.Run, and ---GAME--- must be found
                // for its transform to be read.
                Helper.BasePallet = Object.Instantiate(Helper.Bundle.LoadAsset<GameObject>("Pallet"), Helper.GameParent.transform);


                // BasePallet is hidden before CreatePallet runs, and the prefab is built at the
                // origin with no rotation and then hidden too.
                Helper.BasePallet.SetActive(false);
                Helper.PalletPrefab = Helper.CreatePallet(Vector3.zero, Quaternion.Euler(0, 0, 0));
                Helper.PalletPrefab.SetActive(false);
                //-------PLASTIC HELPER----------
                PlasticHelper.Computer = GameObject.Find("Computer &&");
                PlasticHelper.GameParent = GameObject.Find("---GAME---");
                Plugin.Instance._mainSceneLoaded = true;

                PlasticHelper.Log("CONTINUE1", "Msg");
                PlasticHelper.BasePallet = Object.Instantiate(PlasticHelper.Bundle.LoadAsset<GameObject>("Pallet2"), PlasticHelper.GameParent.transform);
                PlasticHelper.Log("CONTINUE", "Msg");

                PlasticHelper.BasePallet.SetActive(false);
                PlasticHelper.PalletPrefab = PlasticHelper.CreatePallet(Vector3.zero, Quaternion.Euler(0, 0, 0));
                PlasticHelper.PalletPrefab.SetActive(false);
                //-------------------------------

                //Localization
                PlasticSetupPalletLocalization.Run();
                // SetupPalletLocalization.Run puts Helper.PalletPrefab into the DisplaySO, so it
                // must come after the prefab is built above.
                SetupPalletLocalization.Run();

                if (firstEntry && Chainloader.PluginInfos.ContainsKey("EmployeeTrainingProgram"))
                {
                    Plugin.Logger.LogInfo("Found EmployeeTrainingProgram");
                    Harmony.CreateAndPatchAll(typeof(ETPPatch), "SMS_PalletsDisplay");
                    EmployeeTraining.api.DisplayModApi.RegisterHandler(new ETPPatch.CustomDisplayHandler());
                    Plugin.Logger.LogInfo("Patched EmployeeTrainingProgram");
                }
                if (Chainloader.PluginInfos.ContainsKey("MoreProducts"))
                {
                    Plugin.Logger.LogInfo("Found MoreProducts");
                    if (firstEntry)
                        Harmony.CreateAndPatchAll(typeof(MoreProductPatch), "SMS_PalletsDisplay");
                    Plugin.Logger.LogInfo("Patched MoreProducts");
                }
                else
                {
                    // Without MoreProducts, pallet products are initialized here on every entry to
                    // Main Scene.
                    WoodInt.InitializePalletProducts();
                }
            }
        }
    }
}
