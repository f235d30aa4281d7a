/*
 * Builds a wooden pallet display at runtime from the BasePallet template, wires it into the game's
 * display, label and price tag components, and adds separator layers as products are stacked.
 * CreatePallet is the entry point: it raises CreatingPallet, has InstantiatePallet clone
 * BasePallet and switch its materials to the computer desk's shader, then adds the game components
 * and fills their private fields by reflection. The static properties are shared state filled
 * outside these methods and read here; Computer, BasePallet, GameParent and the two pallet
 * materials must be set before a pallet is built. Many lookups log an error and return null
 * instead of throwing.
 */
using System;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;
using SMS_PalletsDisplay.Plastic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SMS_PalletsDisplay.Wood
{
    /// <summary>
    /// Static state shared by the pallet build. InstantiatePallet fills CurrentPallet,
    /// PalletShader, BaseSeparator and InteractionZoneCanvas, which CreatePallet and the Awake
    /// patch later read. HandleSeparators clones the cube of PalletPrefab.
    /// </summary>
    public class Helper
    {
        public static AssetBundle Bundle { get; set; }
        public static Texture2D PalletTexture { get; set; }
        public static Sprite PalletIcon { get; set; }

        public static GameObject BasePallet { get; set; }
        public static Material PalletCardboardMaterial { get; set; }
        public static Material PalletDefaultMaterial { get; set; }
        public static GameObject PalletPrefab { get; set; }
        /// <summary>
        /// Set by each InstantiatePallet call to the newest clone, even when that call then fails a
        /// check and returns null; CreatePallet and the Awake prefix both read it, so they must run
        /// right after the clone is made.
        /// </summary>
        public static GameObject CurrentPallet { get; set; }
        /// <summary>
        /// Its desk mesh supplies the shader every pallet material is switched to; with Computer
        /// null InstantiatePallet clones nothing and returns null.
        /// </summary>
        public static GameObject Computer { get; set; }
        
        public static GameObject GameParent { get; set; }
        
        /// <summary>
        /// The newest pallet's indicator canvas; InstantiatePallet hides it and the Awake prefix
        /// hands it to the placing mode as m_InteractionZoneCanvas.
        /// </summary>
        public static GameObject InteractionZoneCanvas { get; set; }
        public static GameObject BaseSeparator { get; set; }
        
        public static Texture2D CardboardTexture { get; set; }
        public static Texture2D WoodTexture { get; set; }
        /// <summary>
        /// Copied from the desk material on each build and then applied to the pole and to the
        /// label and price tag cubes.
        /// </summary>
        public static Shader PalletShader { get; set; }

        public static readonly Quaternion DefaultRotation = Quaternion.Euler(270, 0, 0);

        /// <summary>
        /// Fixed value used as the pallet display's m_ID, cast to DisplayType for its m_Type and
        /// for each PalletProduct's ProductDisplayType, and compared against by the highlight
        /// patch.
        /// </summary>
        public static int FurnitureID => 1337;

        // Raised by CreatePallet; the FurniturePlacingMode Awake prefix reads and clears it.
        public static bool CreatingPallet { get; set; } = false;

        public static GameObject InstantiatePallet(Vector3 position, Quaternion rotation)
        {
            Log($"InstantiatePallet called");
            Log($"Position: {position}");
            Log($"Rotation: {rotation}");
            if (BasePallet == null) { 
                Debug.LogError("BasePallet is null");
                return null;
            } //prevents insta crashing
        
            
            // Without Computer there is no desk shader to borrow, so nothing is cloned.
            if (Computer != null)
            {
                {
                    // The clone is parented under GameParent, and CurrentPallet is assigned here,
                    // before any of the later checks can fail.
                    CurrentPallet = UnityEngine.Object.Instantiate(BasePallet, position, rotation, GameParent.transform);
                    if (!CurrentPallet) { 
                        Debug.LogError("CurrentPallet could not be instantiated");
                        return null;
                    } // prev insta crash
                    // Switched on whatever the active state of the template, so the clone's
                    // components can run.
                    CurrentPallet.SetActive(true);
                    CurrentPallet.name = $"Pallet";

                    var palletMeshRenderer = CurrentPallet.transform.Find("Visuals/Pallet_01")?.GetComponent<MeshRenderer>();
                    if (!palletMeshRenderer) { 
                        Debug.LogError("MeshRenderer for Pallet_01 not found");
                        return null;
                    } // prev insta crash

                    var computerDesk = Computer.transform.Find("Visuals/SM_Computer-Desk/SM_ComputerDesk")
                        ?.GetComponent<MeshRenderer>();
                    if (!computerDesk) { 
                        Debug.LogError("MeshRenderer for Computer Desk not found");
                        return null;
                    }
                    //prev insta crash
                  

                    var palletMat = palletMeshRenderer.material; //material assigning
                    if (palletMat == null) { // cant insta crash null shit
                        Debug.LogError("Pallet material is null");
                        return null;
                    }
                
                    // palletMat came from Renderer.material, which gives a per-renderer copy, so
                    // this shader and texture change only this pallet and not the template's
                    // shared material.
                    palletMat.shader = computerDesk.material.shader;
                    palletMat.mainTexture = PalletTexture;
                    // Cached for CreatePallet, which puts it on the label and price tag cube
                    // materials.
                    PalletShader = palletMat.shader;

                    var palletStand = CurrentPallet.transform.Find("Displays/Display Slot/Pole")
                        ?.GetComponent<MeshRenderer>();
                    if (!palletStand) { 
                        Debug.LogError("MeshRenderer for Pole not found");
                        return null;
                    } //prev insta crash

                    // This pole material is replaced further down when the pole is given
                    // PalletDefaultMaterial.
                    palletStand.material.shader = PalletShader;
                    // Reassigned on every call to the newest pallet's separator cube, which
                    // gets the cardboard material below.
                    BaseSeparator = CurrentPallet.transform.Find("Displays/Display Slot/Separators")
                        ?.Find("Cube")?.gameObject;
                    if (!BaseSeparator) { 
                        Debug.LogError("BaseSeparator Cube not found");
                        return null;// prevents insta crash here too
                    }
                
                    // PalletCardboardMaterial is one shared asset, so each build sets the shader
                    // for every renderer that uses it.
                    PalletCardboardMaterial.shader = computerDesk.material.shader;
                    var separatorMeshRenderer = BaseSeparator.GetComponent<MeshRenderer>();
                    if (!separatorMeshRenderer) { 
                        Debug.LogError("MeshRenderer for BaseSeparator not found");
                        return null;
                    } //prev insta crash

                    separatorMeshRenderer.material = PalletCardboardMaterial;
                    separatorMeshRenderer.material.mainTexture = CardboardTexture;
                

                
                    InteractionZoneCanvas = CurrentPallet.transform.Find("Interaction Zone Indicator Canvas")?.gameObject;
                    if (!InteractionZoneCanvas) {
                        Debug.LogError("Interaction Zone Indicator Canvas not found");
                        return null; // prevent insta crash
                    } // insta crash here too

                    // Hidden at build time; only the Awake prefix passes it on, to the placing
                    // mode.
                    InteractionZoneCanvas.SetActive(false);
                    var palletStandTransform = CurrentPallet.transform.Find("Displays/Display Slot/Pole");
                    if (!palletStandTransform) { 
                        Debug.LogError("Pole not found");
                        return null;
                    } // insta crash prevented
                    var palletStandRenderer = palletStandTransform.GetComponent<MeshRenderer>();
                    if (!palletStandRenderer) { 
                        Debug.LogError("Pole MeshRenderer not found");
                        return null;
                    } // insta crash prevented


                    // PalletDefaultMaterial is shared too, so the pole, label cube and price tag
                    // cube of every pallet use one wood-textured material.
                    PalletDefaultMaterial.shader = PalletShader;
                    PalletDefaultMaterial.mainTexture = WoodTexture;
                    palletStandRenderer.material = PalletDefaultMaterial;

                    var labelCube = CurrentPallet.transform.Find("Displays/Display Slot/Label/Visuals/Cube")
                        .GetComponent<MeshRenderer>();
                    var priceCube = CurrentPallet.transform.Find("Displays/Display Slot/Price Tag/Visuals/Cube")
                        .GetComponent<MeshRenderer>();
                    labelCube.material = PalletDefaultMaterial;
                    priceCube.material = PalletDefaultMaterial;
                    // The same object as CurrentPallet, which CreatePallet relies on when it adds
                    // Display to CurrentPallet.
                    return CurrentPallet;
                }
            }
            else
            {
                Log("Computer not found", "Err");
                return null;
            }
        }

        public static GameObject CreatePallet(Vector3 position, Quaternion rotation)
        {
            // Raised before cloning so the Awake prefix sees it when FurniturePlacingMode is added
            // further down.
            CreatingPallet = true;

            var pallet = InstantiatePallet(position, rotation);
            if (!pallet) { 
                Debug.LogError("pallet is null");
                return null; // insta crash here too
            }

            Log("Pallet instantiated successfully");

            // This root Highlightable gets only the Pallet_01 mesh in its list below.
            var highlightable = pallet.AddComponent<Highlightable>();
            var palletVisuals = pallet.transform.Find("Visuals/Pallet_01");
            if (!palletVisuals) { 
                Debug.LogError("palletVisuals is null"); 
                return null; // insta crash here too 
            }

            Log("Pallet visuals found");
            var palletRenderer = palletVisuals.GetComponent<MeshRenderer>();
            if (!palletRenderer) { 
                Debug.LogError("palletRenderer is null"); 
                return null; // insta crash here too 
            }

            Log("Pallet renderer found");
            highlightable.RenderersToHighlight.Add(palletRenderer);
            var interactionZoneIndicatorCanvas = pallet.transform.Find("Interaction Zone Indicator Canvas");
            if (!interactionZoneIndicatorCanvas) { 
                Debug.LogError("interactionZoneIndicatorCanvas is null"); 
                return null; // insta crash here too 
            }

            Log("Interaction Zone Indicator Canvas found");
            var placingModeTransform = pallet.transform.Find("Placing Mode");
            if (!placingModeTransform) { 
                Debug.LogError("Placing Mode transform is null"); 
                return null; // insta crash here too 
            }

            Log("Placing Mode transform found");
            // If the Placing Mode object is active, Unity runs Awake inside AddComponent, and that
            // is where the prefix fills the placing mode from CurrentPallet and clears
            // CreatingPallet.
            var furniturePlacingMode = placingModeTransform.gameObject.AddComponent<FurniturePlacingMode>();
            if (furniturePlacingMode == null) { 
                Debug.LogError("furniturePlacingMode is null"); 
                return null; // insta crash here too
            }

            Log("Furniture Placing Mode component added");
            if (Helper.CurrentPallet == null) { 
                Debug.LogError("CurrentPallet is null"); 
                return null;
            }

            Log("CurrentPallet is valid");
            // CurrentPallet is the same object as pallet, so the root carries both Highlightable
            // and Display.
            var display = Helper.CurrentPallet.AddComponent<Display>();
            var displayType = typeof(Display);
            var placingModeField =
                displayType.GetField("m_PlacingMode", BindingFlags.NonPublic | BindingFlags.Instance);
            if (placingModeField == null) { Debug.LogError("mPlacingMode field not found"); return null; }

            // m_PlacingMode, m_ID and m_Type are private to Display and are set by reflection; if
            // any of the three is not found the method returns null before the slot is built.
            placingModeField.SetValue(display, furniturePlacingMode);
            object furnitureID = FurnitureID;
            if (furnitureID == null) { Debug.LogError("FurnitureID is null"); return null; }

            Log("FurnitureID is valid");
            var furnitureIDField = displayType.GetField("m_ID", BindingFlags.NonPublic | BindingFlags.Instance);
            if (furnitureIDField == null) { Debug.LogError("mID field not found"); return null; }

            furnitureIDField.SetValue(display, FurnitureID);
            var displayTypeField = displayType.GetField("m_Type", BindingFlags.NonPublic | BindingFlags.Instance);
            if (displayTypeField == null) { Debug.LogError("mType field not found"); return null; }

            // Both m_ID and m_Type take FurnitureID, the second cast to DisplayType, the value the
            // highlight patch checks for.
            displayTypeField.SetValue(display, (DisplayType)FurnitureID);
            var displaySlotGo = pallet.transform.Find("Displays/Display Slot")?.gameObject;
            if (!displaySlotGo) { Debug.LogError("displaySlotGo is null"); return null; }

            Log("Display Slot found");
            var displaySlot = displaySlotGo.AddComponent<DisplaySlot>();
            // The slot goes on the game's Box Interaction layer, looked up by name.
            displaySlotGo.layer = LayerMask.NameToLayer("Box Interaction");

            var labelGo = pallet.transform.Find("Displays/Display Slot/Label")?.gameObject;
            if (!labelGo) { Debug.LogError("labelGo is null"); return null; }
            Log("Label found");
            var labelVisualsCube = labelGo.transform.Find("Visuals/Cube")?.GetComponent<MeshRenderer>();
            if (!labelVisualsCube) { Debug.LogError("labelVisualsCube is null"); return null; }
            Log("Label visuals cube found");
            // The label cube keeps the wood material from InstantiatePallet; only its material's
            // shader is set here.
            labelVisualsCube.material.shader = Helper.PalletShader;
            Log("GAMEAROO");
            var label = labelGo.AddComponent<Label>();
            var labelVisualsHighlightable = labelGo.AddComponent<Highlightable>();
            labelVisualsHighlightable.RenderersToHighlight.Add(labelVisualsCube);
            Log("Label and Highlightable components added to labelGo");
            var labelType = typeof(Label);
            var productIconImageField =
                labelType.GetField("m_ProductIconImage", BindingFlags.NonPublic | BindingFlags.Instance);
            var productIconMeshRenderer = labelType.GetField("m_ProductIconMeshRenderer",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var productCountField =
                labelType.GetField("m_ProductCount", BindingFlags.NonPublic | BindingFlags.Instance);
            // Inside this block everything but the final SetValue only logs the icon's mesh and
            // materials; a missing icon, renderer or field gives a warning and leaves
            // m_ProductIconMeshRenderer unset.
            var iconImageTransform = displaySlotGo.transform.Find("Label/UI/Icon");
            if (iconImageTransform != null)
            {
                var productIconImageInstance = iconImageTransform.GetComponent<MeshRenderer>();
                if (productIconImageInstance != null)
                {
                    var productIconImageMeshFilter = iconImageTransform.GetComponent<MeshFilter>();
                    if (productIconImageMeshFilter != null)
                    {
                        var mesh = productIconImageMeshFilter.sharedMesh;
                        if (mesh != null)
                        {
                            Log("Mesh name: " + mesh.name);
                            Log("Vertices count: " + mesh.vertexCount);
                            Log("Is Mesh Readable: " + mesh.isReadable);
                            Log("Mesh bounds: " + mesh.bounds);
                            Log("MeshFilter transform position: " + productIconImageMeshFilter.transform.position);
                            Log("MeshFilter transform scale: " + productIconImageMeshFilter.transform.localScale);
                            // Triangle indices can only be read from a readable mesh; each
                            // triangle uses three of them.
                            if (mesh.isReadable)
                            {
                                Log("Triangles count: " + (mesh.triangles.Length / 3));
                            }
                            else
                            {
                                Debug.LogWarning(
                                    "Mesh is not readable. Ensure 'Read/Write Enabled' is checked in the import settings.");
                            }
                        }
                        else
                        {
                            Debug.LogWarning("MeshFilter has no mesh assigned.");
                        }
                    }
                    else
                    {
                        Debug.LogWarning("MeshFilter component not found.");
                    }

                    // sharedMaterials is read so that logging the names does not make per-renderer
                    // material copies.
                    var materials = productIconImageInstance.sharedMaterials;
                    Log("Materials count: " + materials.Length);
                    foreach (var mat in materials)
                    {
                        if (mat != null)
                        {
                            Log("Material name: " + mat.name);
                        }
                        else
                        {
                            Debug.LogWarning("Material is null.");
                        }
                    }

                    if (productIconMeshRenderer != null)
                    {
                        productIconMeshRenderer.SetValue(label, productIconImageInstance);
                        Log("Successfully set MeshRenderer to field.");
                    }
                    else
                    {
                        Debug.LogWarning("Field 'm_ProductIconMeshRenderer' not found.");
                    }
                }
                else
                {
                    Debug.LogWarning("MeshRenderer component not found.");
                }
            }
            else
            {
                Debug.LogWarning("IconImageTransform not found.");
            }

            // m_ProductCount gets the Quantity text under the label's UI; the remaining lookups in
            // this method have no null checks, so a missing child throws instead of returning
            // null.
            productCountField.SetValue(label, displaySlotGo.transform.Find("Label/UI/Quantity")
                .GetComponent<TMP_Text>());
            var priceTagGo = pallet.transform.Find("Displays/Display Slot/Price Tag").gameObject;
            priceTagGo.transform.Find("Visuals/Cube").GetComponent<MeshRenderer>().material.shader =
                Helper.PalletShader;
            var priceTag = priceTagGo.AddComponent<PriceTag>();
            var priceTagVisualsHighlightable = priceTagGo.AddComponent<Highlightable>();
            priceTagVisualsHighlightable.RenderersToHighlight.Add(priceTagGo.transform.Find("Visuals/Cube")
                .GetComponent<MeshRenderer>());
            var priceTagType = typeof(PriceTag);
            var priceTextField =
                priceTagType.GetField("m_PriceText", BindingFlags.NonPublic | BindingFlags.Instance);
            // The price text is taken from the label's UI, the Text (TMP) child, not from under
            // Price Tag.
            priceTextField.SetValue(priceTag,
                displaySlotGo.transform.Find("Label/UI/Text (TMP)").GetComponent<TMP_Text>());
            var displaySlotHighlightable = displaySlotGo.AddComponent<Highlightable>();
            var displaySlotType = typeof(DisplaySlot);
            var mPriceTagField =
                displaySlotType.GetField("m_PriceTag", BindingFlags.NonPublic | BindingFlags.Instance);
            // The slot is wired to the price tag, the label and its own Highlightable, all created
            // above.
            mPriceTagField.SetValue(displaySlot, priceTag);
            var mLabelField = displaySlotType.GetField("m_Label", BindingFlags.NonPublic | BindingFlags.Instance);
            mLabelField.SetValue(displaySlot, label);
            var mHighlightableField =
                displaySlotType.GetField("m_Highlightable", BindingFlags.NonPublic | BindingFlags.Instance);
            mHighlightableField.SetValue(displaySlot, displaySlotHighlightable);
            // Both are turned off only after their components were added, so those components were
            // added while the objects were still active.
            labelGo.SetActive(false);
            priceTagGo.SetActive(false);
            var mInteractionPositionField =
                displaySlotType.GetField("m_InteractionPosition", BindingFlags.NonPublic | BindingFlags.Instance);
            mInteractionPositionField.SetValue(displaySlot,
                pallet.transform.Find("Interaction Positions/Interaction Position 1"));
            furniturePlacingMode.SubscribeToMovingFurnitureInteraction();
            var mInteractionPositionMarginField = displaySlotType.GetField("m_InteractionPositionMargin",
                BindingFlags.NonPublic | BindingFlags.Instance);
            mInteractionPositionMarginField.SetValue(displaySlot, new Vector2(0.25f, 0f));
            return pallet;
        }

        // Function to check if the pallet has separators and spawn a new one if needed
        public static void HandleSeparators(PalletProduct palletProduct, DisplaySlot displaySlot, int productCount)
        {
            // Displays whose data carry PlasticHelper's furniture ID are handed over whole to
            // PlasticHelper.HandleSeparators.
            if (displaySlot.Display.Data.FurnitureID == PlasticHelper.FurnitureID)
            {
                PlasticHelper.HandleSeparators(palletProduct, displaySlot, productCount);
            }
            else
            {
                if (palletProduct.UseSeparators)
                {
                    // Products per layer, the grid's x times y; both must be non-zero, since a
                    // zero makes the modulo below throw DivideByZeroException.
                    var amountOnPalletRow = palletProduct.GridLayoutOnPallet.productPlacement.x * palletProduct.GridLayoutOnPallet.productPlacement.y;

                    var separatorsTransform = displaySlot.transform.Find("Separators");
                    // Every child counts, including the cube copied from the template.
                    var separatorCount = separatorsTransform.childCount;
                    // With a 2 by 3 grid (6 per layer) and only the template cube: 6 products give
                    // floor(1) > 0, true, and so do 7; with two cubes, 8 products give floor(8/6)
                    // = 1 > 1, false.
                    var shouldSpawnSeparator = Math.Floor(productCount / (double)amountOnPalletRow) > separatorCount - 1;
                    if (shouldSpawnSeparator)
                    {
                        // True only for the first product of a new layer, 7, 13 or 19 with 6 per
                        // layer; 6 itself fails productCount > 6, so the spawn waits for the 7th.
                        var overflow = productCount > amountOnPalletRow && (productCount - 1) % amountOnPalletRow == 0;
                        if (overflow)
                        {
                            // Number of full layers below the new one: 7 products give floor(6/6)
                            // = 1, 13 give floor(12/6) = 2.
                            var exceededSeparatorCount = (int)Math.Floor((productCount - 1) / (double)amountOnPalletRow);
                            // One scaled product height per full layer, e.g. MeshHeight 0.2 and
                            // scaleMultiplier 1 at 13 products lift the new cube 0.4 above the
                            // template cube.
                            var moveHeight = palletProduct.MeshHeight * palletProduct.GridLayoutOnPallet.scaleMultiplier * exceededSeparatorCount;
                            // Parented under this slot's Separators, but the position is taken
                            // from the cube of PalletPrefab, which lasts as long as the scene
                            // and which every bought pallet copies.
                            var baseSeparator = PalletPrefab.transform.Find("Displays/Display Slot/Separators/Cube").gameObject;
                            var newSeparator = UnityEngine.Object.Instantiate(baseSeparator, separatorsTransform);
                            var referenceTransform = baseSeparator.transform;
                            var referencePosition = referenceTransform.localPosition;
                            newSeparator.transform.localPosition = new Vector3(referencePosition.x, referencePosition.y + moveHeight, referencePosition.z);
                            // Switched on whatever the active state of the copied cube.
                            newSeparator.SetActive(true);
                        }
                    }
                }
               
            }
        }

        /// <summary>
        /// Forwards to Plugin.Log; callers here pass Msg, Warn or Err as the type, Msg by default.
        /// </summary>
        public static void Log(string message, string type = "Msg")
        {
            Plugin.Log(message, type);
        }
    }
}
