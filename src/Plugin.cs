/*
 * Binds the plugin's settings, creates the wood and plastic helper singletons, and on a hotkey
 * runs a timed reload that empties and refills the display slots of plastic pallets. A key press
 * shows a wait popup, which also fires all restockers. It then copies the pallet product list,
 * clears the manager and calls WoodInt.InitializePalletProducts. Next the wood and plastic passes
 * empty the matching slots, saving each slot's count in PlasticSettings.Instance.productCounts.
 * Five seconds later the refill passes respawn those counts, and three seconds after that
 * restockers are rehired and the popup is closed. Refunds for removed or surplus stock are paid
 * through MoneyManager.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DG.Tweening;
using HarmonyLib;
using MyBox;
using SMS_PalletsDisplay.Plastic;
using SMS_PalletsDisplay.Wood;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SMS_PalletsDisplay
{
    /// <summary>
    /// The first string is the plugin GUID BepInEx uses to identify the plugin; the third is its
    /// version.
    /// </summary>
    [BepInPlugin("Pallets_Display", "Pallets Display", "2.1.3")]
    public class Plugin : BaseUnityPlugin
    {
        private bool isPlasticReloading = false;
        /// <summary>
        /// Set true for the whole reload sequence in Update, which spans several awaits and many
        /// frames, so later frames skip the key check until the sequence ends. Its getter is public
        /// and its setter is private.
        /// </summary>
        public bool isWoodReloading { get; private set; } = false;
        /// <summary>
        /// Assigned from base.Logger in Awake. Until then Log returns without writing.
        /// </summary>
        internal static ManualLogSource Logger;
        /// <summary>
        /// Set in Awake. Static helpers in this class reach the config entries through it.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        /// <summary>
        /// When false, Log writes nothing, including errors and warnings routed through it.
        /// </summary>
        public ConfigEntry<bool> Debug;
        public ConfigEntry<float> Cost;
        public ConfigEntry<float> CostPlastic;
        public ConfigEntry<string> ItemsPath;
        /// <summary>
        /// Polled every frame in Update to start the reload.
        /// </summary>
        public ConfigEntry<KeyboardShortcut> ReloadItems;
        /// <summary>
        /// A copy of the pallet product list taken before the manager is cleared. The plastic
        /// removal pass matches slots against this copy rather than the live list, because the live
        /// list has just been rebuilt.
        /// </summary>
        public List<PalletProduct> PlasticPalletProductsPre = new List<PalletProduct>();
        /// <summary>
        /// Shared by ShowWaitPopup, which replaces it with a new object, and CloseWaitPopup, which
        /// hides and destroys it.
        /// </summary>
        public static GameObject Popup;
        private static Text DescriptionText;
        internal bool _mainSceneLoaded = false;
        /// <summary>
        /// One aggregated refund line per product: Count grows with each addition, and Price keeps
        /// the value passed when the entry was first created.
        /// </summary>
        class PlasticRefundEntry
        {
            public int ProductID { get; set; }
            public int Count { get; set; }
            public float Price { get; set; }
        }
        /// <summary>
        /// Writes to the BepInEx log only when Instance, Logger and Debug are all set and Debug is
        /// true. Type must match exactly: "Err" logs an error, "Warn" a warning, and any other
        /// string, such as "Error", logs info.
        /// </summary>
        public static void Log(string Msg, string Type = "Msg")
        {
            if (Instance == null || Logger == null || !Instance.Debug.Value)
                return;

            switch (Type)
            {
                case "Err":
                    Logger.LogError(Msg);
                    break;
                case "Warn":
                    Logger.LogWarning(Msg);
                    break;
                default:
                    Logger.LogInfo(Msg);
                    break;
            }
        }
        private void Awake()
        {
            // Subscribed first, so every later active-scene change is forwarded to
            // OnActiveSceneChanged.
            SceneManager.activeSceneChanged += OnActiveSceneChanged;


            // Instance and Logger must be set before Log can get past its guard. Debug must also
            // be bound before Log is called, since the guard reads Debug.Value.
            Instance = this;
            Logger = base.Logger;
            // The default items location is a "Pallet Items" entry under the BepInEx config
            // folder.
            var defaultItemsPath = Path.Combine(Paths.ConfigPath, "Pallet Items");
            Logger.LogInfo($"Pallets Display: Creating/Loading Config!");

            Debug = Config.Bind("General", "Enable Debug Logs", false, "NOTE: A reload is required for changes to take effect.\n\n Whether the mod should log debug info");


            ReloadItems = Config.Bind("General", "Reload Items Key", new KeyboardShortcut(KeyCode.F3), "NOTE: A reload is required for changes to take effect.\n\nThe Key to use for reloading supported Items");

            Cost = Config.Bind("Buy Cost", "Wood Pallet", 125f, "NOTE: A reload is required for changes to take effect.\n\nThe cost for wooden pallets");

            CostPlastic = Config.Bind("Buy Cost", "Plastic Pallet", 125f, "NOTE: A reload is required for changes to take effect.\n\nThe cost for plastic pallets");

            ItemsPath = Config.Bind("Paths", "Items Json Path", defaultItemsPath, "NOTE: A reload is required for changes to take effect.\n\nLocation for Items JSON files");


            // Runs after all Bind calls. It reads the file at Config.ConfigFilePath, so that file
            // must exist or File.ReadAllText throws.
            AddHeaderToConfig();

            // Only the parent of ItemsPath is created. For the default value this is
            // Paths.ConfigPath itself, not "Pallet Items". A value with no directory part gives an
            // empty string and is skipped.
            string directory = Path.GetDirectoryName(ItemsPath.Value);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            Logger.LogInfo($"Config Loaded.");

            // Every helper singleton is assigned here. Later code that goes through their Instance
            // properties finds them set: Update, ShowWaitPopup and the plastic passes.
            WoodInt.Instance = new WoodInt();
            RehireRestockers.Instance = new RehireRestockers();
            FireAllRestockers.Instance = new FireAllRestockers();
            ReloadWood.Instance = new ReloadWood();
            Wood.Settings.Instance = new Wood.Settings();
            SetupPalletLocalization.Instance = new SetupPalletLocalization();
            WoodOnSceneActive.Instance = new WoodOnSceneActive();

            PlasticSettings.Instance = new PlasticSettings();
            PlasticSetupPalletLocalization.Instance = new PlasticSetupPalletLocalization();

            // Only the wood side is started at load. The plastic singletons are just created here
            // and are used later by the reload passes.
            WoodInt.Instance.Run();

            Logger.LogInfo("Wood Loaded.");

        }
        /// <summary>
        /// Prepends a one-line note to the config file. The StartsWith check keeps it from being
        /// added again on later launches. When it does write, the whole file is rewritten with the
        /// header in front.
        /// </summary>
        private void AddHeaderToConfig()
        {
            string configFilePath = Config.ConfigFilePath;
            string header = "# NOTE: A reload is required for changes to take effect.\n";
            string fileContent = File.ReadAllText(configFilePath);
            if (!fileContent.StartsWith(header))
            {
                File.WriteAllText(configFilePath, header + fileContent);
            }
        }
        /// <summary>
        /// Logs every active-scene change and hands both scenes to WoodOnSceneActive.Run.
        /// </summary>
        private void OnActiveSceneChanged(Scene oldScene, Scene newScene)
        {
            Logger.LogInfo($"Scene changed from {oldScene.name} to {newScene.name}");

            WoodOnSceneActive.Run(oldScene, newScene);
        }
        /// <summary>
        /// Because this is async void, Unity's call returns at the first await, and the rest of the
        /// sequence continues on later frames. KeyboardShortcut.IsPressed stays true while the key
        /// is held. Re-entry across those frames is prevented only by isWoodReloading.
        /// </summary>
        private async void Update()
        {
            if (ReloadItems.Value.IsPressed())
            {
                Log("F3 key was pressed!");
                if (!isWoodReloading)
                {
                    // ShowWaitPopup also fires all restockers, so they are off before any product
                    // is removed. They are rehired at the end of the sequence.
                    ShowWaitPopup();
                    isWoodReloading = true;
                    // Both copies must be taken before RemoveAllPalletProducts empties the
                    // manager. The removal passes compare slots against these copies to decide
                    // which slots to empty.
                    ReloadWood.Instance.PalletProductsPre = new List<PalletProduct>(PalletProductManager.Instance.PalletProducts);
                    PlasticPalletProductsPre = new List<PalletProduct>(PalletProductManager.Instance.PalletProducts);
                    PalletProductManager.Instance.RemoveAllPalletProducts();
                    // The manager's product list is rebuilt here. The refill passes later compare
                    // slots against this rebuilt list, not the copies.
                    WoodInt.InitializePalletProducts();
                    ReloadWood.Instance.ReloadAllProductsUsingPatches();
                    // The plastic removal pass runs right after the wood one. It writes each
                    // emptied slot's count into PlasticSettings.Instance.productCounts for the
                    // refill pass.
                    PlasticReloadAllProductsUsingPatches();
                    // Continuation after Task.Delay resumes through Unity's synchronization
                    // context, so the refill calls run on the main thread after roughly five
                    // seconds.
                    await Task.Delay(5000);
                    ReloadWood.Instance.RefillAllProductsUsingPatches();
                    // Reads and then clears the counts saved by
                    // PlasticReloadAllProductsUsingPatches. Running it before that pass would find
                    // no saved counts and spawn nothing.
                    PlasticRefillAllProductsUsingPatches();
                    await Task.Delay(3000);
                    RehireRestockers.Instance.Run();
                    // The try only catches exceptions raised before CloseWaitPopup's first await.
                    // Failures after its 500 ms delay are not caught here.
                    try 
                    {
                        Helper.Log("Attempting to close wait popup...");
                        CloseWaitPopup();
                        Helper.Log("Successfully closed wait popup.");
                    }
                    catch(Exception e) 
                    { 
                        Helper.Log("Error closing wait popup: " + e.Message);
                    }
                    // Reset only after the whole sequence, which is what lets the next key press
                    // start a new reload.
                    isWoodReloading = false;
                }
            }
        }
        /// <summary>
        /// Replaces every object tagged "Pallet" with a fresh one from
        /// PlasticHelper.InstantiatePallet at the same position and rotation. The two lists are
        /// filled in step, so index i holds one pallet's pose. Destroy takes effect at the end of
        /// the frame, so the old and new pallets exist together for that frame.
        /// </summary>
        public void PlasticReloadAllPallets()
        {
            GameObject[] existingPallets = GameObject.FindGameObjectsWithTag("Pallet");
            List<Vector3> palletPositions = new List<Vector3>();
            List<Quaternion> palletRotations = new List<Quaternion>();
            foreach (GameObject pallet in existingPallets)
            {
                palletPositions.Add(pallet.transform.position);
                palletRotations.Add(pallet.transform.rotation);
                UnityEngine.Object.Destroy(pallet);
            }
            Log($"Destroyed {existingPallets.Length} pallets. Now reloading...");
            for (int i = 0; i < palletPositions.Count; i++)
            {
                PlasticHelper.InstantiatePallet(palletPositions[i], palletRotations[i]);
            }
            Log("All pallets have been reloaded.");
        }
        /// <summary>
        /// Empties the plastic pallet slots whose product was a pallet product before the reload. A
        /// slot qualifies only if all hold: its Data is set; its furniture ID equals
        /// PlasticHelper.FurnitureID; its DisplayType as an int equals Helper.FurnitureID; it has a
        /// non-zero item ID and count; and that ID appears in PlasticPalletProductsPre.
        /// PlasticRemoveAllProducts then saves the slot's count and clears it.
        /// </summary>
        public void PlasticReloadAllProductsUsingPatches()
        {
            DisplaySlot[] displaySlots = UnityEngine.Object.FindObjectsOfType<DisplaySlot>();
            foreach (DisplaySlot displaySlot in displaySlots)
            {
                if (displaySlot == null || displaySlot.Data == null)
                {
                    PlasticHelper.Log("Skipping product reload: Invalid DisplaySlot.");
                    continue;
                }
                if (displaySlot.Display.Data.FurnitureID != PlasticHelper.FurnitureID)
                    continue;
                if ((int)displaySlot.Display.DisplayType != Helper.FurnitureID)
                    continue;
                // Empty slots get no saved entry, so the refill pass later leaves their contents
                // unchanged.
                if (displaySlot.Data.FirstItemID == 0 || displaySlot.Data.FirstItemCount == 0)
                {
                    PlasticHelper.Log("Skipping DisplaySlot " + displaySlot.name + ": No products to reload.");
                    continue;
                }
                // Matched against the pre-reload copy, not the rebuilt manager list. A product
                // removed from the JSONs still gets its slot emptied here, and the refill pass
                // then handles it as no longer a pallet product.
                PalletProduct matchingPallet = PlasticPalletProductsPre.FirstOrDefault(p => p.ProductSO.ID == displaySlot.Data.FirstItemID);
                if (matchingPallet == null)
                {
                    PlasticHelper.Log($"Skipping DisplaySlot {displaySlot.Data.FirstItemID}: No matching pallet found.");
                    continue;
                }
                PlasticRemoveAllProducts(displaySlot);
                PlasticHelper.Log($"Finished reloading products for DisplaySlot {displaySlot.Data.FirstItemID}.");
            }
            Logger.LogInfo("Reloading scene...");
            PlasticHelper.Log("Finished reloading all products.");
        }
        /// <summary>
        /// Refills plastic pallets after a reload. Pallets are found by exact object name "Pallet",
        /// not by tag as in PlasticReloadAllPallets. Each pallet's first child DisplaySlot is
        /// checked with the same furniture and DisplayType filters as the removal pass. A slot
        /// whose product is no longer a pallet product is cleared and its label removed. The others
        /// get their saved count respawned, capped at the grid capacity, with the surplus refunded.
        /// </summary>
        public void PlasticRefillAllProductsUsingPatches()
        {
            List<GameObject> existingPallets = new List<GameObject>(
    UnityEngine.Object.FindObjectsOfType<GameObject>().Where(obj => obj.name == "Pallet")
    );

            List<PlasticRefundEntry> refundList = new List<PlasticRefundEntry>();
            foreach (GameObject pallet in existingPallets)
            {

                if (pallet == null)
                {
                    PlasticHelper.Log("Skipping: Null pallet.");
                    continue;
                }

                DisplaySlot displaySlot = pallet.GetComponentInChildren<DisplaySlot>();

                if (displaySlot == null || displaySlot.Data == null)
                {
                    PlasticHelper.Log("Skipping pallet " + pallet.name + ": No DisplaySlot found.");
                    continue;
                }
                if (displaySlot.Display.Data.FurnitureID != PlasticHelper.FurnitureID)
                    continue;
                if ((int)displaySlot.Display.DisplayType != Helper.FurnitureID)
                    continue;
                int productID = displaySlot.Data.FirstItemID;
                if (productID == 0)
                {
                    PlasticHelper.Log("Skipping pallet " + pallet.name + ": No product assigned.");
                    continue;
                }
                bool hasPallet = MyBox.Singleton<PalletProductManager>.Instance.PalletProducts.Any(pp => pp.ProductSO.ID == productID);
                if (!hasPallet)
                {
                    // The ID and count are written through their backing fields by reflection. If
                    // either field is not found, that reset is skipped without error.
                    FieldInfo firstItemIDField = displaySlot.Data.GetType().GetField("<FirstItemID>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (firstItemIDField != null)
                    {
                        firstItemIDField.SetValue(displaySlot.Data, 0);
                        PlasticHelper.Log("FirstItemID reset.");
                    }

                    FieldInfo firstItemCountField = displaySlot.Data.GetType().GetField("<FirstItemCount>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (firstItemCountField != null)
                    {
                        firstItemCountField.SetValue(displaySlot.Data, 0);
                        PlasticHelper.Log("FirstItemCount reset.");
                    }
                    // Since the ID and count are already zero, this call saves a zero entry and
                    // skips its take loop. Any objects still in m_Products are refunded under
                    // product ID 0, which PlasticProcessRefunds pays when ID 0 isn't a pallet
                    // product.
                    PlasticRemoveAllProducts(displaySlot);
                    // Interacts with the slot's label, then moves on to the next pallet without
                    // respawning anything.
                    displaySlot.Label.InstantInteract();
                    PlasticHelper.Log("ProductTagRemoved");
                    continue;
                }
                // A saved entry overrides the slot's current item ID with the ID recorded when it
                // was emptied. The saved counts are keyed by the slot's instance ID, so a slot
                // recreated with a new ID finds no entry.
                if (PlasticSettings.Instance.productCounts.ContainsKey(displaySlot.GetInstanceID()))
                {
                    productID = PlasticSettings.Instance.productCounts[displaySlot.GetInstanceID()].ProductId;
                }
                PalletProduct matchingPallet = MyBox.Singleton<PalletProductManager>.Instance.PalletProducts.FirstOrDefault(p => p.ProductSO.ID == productID);
                if (matchingPallet == null)
                {
                    PlasticHelper.Log("Skipping pallet " + pallet.name + ": No matching pallet product found.");
                    continue;
                }

                // Without a saved entry the count stays 0, so nothing spawns and only the label is
                // refreshed.
                int capturedProductCount = 0;
                if (PlasticSettings.Instance.productCounts.ContainsKey(displaySlot.GetInstanceID()))
                {
                    capturedProductCount = PlasticSettings.Instance.productCounts[displaySlot.GetInstanceID()].ProductCount;
                }

                // Worked case: a saved count of 120 with a grid productCount of 100 refunds 20 at
                // the slot's current price and spawns 100. A saved count of 80 spawns all 80 with
                // no refund.
                int addToPallet = capturedProductCount;
                int maxCapacity = matchingPallet.GridLayoutOnPallet.productCount;
                if (addToPallet > maxCapacity)
                {
                    int refundCount = addToPallet - maxCapacity;
                    PlasticAddToRefundList(refundList, productID, refundCount, displaySlot.m_CurrentPrice, displaySlot);
                    addToPallet = maxCapacity;
                }

                // The count is added to Data.FirstItemCount, not assigned, so anything still
                // counted on the slot stays in the total. It is raised before SpawnProduct, and
                // PlasticUpdateLabel then reads the new value.
                displaySlot.Data.FirstItemCount = displaySlot.Data.FirstItemCount + addToPallet;
                displaySlot.SpawnProduct(productID, addToPallet);
                PlasticUpdateLabel(displaySlot);

                PlasticHelper.Log($"Added {addToPallet} products to pallet {pallet.name} (Product ID: {productID}).");
            }
            // Surplus from every pallet is paid once, as a single total, after the loop.
            PlasticProcessSurplusRefunds(refundList);
            // Clearing means each saved count feeds one refill only. Entries for slots this loop
            // never reached are dropped too.
            PlasticSettings.Instance.productCounts.Clear();

            PlasticHelper.Log("Finished adding 100 products to all pallets.");
        }
        /// <summary>
        /// Returns the first Product component found on the slot or its children. Returns null when
        /// the slot fails either furniture filter or holds no product.
        /// </summary>
        private Product PlasticGetExistingProduct(DisplaySlot displaySlot)
        {
            if (displaySlot.Display.Data.FurnitureID != PlasticHelper.FurnitureID)
                return null;
            if ((int)displaySlot.Display.DisplayType != Helper.FurnitureID)
                return null;
            Product existingProduct = displaySlot.GetComponentsInChildren<Product>().FirstOrDefault();

            if (existingProduct != null)
            {
                PlasticHelper.Log($"Reusing existing product for DisplaySlot {displaySlot.Data.FirstItemID}");
                return existingProduct;
            }

            PlasticHelper.Log($"No existing product found in DisplaySlot {displaySlot.Data.FirstItemID}");
            return null;
        }
        /// <summary>
        /// Places a product at grid cell index under the slot. Position comes from
        /// ItemPosition.GetPosition and rotation from gridLayout.productAngles read as Euler
        /// degrees. The local position and rotation are set after SetParent, so the product's
        /// earlier world pose has no effect.
        /// </summary>
        private void PlasticApplyCorrectPositioning(DisplaySlot displaySlot, Product product, GridLayout3D.GridLayout gridLayout, int index)
        {
            if (displaySlot.Display.Data.FurnitureID != PlasticHelper.FurnitureID)
                return;
            if ((int)displaySlot.Display.DisplayType != Helper.FurnitureID)
                return;
            if (gridLayout == null)
            {
                PlasticHelper.Log("GridLayout is null! Cannot apply product positioning.");
                return;
            }

            Vector3 position = ItemPosition.GetPosition(gridLayout, index);
            Quaternion rotation = UnityEngine.Quaternion.Euler(gridLayout.productAngles);

            product.transform.SetParent(displaySlot.transform);
            product.transform.localPosition = position;
            product.transform.localRotation = rotation;

            PlasticHelper.Log($"Product {product.name} repositioned to {position}");
        }
        /// <summary>
        /// Re-adds every Product child to the slot under the pallet product's ID. Only the
        /// furniture ID is checked here, not DisplayType. The children are copied to a list first,
        /// so changes AddProduct makes to the hierarchy don't alter the loop.
        /// </summary>
        private void PlasticUpdateProductPositions(DisplaySlot displaySlot, PalletProduct palletProduct)
        {
            if (displaySlot.Display.Data.FurnitureID != PlasticHelper.FurnitureID)
                return;
            var products = displaySlot.GetComponentsInChildren<Product>().ToList();
            foreach (var product in products)
            {
                displaySlot.AddProduct(palletProduct.ProductSO.ID, product);
            }
            PlasticHelper.Log($"Updated product positions for DisplaySlot {displaySlot.Data.FirstItemID}.");
        }
        /// <summary>
        /// Refreshes the slot's label and price tag through private members found by reflection.
        /// Each missing member skips only its own step. SetLabel and SetPriceTag are invoked with
        /// no arguments, so they must take no parameters or Invoke throws.
        /// </summary>
        private void PlasticUpdateLabel(DisplaySlot displaySlot)
        {
            if (displaySlot.Display.Data.FurnitureID != PlasticHelper.FurnitureID)
                return;
            if ((int)displaySlot.Display.DisplayType != Helper.FurnitureID)
                return;
            FieldInfo labelField = displaySlot.GetType().GetField("m_Label", BindingFlags.NonPublic | BindingFlags.Instance);
            if (labelField != null)
            {
                Label label = labelField.GetValue(displaySlot) as Label;
                if (label != null)
                {
                    label.ProductCount = displaySlot.Data.FirstItemCount;
                    MethodInfo setLabelMethod = displaySlot.GetType().GetMethod("SetLabel", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (setLabelMethod != null)
                    {
                        setLabelMethod.Invoke(displaySlot, null);
                    }
                    MethodInfo setPriceTagMethod = displaySlot.GetType().GetMethod("SetPriceTag", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (setPriceTagMethod != null)
                    {
                        setPriceTagMethod.Invoke(displaySlot, null);
                    }
                    PlasticHelper.Log($"Updated label for DisplaySlot {displaySlot.Data.FirstItemID}, new count: ");
                }
            }
        }
        /// <summary>
        /// Empties one slot and refunds what it held. The slot's ID and count are saved first,
        /// because the refill pass needs them after the slot is empty. Products are then taken one
        /// at a time, and leftovers in the private m_Products list are destroyed. Separators are
        /// removed and the display is refreshed. Finally, refunds are paid for products that are no
        /// longer pallet products.
        /// </summary>
        private void PlasticRemoveAllProducts(DisplaySlot displaySlot)
        {
            if (displaySlot.Display.Data.FurnitureID != PlasticHelper.FurnitureID)
                return;
            if ((int)displaySlot.Display.DisplayType != Helper.FurnitureID)
                return;
            PlasticHelper.Log($"Removing products from DisplaySlot {displaySlot.Data.FirstItemID}...");
            List<PlasticRefundEntry> refundList = new List<PlasticRefundEntry>();
            int productID = displaySlot.Data.FirstItemID;
            int instanceID = displaySlot.GetInstanceID();
            int productCount = displaySlot.Data.FirstItemCount;
            // Captured before emptying, so every unit taken below is refunded at this one price.
            float productPrice = displaySlot.m_CurrentPrice;
            // Overwrites any earlier entry for the same slot instance, so only the latest count is
            // kept.
            PlasticSettings.Instance.productCounts[instanceID] = new PlasticSettings.PlasticPalletList(instanceID, productID, productCount);
            PlasticHelper.Log($"Saved count for ProductID {productID}: {productCount}.");
            // Ends when the count reaches 0 or a take returns null. The break on null keeps the
            // loop from spinning if the count stops falling.
            while (displaySlot.Data.FirstItemCount > 0)
            {
                Product product = displaySlot.TakeProductFromDisplay();
                if (product != null)
                {
                    PlasticAddToRefundList(refundList, productID, 1, productPrice, displaySlot);
                    UnityEngine.Object.Destroy(product.gameObject);
                }
                else
                {
                    PlasticHelper.Log($"Warning: `TakeProductFromDisplay()` failed for DisplaySlot {displaySlot.Data.FirstItemID}. Remaining count: {displaySlot.Data.FirstItemCount}");
                    break;
                }
            }
            // Catches products the take loop left behind. Each one is refunded as a single unit
            // and destroyed, and the same list object is then cleared and written back.
            FieldInfo fallbackProductsField = displaySlot.GetType().GetField("m_Products", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fallbackProductsField != null)
            {
                List<Product> fallbackProducts = fallbackProductsField.GetValue(displaySlot) as List<Product>;
                if (fallbackProducts != null && fallbackProducts.Count > 0)
                {
                    PlasticHelper.Log($"Manually clearing {fallbackProducts.Count} remaining products in DisplaySlot {displaySlot.Data.FirstItemID}.");

                    foreach (Product p in fallbackProducts)
                    {
                        PlasticAddToRefundList(refundList, productID, 1, productPrice, displaySlot);
                        UnityEngine.Object.Destroy(p.gameObject);
                    }

                    fallbackProducts.Clear();
                    fallbackProductsField.SetValue(displaySlot, fallbackProducts);
                }
            }
            Transform separatorsTransform = displaySlot.transform.Find("Separators");
            if (separatorsTransform != null && separatorsTransform.childCount > 0)
            {
                List<GameObject> separators = new List<GameObject>();
                // Children are collected into a list first, so the destroy loop runs over a fixed
                // set rather than the live transform.
                foreach (Transform separator in separatorsTransform)
                {
                    separators.Add(separator.gameObject);
                }
                foreach (GameObject separator in separators)
                {
                    UnityEngine.Object.Destroy(separator);
                }
                PlasticHelper.Log($"Removed all separators from DisplaySlot {displaySlot.Data.FirstItemID}.");
            }
            // Looked up with both Public and NonPublic flags, so the method is found whichever
            // access it has.
            MethodInfo updateDisplayMethod = displaySlot.GetType().GetMethod("UpdateSlotDisplay", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            if (updateDisplayMethod != null)
            {
                updateDisplayMethod.Invoke(displaySlot, null);
                PlasticHelper.Log($"Forced UI update for DisplaySlot {displaySlot.Data.FirstItemID}.");
            }
            else
            {
                PlasticHelper.Log("Warning: `UpdateSlotDisplay()` method not found.");
            }
            // Turning the object off and on makes Unity run its OnDisable and OnEnable callbacks.
            // Inactive slots are left as they are.
            if (displaySlot.gameObject.activeInHierarchy)
            {
                displaySlot.gameObject.SetActive(false);
                displaySlot.gameObject.SetActive(true);
            }

            // PlasticProcessRefunds pays only for products missing from the current pallet product
            // list. Stock of a product that is still a pallet product is not refunded here,
            // because its saved count is respawned during refill.
            PlasticProcessRefunds(refundList);
            PlasticHelper.Log($"Successfully removed all products and separators from DisplaySlot {displaySlot.Data.FirstItemID}.");
        }
        private void PlasticAddToRefundList(List<PlasticRefundEntry> refundList, int productID, int count, float price, DisplaySlot displaySlot)
        {
            // An entry is added only when the display's furniture ID equals PlasticHelper.FurnitureID,
            // the plastic pallet's. Otherwise the call does nothing.
            if (displaySlot.Display.Data.FurnitureID != PlasticHelper.FurnitureID)
                return;

            // Worked case: three calls with product 5, count 1 and price 2.5 leave one entry with
            // Count 3 and Price 2.5. Prices passed in later calls for the same ID are ignored.
            PlasticRefundEntry existingEntry = refundList.FirstOrDefault(e => e.ProductID == productID);

            if (existingEntry != null)
            {
                existingEntry.Count += count;
            }
            else
            {
                refundList.Add(new PlasticRefundEntry { ProductID = productID, Count = count, Price = price });
            }
        }
        /// <summary>
        /// Totals Price times Count only for entries whose product ID is absent from the current
        /// pallet product list. Worked case: 10 units at 2.5 of a removed product add 25, while a
        /// product still listed adds 0. The total is paid in one call, and only when it is above
        /// zero.
        /// </summary>
        private void PlasticProcessRefunds(List<PlasticRefundEntry> refundList)
        {
            float totalRefund = 0f;

            foreach (var entry in refundList)
            {
                bool isInPallet = PalletProductManager.Instance.PalletProducts.Any(pp => pp.ProductSO.ID == entry.ProductID);

                if (isInPallet == false)
                {
                    float refundAmount = entry.Price * entry.Count;
                    totalRefund += refundAmount;

                    PlasticHelper.Log($"Refunded {refundAmount} for {entry.Count}x ProductID: {entry.ProductID} at {entry.Price} each.");
                }
            }

            if (totalRefund > 0)
            {
                PlasticRefundPlayer(totalRefund);
                refundList = new List<PlasticRefundEntry>();
                totalRefund = 0f;
            }
        }
        /// <summary>
        /// Unlike PlasticProcessRefunds, this pays every entry whether or not its product is still
        /// a pallet product. Worked case: 20 surplus units at 3.0 pay 60.
        /// </summary>
        private void PlasticProcessSurplusRefunds(List<PlasticRefundEntry> refundList)
        {
            float totalRefund = 0f;

            foreach (var entry in refundList)
            {
                float refundAmount = entry.Price * entry.Count;
                totalRefund += refundAmount;

                PlasticHelper.Log($"Refunded {refundAmount} for {entry.Count}x ProductID: {entry.ProductID} at {entry.Price} each.");
            }
            if (totalRefund > 0)
            {
                PlasticRefundPlayer(totalRefund);
                refundList = new List<PlasticRefundEntry>();
                totalRefund = 0f;
            }
        }
        /// <summary>
        /// Adds the amount through MoneyManager.MoneyTransition with the ADD type, logging the
        /// balance before and after. Each SFXManager sound plays only if that singleton exists.
        /// With no MoneyManager the method returns without paying.
        /// </summary>
        private void PlasticRefundPlayer(float amount)
        {
            PlasticHelper.Log($"RefundPlayer called with amount: {amount}");

            if (MoneyManager.Instance == null)
            {
                PlasticHelper.Log("MoneyManager is null!");
                return;
            }
            float oldBalance = MoneyManager.Instance.Money;
            PlasticHelper.Log($"Old Balance: {oldBalance}");
            MoneyManager.Instance.MoneyTransition(amount, MoneyManager.TransitionType.ADD, true);
            float newBalance = MoneyManager.Instance.Money;
            PlasticHelper.Log($"New Balance: {newBalance}");
            MyBox.Singleton<SFXManager>.Instance?.PlayCheckoutSFX();
            MyBox.Singleton<SFXManager>.Instance?.PlayCashRegister(false);
        }
        /// <summary>
        /// Destroys every product object in the slot's private m_Products list and empties the list
        /// in place. It issues no refund, leaves the slot's counts unchanged, and checks only the
        /// furniture ID.
        /// </summary>
        private void PlasticClearProductsFromDisplaySlot(DisplaySlot displaySlot)
        {
            if (displaySlot.Display.Data.FurnitureID != PlasticHelper.FurnitureID)
                return;
            FieldInfo productsField = displaySlot.GetType().GetField("m_Products", BindingFlags.NonPublic | BindingFlags.Instance);
            if (productsField != null)
            {
                List<Product> products = productsField.GetValue(displaySlot) as List<Product>;
                if (products != null)
                {
                    foreach (var product in products)
                    {
                        UnityEngine.Object.Destroy(product.gameObject);
                    }
                    products.Clear();
                    productsField.SetValue(displaySlot, products);
                }
            }
        }
        /// <summary>
        /// Runs only when the IDManager singleton exists; otherwise it returns without logging. It
        /// looks for a root object "---MANAGERS---" and its child "Pallet Product Manager", and
        /// destroys that child if both are found.
        /// </summary>
        public static void PlasticDestroyPalletProducts()
        {
            if (MyBox.Singleton<IDManager>.Instance)
            {
                var managerObject = GameObject.Find("---MANAGERS---");
                if (managerObject != null)
                {
                    var palletProductManager = managerObject.transform.Find("Pallet Product Manager");
                    if (palletProductManager != null)
                    {
                        UnityEngine.Object.Destroy(palletProductManager.gameObject);
                        PlasticHelper.Log("Completed DestroyPalletProducts", "Msg");
                    }
                    else
                    {
                        PlasticHelper.Log("Pallet Product Manager not found, skipping DestroyPalletProducts", "Msg");
                        return;
                    }
                }
                else
                {
                    PlasticHelper.Log("---MANAGERS--- object not found, skipping DestroyPalletProducts", "Msg");
                    return;
                }
            }
        }
        /// <summary>
        /// Because this is async void, the caller's try/catch only sees exceptions thrown before
        /// the first await. The popup is hidden at once. After 500 ms that popup is destroyed if it
        /// still exists.
        /// </summary>
        private static async void CloseWaitPopup()
        {
            if (Popup != null)
            {
                Helper.Log($"Closing popup {Popup.name}, InstanceID: {Popup.GetInstanceID()}");

                // The local copy keeps a handle to this popup even if ShowWaitPopup replaces the
                // static Popup during the delay. After the delay, Unity's overloaded null check
                // returns true once the object has been destroyed, so it is not destroyed twice.
                GameObject checkPopup = Popup;
                Popup.SetActive(false);

                await Task.Delay(500);

                if (checkPopup != null)
                {
                    Helper.Log($"Destroying popup...");
                    Destroy(checkPopup);
                }
                else
                {
                    Helper.Log($"Popup already removed.");
                }
            }
            else
            {
                Helper.Log($"Popup reference is null, nothing to close.");
            }
        }
        /// <summary>
        /// Fires all restockers, then builds a fresh overlay popup, replacing the static Popup and
        /// DescriptionText references. The popup is a screen-space canvas with a centered 400×200
        /// black panel and white, centered, size-22 text in a 380×100 box.
        /// </summary>
        private static void ShowWaitPopup()
        {
            FireAllRestockers.Instance.Run();
            Popup = new GameObject("WaitPopup");
            Helper.Log($"Popup created: {Popup.name}, InstanceID: {Popup.GetInstanceID()}");

            Canvas canvas = Popup.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The GraphicRaycaster lets the popup's canvas take part in UI raycasts.
            Popup.AddComponent<GraphicRaycaster>();

            GameObject panel = new GameObject("Panel");
            panel.transform.SetParent(Popup.transform, false);
            Image panelImage = panel.AddComponent<Image>();
            panelImage.color = Color.black;
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            panelRect.sizeDelta = new Vector2(400, 200);
            panelRect.anchoredPosition = Vector2.zero;

            GameObject descriptionObject = new GameObject("CouponDescriptionText");
            descriptionObject.transform.SetParent(panel.transform, false);
            DescriptionText = descriptionObject.AddComponent<Text>();
            DescriptionText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            DescriptionText.fontSize = 22;
            DescriptionText.alignment = TextAnchor.MiddleCenter;
            DescriptionText.color = Color.white;
            RectTransform textRect = DescriptionText.GetComponent<RectTransform>();
            textRect.sizeDelta = new Vector2(380, 100);
            textRect.anchoredPosition = Vector2.zero;

            DescriptionText.text = "Please Wait...\nReloading Items, JSONs & Pallets";

            Popup.SetActive(true);
            Helper.Log($"Popup activation: {Popup.activeSelf}");
        }
    }
}
