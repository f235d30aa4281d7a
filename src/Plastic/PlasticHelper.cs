/*
 * Builds a plastic pallet display at runtime by cloning BasePallet and adding game components to
 * it, and adds separators to a pallet as its product count grows. InstantiatePallet clones the
 * template under GameParent and takes the shader of the computer desk's material for the pallet.
 * It applies the pallet, cardboard and default materials and records the result in CurrentPallet,
 * BaseSeparator, InteractionZoneCanvas and PalletShader. CreatePallet calls it first, then adds
 * Highlightable, FurniturePlacingMode, Display, DisplaySlot, Label and PriceTag components and
 * fills their non-public fields by reflection. The static assets, Computer and GameParent must be
 * assigned before either call.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static SMS_PalletsDisplay.Wood.Helper;
using System.Reflection;
using DG.Tweening;
using HarmonyLib;

namespace SMS_PalletsDisplay.Plastic
{
    /// <summary>
    /// Every member is static, so all pallets share one set of assets and one set of "current"
    /// references, and each new pallet overwrites those references.
    /// </summary>
    public class PlasticHelper
    {
        public static AssetBundle Bundle { get; set; }
        public static Texture2D PalletTexture { get; set; }
        public static Sprite PalletIcon { get; set; }
        public static GameObject BasePallet { get; set; }
        public static Material PalletCardboardMaterial { get; set; }
        public static Material PalletDefaultMaterial { get; set; }
        /// <summary>
        /// Fixed furniture ID for the plastic pallet. Display's m_ID, the localized furniture name
        /// and the DisplaySO are all registered under this same number.
        /// </summary>
        public static int FurnitureID => 1338;
        public static readonly Quaternion DefaultRotation = Quaternion.Euler(270, 0, 0); 
        public static GameObject PalletPrefab { get; set; }
        /// <summary>
        /// Set by InstantiatePallet to the newest clone. CreatePallet adds the Display component
        /// through this property, so it relies on it still pointing at the pallet it has just
        /// received.
        /// </summary>
        public static GameObject CurrentPallet { get; set; }
        public static GameObject Computer { get; set; }
        public static GameObject GameParent { get; set; }
        /// <summary>
        /// Set to true at the start of CreatePallet; nothing in this class sets it back to false.
        /// </summary>
        public static bool CreatingPallet { get; set; }
        public static GameObject InteractionZoneCanvas { get; set; }
        public static GameObject BaseSeparator { get; set; }
        public static Texture2D CardboardTexture { get; set; }
        /// <summary>
        /// Filled from the pallet's material after that material has been given the computer desk's
        /// shader. The pole, label and price tag materials then reuse it.
        /// </summary>
        public static Shader PalletShader { get; set; }
        /// <summary>
        /// Returns the configured clone, or null when BasePallet or Computer is missing or when any
        /// expected child or renderer is not found. Each failing step logs an error and returns at
        /// once, so later steps, such as hiding the interaction canvas, are skipped for that clone.
        /// GameParent must be non-null whenever Computer is, because its transform becomes the
        /// parent.
        /// </summary>
        public static GameObject InstantiatePallet(Vector3 position, Quaternion rotation)
        {
            Log("InstantiatePallet called");
            Log("Position: " + position);
            Log("Rotation: " + rotation);

            if (BasePallet == null)
            {
                Debug.LogError("BasePallet is null");
                return null;
            }

            if (Computer != null)
            {
                // The clone keeps BasePallet's hierarchy, and every path searched below is
                // relative to that hierarchy.
                CurrentPallet = UnityEngine.Object.Instantiate(BasePallet, position, rotation, GameParent.transform);

                if (CurrentPallet == null)
                {
                    Debug.LogError("CurrentPallet could not be instantiated");
                    return null;
                }

                // Instantiate copies BasePallet's active state, so the clone is switched on here
                // whatever state the template is in.
                CurrentPallet.SetActive(true);
                CurrentPallet.name = "Pallet";

                Transform palletVisual = CurrentPallet.transform.Find("Visuals/model 1/pallet_low");
                MeshRenderer palletMeshRenderer = palletVisual != null ? palletVisual.GetComponent<MeshRenderer>() : null;
                if (palletMeshRenderer == null)
                {
                    Debug.LogError("MeshRenderer for Pallet_012 not found");
                    return null;
                }

                Transform computerDesk = Computer.transform.Find("Visuals/SM_Computer-Desk/SM_ComputerDesk");
                MeshRenderer computerMeshRenderer = computerDesk != null ? computerDesk.GetComponent<MeshRenderer>() : null;
                if (computerMeshRenderer == null)
                {
                    Debug.LogError("MeshRenderer for Computer Desk not found");
                    return null;
                }

                // In Unity, reading .material gives this renderer its own copy of the material.
                // The shader and texture changes below therefore affect this pallet only, not the
                // asset it was cloned from.
                Material palletMaterial = palletMeshRenderer.material;
                if (palletMaterial == null)
                {
                    Debug.LogError("Pallet material is null");
                    return null;
                }
                // The pallet takes the same shader as the game's computer desk.
                palletMaterial.shader = computerMeshRenderer.material.shader;
                palletMaterial.mainTexture = PalletTexture;
                // Cached so the pole, label and price tag can be given the same shader here and in
                // CreatePallet.
                PalletShader = palletMaterial.shader;

                Transform poleTransform = CurrentPallet.transform.Find("Displays/Display Slot/Pole");
                MeshRenderer poleMeshRenderer = poleTransform != null ? poleTransform.GetComponent<MeshRenderer>() : null;
                if (poleMeshRenderer == null)
                {
                    Debug.LogError("MeshRenderer for Pole not found");
                    return null;
                }
                
                poleMeshRenderer.material.shader = PalletShader;

                Transform separatorTransform = CurrentPallet.transform.Find("Displays/Display Slot/Separators");
                // BaseSeparator is replaced on every call, so it always points at the cube of the
                // latest pallet, which gets the cardboard material below.
                BaseSeparator = separatorTransform?.Find("Cube")?.gameObject; 
                if (BaseSeparator == null)
                {
                    Debug.LogError("BaseSeparator Cube not found");
                    return null;
                }

                // PalletCardboardMaterial is the shared material object itself, so this shader
                // change applies wherever that material is used, not just on this pallet.
                PalletCardboardMaterial.shader = computerMeshRenderer.material.shader;
                MeshRenderer separatorMeshRenderer = BaseSeparator.GetComponent<MeshRenderer>();
                if (separatorMeshRenderer == null)
                {
                    Debug.LogError("MeshRenderer for BaseSeparator not found");
                    return null;
                }
                
                separatorMeshRenderer.material = PalletCardboardMaterial;
                separatorMeshRenderer.material.mainTexture = CardboardTexture;

                Transform interactionZoneCanvasTransform = CurrentPallet.transform.Find("Interaction Zone Indicator Canvas");
                InteractionZoneCanvas = interactionZoneCanvasTransform?.gameObject;
                if (InteractionZoneCanvas == null)
                {
                    Debug.LogError("Interaction Zone Indicator Canvas not found");
                    return null;
                }
                // The interaction zone indicator starts hidden on every new pallet.
                InteractionZoneCanvas.SetActive(false);                    
                Transform poleTransformForInteraction = CurrentPallet.transform.Find("Displays/Display Slot/Pole");
                if (poleTransformForInteraction == null)
                {
                    Debug.LogError("Pole not found");
                    return null;
                }

                MeshRenderer poleMeshRendererForInteraction = poleTransformForInteraction.GetComponent<MeshRenderer>();
                if (poleMeshRendererForInteraction == null)
                {
                    Debug.LogError("Pole MeshRenderer not found");
                    return null;
                }
                
                // The pole, label and price tag all end up sharing PalletDefaultMaterial with
                // PalletShader. This replaces the pole material whose shader was set earlier in
                // the method.
                PalletDefaultMaterial.shader = PalletShader;
                poleMeshRendererForInteraction.material = PalletDefaultMaterial;

                // Unlike the lookups above, these two paths are not null-checked. If a child is
                // missing, Find returns null and the GetComponent call throws
                // NullReferenceException.
                MeshRenderer labelMeshRenderer = CurrentPallet.transform.Find("Displays/Display Slot/Label/Visuals/Cube").GetComponent<MeshRenderer>();
                MeshRenderer priceTagMeshRenderer = CurrentPallet.transform.Find("Displays/Display Slot/Price Tag/Visuals/Cube").GetComponent<MeshRenderer>();
                
                labelMeshRenderer.material = PalletDefaultMaterial;
                priceTagMeshRenderer.material = PalletDefaultMaterial;

                return CurrentPallet;
            }
            else
            {
                // Without Computer there is no shader to copy, so nothing is instantiated and null
                // is returned.
                Log("Computer not found", "Err");
            }

            return null;
        }

        /// <summary>
        /// Returns the fully wired pallet, or null as soon as a required child, component or
        /// reflected field among the checked ones is missing; an error is logged before each such
        /// return. A non-null pallet means InstantiatePallet succeeded, so CurrentPallet is the
        /// same object and the Display added below lands on the returned pallet. From the label's
        /// count field onward, lookups and fields are used without checks, so a missing one throws
        /// instead of returning null.
        /// </summary>
        public static GameObject CreatePallet(Vector3 position, Quaternion rotation)
        {
            CreatingPallet = true;
            GameObject pallet = InstantiatePallet(position, rotation);
            if (pallet == null)
            {
                Debug.LogError("pallet is null");
                return null;
            }
            
            Log("Pallet instantiated successfully");
            // This whole-pallet Highlightable outlines only the pallet_low mesh, which is added to
            // it below.
            Highlightable highlightable = pallet.AddComponent<Highlightable>();

            Transform palletVisuals = pallet.transform.Find("Visuals/model 1/pallet_low");
            if (palletVisuals == null)
            {
                Debug.LogError("palletVisuals is null");
                return null;
            }
            Log("Pallet visuals found");

            MeshRenderer palletRenderer = palletVisuals.GetComponent<MeshRenderer>();
            if (palletRenderer == null)
            {
                Debug.LogError("palletRenderer is null");
                return null;
            }
            Log("Pallet renderer found");
            
            highlightable.RenderersToHighlight.Add(palletRenderer);

            Transform interactionZoneIndicatorCanvas = pallet.transform.Find("Interaction Zone Indicator Canvas");
            if (interactionZoneIndicatorCanvas == null)
            {
                Debug.LogError("interactionZoneIndicatorCanvas is null");
                return null;
            }
            Log("Interaction Zone Indicator Canvas found");
            
            Transform placingModeTransform = pallet.transform.Find("Placing Mode");
            if (placingModeTransform == null)
            {
                Debug.LogError("Placing Mode transform is null");
                return null;
            }
            Log("Placing Mode transform found");

            // FurniturePlacingMode goes on the "Placing Mode" child. The same instance is stored
            // in the Display and is later subscribed to the moving-furniture interaction.
            FurniturePlacingMode furniturePlacingMode = placingModeTransform.gameObject.AddComponent<FurniturePlacingMode>();
            if (furniturePlacingMode == null)
            {
                Debug.LogError("furniturePlacingMode is null");
                return null;
            }
            Log("Furniture Placing Mode component added");
            
            if (CurrentPallet == null)
            {
                Debug.LogError("CurrentPallet is null");
                return null;
            }
            Log("CurrentPallet is valid");
            
            // Display's placing mode, ID and type are non-public instance fields, so they are
            // written by reflection. GetField returns null when a name doesn't match, and each of
            // these three lookups is checked for that.
            Display display = CurrentPallet.AddComponent<Display>();
            Type displayType = typeof(Display);
            var mPlacingModeField =
                displayType.GetField("m_PlacingMode", BindingFlags.NonPublic | BindingFlags.Instance);
            if (mPlacingModeField == null)
            {
                Debug.LogError("mPlacingMode field not found");
                return null;
            }
            mPlacingModeField.SetValue(display, furniturePlacingMode);

            int furnitureID = FurnitureID;
            if (furnitureID == null)
            {
                Debug.LogError("FurnitureID is null");
                return null;
            }
            Log("FurnitureID is valid");
            
            var mIDField = displayType.GetField("m_ID", BindingFlags.NonPublic | BindingFlags.Instance);
            if (mIDField == null)
            {
                Debug.LogError("mID field not found");
                return null;
            }
            // m_ID receives PlasticHelper's FurnitureID.
            mIDField.SetValue(display, FurnitureID);

            var mTypeField = displayType.GetField("m_Type", BindingFlags.NonPublic | BindingFlags.Instance);
            if (mTypeField == null)
            {
                Debug.LogError("mType field not found");
                return null;
            }
            // m_Type takes the DisplayType cast from Wood.Helper's FurnitureID, not
            // PlasticHelper's. The localization setup registers its display type entry with that
            // same Wood value.
            mTypeField.SetValue(display, (DisplayType)SMS_PalletsDisplay.Wood.Helper.FurnitureID);

            Transform displaySlotTransform = pallet.transform.Find("Displays/Display Slot");
            GameObject displaySlotGo = displaySlotTransform != null ? displaySlotTransform.gameObject : null;
            if (displaySlotGo == null)
            {
                Debug.LogError("displaySlotGo is null");
                return null;
            }
            Log("Display Slot found");
            
            // The slot's price tag, label, highlightable and interaction fields are filled further
            // down, once those objects exist.
            DisplaySlot displaySlot = displaySlotGo.AddComponent<DisplaySlot>();
            // Moves the slot onto the layer named "Box Interaction"; NameToLayer returns -1 when
            // no layer has that name.
            displaySlotGo.layer = LayerMask.NameToLayer("Box Interaction");

            Transform labelTransform = pallet.transform.Find("Displays/Display Slot/Label");
            GameObject labelGo = labelTransform != null ? labelTransform.gameObject : null;
            if (labelGo == null)
            {
                Debug.LogError("labelGo is null");
                return null;
            }
            Log("Label found");

            Transform labelVisualsCubeTransform = labelGo.transform.Find("Visuals/Cube");
            MeshRenderer labelVisualsCube = labelVisualsCubeTransform != null ? labelVisualsCubeTransform.GetComponent<MeshRenderer>() : null;
            if (labelVisualsCube == null)
            {
                Debug.LogError("labelVisualsCube is null");
                return null;
            }
            Log("Label visuals cube found");
            
            // InstantiatePallet already gave this renderer PalletDefaultMaterial. Reading
            // .material here takes a per-renderer copy and sets PalletShader on it.
            labelVisualsCube.material.shader = PalletShader;
            Log("GAMEAROO");
            // Label and its own Highlightable sit on the label object, and that Highlightable
            // outlines only the label's cube.
            Label label = labelGo.AddComponent<Label>();
            
            Highlightable labelVisualsHighlightable = labelGo.AddComponent<Highlightable>();
            labelVisualsHighlightable.RenderersToHighlight.Add(labelVisualsCube);
            
            Log("Label and Highlightable components added to labelGo");
            Type labelType = typeof(Label);
            FieldInfo mProductIconImageField = labelType.GetField("m_ProductIconImage", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo mProductIconMeshRendererField = labelType.GetField("m_ProductIconMeshRenderer", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo mProductCountField = labelType.GetField("m_ProductCount", BindingFlags.Instance | BindingFlags.NonPublic);
            
            // The icon is optional. If the icon, its renderer or the field is missing, only a
            // warning is logged and the label's icon renderer field stays unset. The mesh and
            // material logging inside only reports diagnostics and changes nothing.
            Transform iconImageTransform = displaySlotGo.transform.Find("Label/UI/Icon");

            if (iconImageTransform != null)
            {
                MeshRenderer iconMeshRenderer = iconImageTransform.GetComponent<MeshRenderer>();

                if (iconMeshRenderer != null)
                {
                    MeshFilter meshFilter = iconImageTransform.GetComponent<MeshFilter>();
                    if (meshFilter != null)
                    {
                        Mesh mesh = meshFilter.sharedMesh;
                        if (mesh != null)
                        {
                            Log($"Mesh name: {mesh.name}");
                            Log($"Vertices count: {mesh.vertexCount}");
                            Log($"Is Mesh Readable: {mesh.isReadable}");
                            Log($"Mesh bounds: {mesh.bounds}");
                            Log($"MeshFilter transform position: {meshFilter.transform.position}");
                            Log($"MeshFilter transform scale: {meshFilter.transform.localScale}");

                            // Mesh.triangles can only be read when Read/Write is enabled, so
                            // readability is checked first. Each triangle takes three indices, so
                            // the index count is divided by 3.
                            if (mesh.isReadable)
                            {
                                Log($"Triangles count: {mesh.triangles.Length / 3}");
                            }
                            else
                            {
                                Debug.LogWarning("Mesh is not readable. Ensure 'Read/Write Enabled' is checked in the import settings.");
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

                    Material[] materials = iconMeshRenderer.sharedMaterials;
                    
                    Log($"Materials count: {materials.Length}");
                    foreach (var material in materials)
                    {
                        if (material != null)
                        {
                            Log($"Material name: {material.name}");
                        }
                        else
                        {
                            Debug.LogWarning("Material is null.");
                        }
                    }

                    if (mProductIconMeshRendererField != null)
                    {
                        mProductIconMeshRendererField.SetValue(label, iconMeshRenderer);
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
            
            // The quantity text lives under the label's UI object, not under the label component's
            // own object.
            mProductCountField.SetValue(label, displaySlotGo.transform.Find("Label/UI/Quantity").GetComponent<TMP_Text>());

            GameObject priceTagGo = pallet.transform.Find("Displays/Display Slot/Price Tag").gameObject;
            MeshRenderer priceTagVisualsCube = priceTagGo.transform.Find("Visuals/Cube").GetComponent<MeshRenderer>();
            priceTagVisualsCube.material.shader = PalletShader;
            
            PriceTag priceTag = priceTagGo.AddComponent<PriceTag>();
            Highlightable priceTagVisualsHighlightable = priceTagGo.AddComponent<Highlightable>();
            priceTagVisualsHighlightable.RenderersToHighlight.Add(priceTagGo.transform.Find("Visuals/Cube").GetComponent<MeshRenderer>());
            Type priceTagType = typeof(PriceTag);
            FieldInfo mPriceTextField = priceTagType.GetField("m_PriceText", BindingFlags.NonPublic | BindingFlags.Instance);
            // The price text is the label UI's "Text (TMP)" object, not a child of the price tag.
            mPriceTextField.SetValue(priceTag, displaySlotGo.transform.Find("Label/UI/Text (TMP)").GetComponent<TMP_Text>());
            
            // No renderers are added to this Highlightable; it only becomes the slot's
            // m_Highlightable.
            Highlightable displaySlotHighlightable = displaySlotGo.AddComponent<Highlightable>();

            Type displaySlotType = typeof(DisplaySlot);
            FieldInfo mPriceTagField = displaySlotType.GetField("m_PriceTag", BindingFlags.Instance | BindingFlags.NonPublic);
            mPriceTagField.SetValue(displaySlot, priceTag);

            FieldInfo mLabelField = displaySlotType.GetField("m_Label", BindingFlags.Instance | BindingFlags.NonPublic);
            mLabelField.SetValue(displaySlot, label);

            FieldInfo mHighlightableField = displaySlotType.GetField("m_Highlightable", BindingFlags.Instance | BindingFlags.NonPublic);
            mHighlightableField.SetValue(displaySlot, displaySlotHighlightable);

            // Label and price tag are hidden after all their components and fields are in place.
            labelGo.SetActive(false);
            priceTagGo.SetActive(false);

            FieldInfo mInteractionPositionField = displaySlotType.GetField("m_InteractionPosition", BindingFlags.Instance | BindingFlags.NonPublic);
            // If "Interaction Positions/Interaction Position 1" is missing, Find returns null and
            // null is stored as the interaction position.
            mInteractionPositionField.SetValue(displaySlot, pallet.transform.Find("Interaction Positions/Interaction Position 1"));

            // The subscription happens after the Display already holds this placing mode instance.
            furniturePlacingMode.SubscribeToMovingFurnitureInteraction();
            
            FieldInfo mInteractionPositionMarginField = displaySlotType.GetField("m_InteractionPositionMargin", BindingFlags.Instance | BindingFlags.NonPublic);
            // The interaction position margin is 0.25 on x and 0 on y.
            mInteractionPositionMarginField.SetValue(displaySlot, new Vector2(0.25f, 0f));

            return pallet;
        }
        /// <summary>
        /// Adds one separator each time the product count moves into a new layer of the product's
        /// grid. Each new separator is stacked one layer height per layer above the prefab's
        /// separator cube. gridSize is the number of products per layer. A separator is cloned only
        /// when the count is exactly one past a multiple of gridSize and the slot holds too few
        /// separators for the number of layers.
        /// </summary>
        public static void HandleSeparators(SMS_PalletsDisplay.Wood.PalletProduct palletProduct, DisplaySlot displaySlot, int productCount)
        {
            // Products that don't use separators skip all of this.
            if (palletProduct.UseSeparators)
            {
                int gridSize = palletProduct.GridLayoutOnPallet.productPlacement.x * palletProduct.GridLayoutOnPallet.productPlacement.y;

                Transform separatorsTransform = displaySlot.transform.Find("Separators");
                // The count includes the base cube, so separatorCount - 1 is the number of
                // separators already stacked above it.
                int separatorCount = separatorsTransform.childCount;

                // Example with a 2×3 grid (gridSize 6) and only the base cube: at 7 products,
                // floor(7/6) = 1 > 0 and (7-1) % 6 = 0, so a second separator is placed 1 ×
                // MeshHeight × scaleMultiplier up. At 8 products the modulo test fails and nothing
                // is added.
                if (Math.Floor((double)productCount / gridSize) > separatorCount - 1)
                {
                    // productCount > gridSize keeps the first layer from getting an extra
                    // separator. The modulo test limits additions to the first product of each new
                    // layer. With grid 6 and two separators, 13 products gives floor(12/6) = 2, so
                    // the third separator goes at twice the layer height.
                    if (productCount > gridSize && (productCount - 1) % gridSize == 0)
                    {
                        int exceededSeparatorCount = (int)Math.Floor((double)(productCount - 1) / gridSize);
                        float increasedHeight = palletProduct.MeshHeight * palletProduct.GridLayoutOnPallet.scaleMultiplier * exceededSeparatorCount;

                        // The clone is placed relative to the local position of the cube of
                        // PalletPrefab, which lasts as long as the scene and which every bought
                        // pallet copies.
                        GameObject baseSeparator = PalletPrefab.transform.Find("Displays/Display Slot/Separators/Cube").gameObject;
                        // The clone is parented to this slot's Separators, so childCount grows by
                        // one and the next call sees it.
                        GameObject newSeparator = UnityEngine.GameObject.Instantiate(baseSeparator, separatorsTransform);

                        Transform baseTransform = baseSeparator.transform;
                        Vector3 baseLocalPos = baseTransform.localPosition;
                        newSeparator.transform.localPosition = new Vector3(baseLocalPos.x, baseLocalPos.y + increasedHeight, baseLocalPos.z);

                        // Instantiate copies the source cube's active state, so the clone is
                        // switched on explicitly.
                        newSeparator.SetActive(true);
                    }
                }
            }
        }

        /// <summary>
        /// Forwards to Plugin.Log. The type defaults to "Msg", and this class passes "Err" only
        /// when Computer is missing.
        /// </summary>
        public static void Log(string message, string type = "Msg")
        {
            Plugin.Log(message, type);
        }

    }
}
