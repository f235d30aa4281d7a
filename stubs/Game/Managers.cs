// Stand-in for the game's managers (MyBox singletons under ---MANAGERS---) and restockers: plain
// state that the plug-in reads and changes.
using System;
using System.Collections.Generic;
using System.Linq;
using MyBox;
using UnityEngine;

public class IDManager : Singleton<IDManager>
{
    public List<ProductSO> Products = new List<ProductSO>();
    public List<DisplaySO> Furnitures = new List<DisplaySO>();

    public ProductSO ProductSO(int id) => Products.Find(p => p.ID == id);
}

/// <summary>The slots showing each product.</summary>
public class DisplayManager : Singleton<DisplayManager>
{
    private readonly Dictionary<int, List<DisplaySlot>> m_DisplaySlots = new Dictionary<int, List<DisplaySlot>>();

    public void AddDisplaySlot(int productID, DisplaySlot displaySlot)
    {
        if (!m_DisplaySlots.TryGetValue(productID, out var slots))
            m_DisplaySlots[productID] = slots = new List<DisplaySlot>();
        if (!slots.Contains(displaySlot))
            slots.Add(displaySlot);
    }

    public void RemoveDisplaySlot(int productID, DisplaySlot displaySlot)
    {
        if (m_DisplaySlots.TryGetValue(productID, out var slots))
            slots.Remove(displaySlot);
    }

    public List<DisplaySlot> GetDisplaySlots(int productID) =>
        m_DisplaySlots.TryGetValue(productID, out var slots) ? slots.ToList() : new List<DisplaySlot>();
}

public class MoneyManager : Singleton<MoneyManager>
{
    public enum TransitionType
    {
        ADD,
        CHECKOUT_INCOME
    }

    public float Money { get; private set; } = 1000f;

    public void MoneyTransition(float amount, TransitionType type, bool playSound)
    {
        Money += amount;
    }
}

/// <summary>Sounds: there is nothing to play here.</summary>
public class SFXManager : Singleton<SFXManager>
{
    public void PlayPlacingProductSFX()
    {
    }

    public void PlayCheckoutSFX()
    {
    }

    public void PlayCashRegister(bool value)
    {
    }
}

public class Restocker : MonoBehaviour
{
    public int m_RestockerID;
    private float m_MinFillRateForDisplaySlotsToRestock = 0.8f;

    public bool IsDisplaySlotAvailableToRestock(DisplaySlot displaySlot)
    {
        if (!displaySlot.Data.HasLabel)
            return false;
        var layout = Singleton<IDManager>.Instance.ProductSO(displaySlot.ProductID).GridLayoutInStorage;
        return displaySlot.ProductCount < layout.productCount * m_MinFillRateForDisplaySlotsToRestock;
    }
}

public class EmployeeManager : Singleton<EmployeeManager>
{
    public List<Restocker> m_ActiveRestockers = new List<Restocker>();

    public void FireRestocker(int restockerID)
    {
        var restocker = m_ActiveRestockers.Find(r => r.m_RestockerID == restockerID);
        if (restocker == null)
            return;
        m_ActiveRestockers.Remove(restocker);
        Destroy(restocker.gameObject);
    }

    public void HireRestocker(int restockerID, float delay)
    {
        var restocker = new GameObject("Restocker " + restockerID).AddComponent<Restocker>();
        restocker.m_RestockerID = restockerID;
        m_ActiveRestockers.Add(restocker);
    }
}

public class WarningSystem : Singleton<WarningSystem>
{
    public InteractionWarningType? LastWarning { get; private set; }

    public void RaiseInteractionWarning(InteractionWarningType warningType, params string[] args)
    {
        LastWarning = warningType;
        Console.WriteLine($"[Warning] {warningType} {string.Join(", ", args)}");
    }
}

/// <summary>Counts the products on display.</summary>
public class InventoryManager : Singleton<InventoryManager>
{
    public Dictionary<int, int> ProductsOnDisplay { get; } = new Dictionary<int, int>();

    public void AddProductToDisplay(ItemQuantity productData)
    {
        foreach (var product in productData.Products)
            ProductsOnDisplay[product.Key] = ProductsOnDisplay.GetValueOrDefault(product.Key) + product.Value;
    }
}

public class OnboardingManager : Singleton<OnboardingManager>
{
    public int Step { get; set; }

    public void NextStep() => Step++;
}

public class LocalizationEntry
{
    public string TableCollection;
    public string TableEntry;
}

public class DisplayTypeEntry
{
    public DisplayType DisplayType;
    public LocalizationEntry LocalizationEntry;
}

public class LocalizationManager : Singleton<LocalizationManager>
{
    private Dictionary<int, string> m_LocalizedFurnitureNames = new Dictionary<int, string> { { 1, "Shelf" }, { 2, "Fridge" } };

    private DisplayTypeEntry[] m_DisplayTypeLocalizations = Enum.GetValues<DisplayType>()
        .Select(t => new DisplayTypeEntry { DisplayType = t, LocalizationEntry = new LocalizationEntry { TableCollection = "Display Type", TableEntry = t.ToString() } })
        .ToArray();
}

/// <summary>The product licences; the MoreProducts plug-in adds its products when it starts.</summary>
public class ProductLicenseManager : Singleton<ProductLicenseManager>
{
    private void Start()
    {
    }
}
