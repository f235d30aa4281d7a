// Stand-in for the game's products and furniture data, grid layouts, boxes and the player's box
// interaction.
using System;
using System.Collections.Generic;
using MyBox;
using UnityEngine;

namespace GridLayout3D
{
    public class GridLayout
    {
        public Vector3 spacing;
        public Vector3Int productPlacement;
        public float scaleMultiplier = 1f;
        public Vector3 productAngles;
        public int productCount;
        public Vector3 firstObjectPosition;

        public GridLayout()
        {
        }

        public GridLayout(GridLayout other)
        {
            spacing = other.spacing;
            productPlacement = other.productPlacement;
            scaleMultiplier = other.scaleMultiplier;
            productAngles = other.productAngles;
            productCount = other.productCount;
            firstObjectPosition = other.firstObjectPosition;
        }
    }
}

public static class ItemPosition
{
    /// <summary>
    /// Cell index fills productPlacement.x along X, then productPlacement.y along Z, then rises a
    /// layer along Y, from firstObjectPosition by spacing.
    /// </summary>
    public static Vector3 GetPosition(GridLayout3D.GridLayout layout, int index)
    {
        int perRow = Math.Max(1, layout.productPlacement.x);
        int perLayer = perRow * Math.Max(1, layout.productPlacement.y);
        return layout.firstObjectPosition + new Vector3(
            index % perRow * layout.spacing.x,
            index / perLayer * layout.spacing.y,
            index % perLayer / perRow * layout.spacing.z);
    }
}

public class Product : MonoBehaviour
{
}

public class ProductSO : ScriptableObject
{
    public int ID;
    public DisplayType ProductDisplayType;
    public GridLayout3D.GridLayout GridLayoutInStorage;
    public Product ProductPrefab;
    public float Price;
}

public class DisplaySO : ScriptableObject
{
    public int ID;
    public float Cost;
    public BoxSize BoxSize;
    public DisplayType DisplayType;
    public GameObject FurniturePrefab;
    public Sprite FurnitureIcon;
    public int AtlasIndex;
    public DisplaySubType DisplaySubType;
    public bool IsMainFurniture;
}

public class Box : MonoBehaviour
{
    /// <summary>The product the box holds.</summary>
    public ProductSO Product;
    public int ProductCount;

    /// <summary>One product while any is left, else null.</summary>
    public Product GetProductFromBox()
    {
        if (Product == null || ProductCount <= 0)
            return null;
        ProductCount--;
        return Instantiate(Product.ProductPrefab, transform);
    }
}

public class BoxInteraction : MonoBehaviour
{
    private DisplaySlot m_CurrentDisplaySlot;
    private Box m_Box;
    private float m_lastPlaceTime;

    /// <summary>The host's part: the slot the player looks at.</summary>
    public DisplaySlot CurrentDisplaySlot
    {
        get => m_CurrentDisplaySlot;
        set => m_CurrentDisplaySlot = value;
    }

    /// <summary>The host's part: the box the player holds.</summary>
    public Box Box
    {
        get => m_Box;
        set => m_Box = value;
    }

    public void PlaceProductToDisplay()
    {
        if (m_CurrentDisplaySlot == null || m_Box == null || m_Box.Product == null)
            return;
        m_lastPlaceTime = Time.time;
        var warnings = Singleton<WarningSystem>.Instance;
        if (m_Box.Product.ProductDisplayType != m_CurrentDisplaySlot.Display.DisplayType)
        {
            warnings.RaiseInteractionWarning(InteractionWarningType.DIFFERENT_DISPLAY_TYPE, m_Box.Product.ProductDisplayType.ToString());
            return;
        }
        if (m_CurrentDisplaySlot.HasProduct && m_CurrentDisplaySlot.ProductID != m_Box.Product.ID)
        {
            warnings.RaiseInteractionWarning(InteractionWarningType.DISPLAY_CONTAINS_A_DIFFERENT_PRODUCT);
            return;
        }
        if (m_CurrentDisplaySlot.Full)
        {
            warnings.RaiseInteractionWarning(InteractionWarningType.DISPLAY_FULL);
            return;
        }
        var product = m_Box.GetProductFromBox();
        if (product == null)
            return;
        m_CurrentDisplaySlot.AddProduct(m_Box.Product.ID, product);
        Singleton<InventoryManager>.Instance.AddProductToDisplay(new ItemQuantity { Products = new Dictionary<int, int> { { m_Box.Product.ID, 1 } } });
        Singleton<SFXManager>.Instance.PlayPlacingProductSFX();
    }
}
