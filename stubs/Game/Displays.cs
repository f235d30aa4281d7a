// Stand-in for the game's displays: display slots and what they hold, displays, labels, price
// tags and highlighting. Originals that the plug-in's prefixes replace stay plain for other displays.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lean.Pool;
using MyBox;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum DisplayType
{
    Shelf,
    Fridge,
    Fruit
}

public enum BoxSize
{
    Medium,
    LShapeWings
}

public enum DisplaySubType
{
    Standard,
    NoSubType
}

public enum InteractionWarningType
{
    DIFFERENT_DISPLAY_TYPE,
    DISPLAY_CONTAINS_A_DIFFERENT_PRODUCT,
    DISPLAY_FULL
}

/// <summary>Product ID to count; a display slot holds one product.</summary>
public class ItemQuantity
{
    public Dictionary<int, int> Products { get; set; } = new Dictionary<int, int>();

    public int FirstItemID => Products.Count > 0 ? Products.Keys.First() : 0;

    public int FirstItemCount
    {
        get => Products.Count > 0 ? Products[FirstItemID] : 0;
        set
        {
            if (Products.Count > 0)
                Products[FirstItemID] = value;
        }
    }

    public bool HasProduct => FirstItemCount > 0;
    public bool HasLabel => Products.Count > 0;
}

public class DisplayData
{
    public int FurnitureID;
}

public class Display : MonoBehaviour
{
    private int m_ID;
    private DisplayType m_Type;
    private FurniturePlacingMode m_PlacingMode;

    public DisplayType DisplayType => m_Type;
    public DisplayData Data => new DisplayData { FurnitureID = m_ID };

    internal void Setup(int id, DisplayType type)
    {
        m_ID = id;
        m_Type = type;
    }
}

public class DisplaySlot : MonoBehaviour
{
    public float m_CurrentPrice;
    public List<Product> m_Products = new List<Product>();
    private ItemQuantity m_ProductCountData;
    private Label m_Label;
    private PriceTag m_PriceTag;
    private Highlightable m_Highlightable;
    private Transform m_InteractionPosition;
    private Vector2 m_InteractionPositionMargin;

    public Display Display => GetComponentInParent<Display>();

    /// <summary>Fresh and empty from Awake; the save loader may set it.</summary>
    public ItemQuantity Data
    {
        get => m_ProductCountData;
        set => m_ProductCountData = value;
    }

    public int ProductID => Data.FirstItemID;
    public int ProductCount => Data.FirstItemCount;
    public bool HasProduct => Data.HasProduct;
    public bool Full => HasProduct && ProductCount >= Layout.productCount;
    public Label Label => m_Label;

    private GridLayout3D.GridLayout Layout => Singleton<IDManager>.Instance.ProductSO(ProductID).GridLayoutInStorage;

    private void Awake()
    {
        m_ProductCountData = new ItemQuantity();
    }

    internal void Wire(Label label, PriceTag priceTag, Highlightable highlightable)
    {
        m_Label = label;
        m_PriceTag = priceTag;
        m_Highlightable = highlightable;
    }

    public void AddProduct(int productID, Product item)
    {
        if (!Data.HasLabel || Data.FirstItemID != productID)
        {
            if (Data.HasLabel)
                Singleton<DisplayManager>.Instance.RemoveDisplaySlot(Data.FirstItemID, this);
            Data.Products.Clear();
            Data.Products[productID] = 0;
            SetPriceTag();
            SetLabel();
            Singleton<DisplayManager>.Instance.AddDisplaySlot(productID, this);
        }
        Place(item, ProductCount);
        Data.FirstItemCount++;
        m_Label.ProductCount = ProductCount;
    }

    public void SpawnProduct(int productID, int count)
    {
        for (int i = 0; i < count; i++)
            Place(LeanPool.Spawn(Singleton<IDManager>.Instance.ProductSO(productID).ProductPrefab, transform), m_Products.Count);
        if (count > 0)
            Singleton<DisplayManager>.Instance.AddDisplaySlot(productID, this);
    }

    private void Place(Product item, int index)
    {
        item.transform.SetParent(transform);
        item.transform.localPosition = ItemPosition.GetPosition(Layout, index);
        item.transform.localRotation = Quaternion.Euler(Layout.productAngles);
        m_Products.Add(item);
        m_Highlightable.AddOrRemoveRenderer(item.GetComponentsInChildren<Renderer>(true), true);
    }

    /// <summary>Takes the last product out; count and label follow.</summary>
    public Product TakeProductFromDisplay()
    {
        if (!HasProduct || m_Products.Count == 0)
            return null;
        var product = m_Products[m_Products.Count - 1];
        m_Products.RemoveAt(m_Products.Count - 1);
        Data.FirstItemCount--;
        m_Highlightable.AddOrRemoveRenderer(product.GetComponentsInChildren<Renderer>(true), false);
        m_Label.ProductCount = ProductCount;
        if (!HasProduct)
            m_PriceTag.DisableTag();
        return product;
    }

    /// <summary>Brings back a saved slot.</summary>
    public void Initialize()
    {
        if (!Data.HasLabel)
            return;
        if (Data.HasProduct)
            SpawnProduct(ProductID, ProductCount);
        else
            Singleton<DisplayManager>.Instance.AddDisplaySlot(ProductID, this);
        SetPriceTag();
        SetLabel();
    }

    /// <summary>Takes the label off an empty slot.</summary>
    internal void RemoveLabel()
    {
        Singleton<DisplayManager>.Instance.RemoveDisplaySlot(ProductID, this);
        Data.Products.Clear();
        m_Label.gameObject.SetActive(false);
        m_PriceTag.DisableTag();
    }

    private void SetLabel()
    {
        if (Data.HasLabel)
            m_Label.DisplaySetup(ProductID, ProductCount);
    }

    private void SetPriceTag()
    {
        if (!Data.HasLabel)
            return;
        m_CurrentPrice = Singleton<IDManager>.Instance.ProductSO(ProductID).Price;
        m_PriceTag.SetPrice(m_CurrentPrice);
        m_PriceTag.gameObject.SetActive(true);
    }
}

public class Label : MonoBehaviour
{
    private Image m_ProductIconImage;
    private MeshRenderer m_ProductIconMeshRenderer;
    private TMP_Text m_ProductCount;
    private int m_Count;

    public int ProductCount
    {
        get => m_Count;
        set
        {
            m_Count = value;
            m_ProductCount.text = value.ToString(CultureInfo.InvariantCulture);
        }
    }

    internal void Wire(TMP_Text productCount) => m_ProductCount = productCount;

    /// <summary>Shows the label with the slot's product and count.</summary>
    public void DisplaySetup(int productID, int productCount)
    {
        gameObject.SetActive(true);
        ProductCount = productCount;
    }

    /// <summary>Takes the label off its slot when the slot is empty.</summary>
    public void InstantInteract()
    {
        var slot = GetComponentInParent<DisplaySlot>();
        if (slot != null && slot.Data.HasLabel && !slot.HasProduct)
            slot.RemoveLabel();
    }
}

public class PriceTag : MonoBehaviour
{
    private TMP_Text m_PriceText;

    internal void Wire(TMP_Text priceText) => m_PriceText = priceText;

    public void SetPrice(float price) => m_PriceText.text = "$" + price.ToString("0.00", CultureInfo.InvariantCulture);

    public void DisableTag() => gameObject.SetActive(false);
}

public class Highlightable : MonoBehaviour
{
    public List<Renderer> RenderersToHighlight = new List<Renderer>();

    public void AddOrRemoveRenderer(Renderer[] renderers, bool add)
    {
        foreach (var renderer in renderers)
        {
            if (add)
                RenderersToHighlight.Add(renderer);
            else
                RenderersToHighlight.Remove(renderer);
        }
    }
}

public class HighlightManager : Singleton<HighlightManager>
{
    /// <summary>What the player's look highlights now.</summary>
    public Highlightable Highlighted { get; private set; }

    public void SetHighlight(Highlightable highlightable) => Highlighted = highlightable;
}
