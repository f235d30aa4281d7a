/*
 * Loads pallet display definitions from JSON files into the list of PalletProduct entries kept by
 * the PalletProductManager singleton. InitializePalletProductsFromJson first adds every item in
 * defultitems.json in the configured items folder. It then applies each item of the other .json
 * files in that folder by its action: remove, edit or add. Vectors arrive as float arrays and are
 * turned into Vector3 values, and the two-value placement array becomes a Vector3Int. Edits and
 * removals find entries by product ID, so they only affect entries added earlier in the same pass,
 * by the defaults or by files read before.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using MyBox;
using SMS_PalletsDisplay.Wood;

namespace SMS_PalletsDisplay.Wood
{
    public class PalletProductListJsonItems
    {
        /// <summary>
        /// Defaults to "add", so an item that omits action is added. The comparisons in
        /// InitializePalletProductsFromJson are exact and case-sensitive, so a value such as
        /// "Remove" or "delete" makes the item do nothing.
        /// </summary>
        public string action { get; set; } = "add";
        public string product { get; set; }
        public int productId { get; set; }
        /// <summary>
        /// spacing, productAngles and firstObjectPosition are read at indexes 0 to 2. A missing or
        /// shorter array throws inside that file's try block, which stops the rest of the file.
        /// Entries already applied from it stay.
        /// </summary>
        public float[] spacing { get; set; }
        public int[] productPlacement { get; set; }
        public float scaleMultiplier { get; set; }
        public float[] productAngles { get; set; }
        public int productCount { get; set; }
        public float[] firstObjectPosition { get; set; }
        public bool useSeparators { get; set; }
        public float meshHeight { get; set; }

        /// <summary>
        /// Only an array of exactly two values is used, becoming (x, y, 0); for example [3, 4]
        /// gives (3, 4, 0). A null array or one of any other length gives Vector3Int.zero.
        /// </summary>
        public Vector3Int GetProductPlacement()
        {
            return productPlacement != null && productPlacement.Length == 2
                ? new Vector3Int(productPlacement[0], productPlacement[1])
                : Vector3Int.zero;
        }
    }

    /// <summary>
    /// Root object of each JSON file. The code here reads only products; a file without it, or with
    /// it null, adds nothing.
    /// </summary>
    public class PalletProductListJson
    {
        public string warning { get; set; }
        public string help_video { get; set; }
        public string get_help { get; set; }
        public string version { get; set; }
        public List<PalletProductListJsonItems> products { get; set; }
    }

    public class PalletProductManager : Singleton<PalletProductManager>
    {
        /// <summary>
        /// Entries are matched by ProductSO.ID with FirstOrDefault, and AddPalletProduct does not
        /// check for an existing ID. If the same ID is added twice, edit and remove reach only the
        /// first of them.
        /// </summary>
        public List<PalletProduct> PalletProducts = new List<PalletProduct>();

        public void RemoveAllPalletProducts()
        {
            if (PalletProducts.Count > 0)
            {
                PalletProducts.Clear();
                Debug.Log("All products have been removed from the pallet.");
            }
            else
            {
                Debug.LogWarning("No products found on the pallet. Nothing to remove.");
            }
        }

        public void RemovePalletProduct(int productId)
        {
            // Removes only the first entry with this ID; further duplicates stay in the list.
            var palletProduct = PalletProducts.FirstOrDefault(p => p.ProductSO.ID == productId);
            if (palletProduct != null)
            {
                PalletProducts.Remove(palletProduct);
                Debug.Log($"Product with ID {productId} removed successfully.");
            }
            else
            {
                Debug.LogWarning($"Product with ID {productId} not found. No changes made.");
            }
        }

        /// <summary>
        /// Returns silently when IDManager has no product with this ID, and refuses products whose
        /// display type is Fruit. name is used only in that error message. spacing, placement,
        /// scale, angles, count and first position become the product's grid layout on the pallet;
        /// separators and mesh height go to the PalletProduct itself.
        /// </summary>
        public void AddPalletProduct(int productId, Vector3 spacing, Vector3Int productPlacement, float scaleMultiplier, Vector3 productAngles, int productCount, Vector3 firstObjectPosition, bool useSeparators = false, float meshHeight = 0.0f, string name = "No Name Provided")
        {
            var productSo = IDManager.Instance.Products.Find(p => p.ID == productId);
            if (productSo == null) return;
            if (productSo.ProductDisplayType == DisplayType.Fruit) { Plugin.Logger.LogError("Fruits And Veggies Are Not Supported By this Mod! " + name + "(" + productId + ")"); return; }

            Helper.Log($"{productId} Has been added", "Msg");
            var palletProduct = new PalletProduct(productSo, useSeparators, meshHeight);
            // The layout is built from the product's storage layout, then the six pallet values
            // from the caller are set over it.
            var palletGridLayout = new GridLayout3D.GridLayout(productSo.GridLayoutInStorage)
            {
                spacing = spacing,
                productPlacement = productPlacement,
                scaleMultiplier = scaleMultiplier,
                productAngles = productAngles,
                productCount = productCount,
                firstObjectPosition = firstObjectPosition
            };

            palletProduct.GridLayoutOnPallet = palletGridLayout;
            PalletProducts.Add(palletProduct);
        }

        /// <summary>
        /// Changes only an entry that already exists; an unknown ID is logged and ignored. The
        /// whole pallet layout is rebuilt from the product's storage layout rather than patched, so
        /// every layout value must be given again. The entry keeps its ProductSO.
        /// </summary>
        public void EditPalletProduct(int productId, Vector3 spacing, Vector3Int productPlacement, float scaleMultiplier, Vector3 productAngles, int productCount, Vector3 firstObjectPosition, bool useSeparators = false, float meshHeight = 0.0f)
        {
            var palletProduct = PalletProducts.FirstOrDefault(p => p.ProductSO.ID == productId);
            if (palletProduct == null)
            {
                Helper.Log($"Product with ID {productId} not found.", "Msg");
                return;
            }
            Helper.Log($"Product {productId} will be edited", "Msg");

            var productSo = IDManager.Instance.Products.Find(p => p.ID == productId);
            // If the product has gone from IDManager, the entry is left unchanged.
            if (productSo == null) return;

            var palletGridLayout = new GridLayout3D.GridLayout(productSo.GridLayoutInStorage)
            {
                spacing = spacing,
                productPlacement = productPlacement,
                scaleMultiplier = scaleMultiplier,
                productAngles = productAngles,
                productCount = productCount,
                firstObjectPosition = firstObjectPosition
            };

            palletProduct.GridLayoutOnPallet = palletGridLayout;
            palletProduct.UseSeparators = useSeparators;
            palletProduct.MeshHeight = meshHeight;
            Helper.Log($"{productId} has been updated.", "Msg");
        }

        public void InitializePalletProductsFromJson()
        {
            string folderPath = Plugin.Instance.ItemsPath.Value;
            // The folder is listed before any try block, so a missing folder throws to the caller
            // and nothing is loaded. Directory.GetFiles does not promise any order, and that order
            // decides how edits and removals from different files stack.
            var jsonFiles = Directory.GetFiles(folderPath, "*.json");

            // Read defultitems.json first
            string defaultsPath = Path.Combine(folderPath, "defultitems.json");
            if (File.Exists(defaultsPath))
            {
                try
                {
                    string defaultsJson = File.ReadAllText(defaultsPath);
                    var defaultsItems = JsonConvert.DeserializeObject<PalletProductListJson>(defaultsJson);
                    if (defaultsItems?.products != null)
                    {
                        foreach (var item in defaultsItems.products)
                        {
                            // Defaults are always added, whatever their action field says.
                            AddPalletProduct(
                                item.productId,
                                new Vector3(item.spacing[0], item.spacing[1], item.spacing[2]),
                                item.GetProductPlacement(),
                                item.scaleMultiplier,
                                new Vector3(item.productAngles[0], item.productAngles[1], item.productAngles[2]),
                                item.productCount,
                                new Vector3(item.firstObjectPosition[0], item.firstObjectPosition[1], item.firstObjectPosition[2]),
                                item.useSeparators,
                                item.meshHeight,
                                item.product
                            );
                        }
                    }
                }
                catch (JsonException jsonEx)
                {
                    // A file that fails to parse adds nothing. A bad array index part way through
                    // keeps the items added before it.
                    Debug.LogError("Error deserializing defultitems.json: " + jsonEx.Message);
                }
                catch (Exception ex)
                {
                    Debug.LogError("Error reading defultitems.json: " + ex.Message);
                }
            }
            else
            {
                Debug.LogWarning("defultitems.json not found.");
            }

            // Process the other files
            foreach (var filePath in jsonFiles)
            {
                // Each file has its own try block, so a bad file is logged and the remaining files
                // are still read.
                try
                {
                    string jsonContent = File.ReadAllText(filePath);
                    // Skip defultitems.json here
                    if (filePath.EndsWith("defultitems.json"))
                    {
                        // The match is a suffix test on the full path, so a file named, say,
                        // olddefultitems.json is skipped as well.
                        continue;
                    }
                    
                    var jsonItems = JsonConvert.DeserializeObject<PalletProductListJson>(jsonContent);
                    if (jsonItems?.products != null)
                    {
                        foreach (var item in jsonItems.products)
                        {
                            if (item.action == "remove")
                            {
                                RemovePalletProduct(item.productId);
                            }
                            else if (item.action == "edit")
                            {
                                // Edit passes no product name, since EditPalletProduct only logs
                                // the ID.
                                EditPalletProduct(
                                    item.productId,
                                    new Vector3(item.spacing[0], item.spacing[1], item.spacing[2]),
                                    item.GetProductPlacement(),
                                    item.scaleMultiplier,
                                    new Vector3(item.productAngles[0], item.productAngles[1], item.productAngles[2]),
                                    item.productCount,
                                    new Vector3(item.firstObjectPosition[0], item.firstObjectPosition[1], item.firstObjectPosition[2]),
                                    item.useSeparators,
                                    item.meshHeight
                                );
                            }
                            else if (item.action == "add")
                            {
                                AddPalletProduct(
                                    item.productId,
                                    new Vector3(item.spacing[0], item.spacing[1], item.spacing[2]),
                                    item.GetProductPlacement(),
                                    item.scaleMultiplier,
                                    new Vector3(item.productAngles[0], item.productAngles[1], item.productAngles[2]),
                                    item.productCount,
                                    new Vector3(item.firstObjectPosition[0], item.firstObjectPosition[1], item.firstObjectPosition[2]),
                                    item.useSeparators,
                                    item.meshHeight,
                                    item.product
                                );
                            }
                        }
                    }
                }
                catch (JsonException jsonEx)
                {
                    Debug.LogError($"Error deserializing file {filePath}: " + jsonEx.Message);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Error reading file {filePath}: " + ex.Message);
                }
            }
        }
    }
}
