// Stand-in for the game's "Main Scene" (built by SceneManager.LoadScene) and for the player's part
// that the host plays: buying furniture and holding a box of products.
using System;
using MyBox;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

public static class MainScene
{
    public const string Name = "Main Scene";

    /// <summary>A small catalogue: 75, 153 and 57 (with separators) are in the plug-in's defaults, 400 is not, 300 is fruit.</summary>
    private static readonly (int ID, string Name, DisplayType Type, float Price)[] s_Catalogue =
    {
        (75, "Toilet Paper (Poudou)", DisplayType.Shelf, 12.5f),
        (153, "Toilet Paper (Bidet)", DisplayType.Shelf, 14f),
        (57, "CoffeMedium (Narvalo)", DisplayType.Shelf, 6f),
        (400, "Canned Soup", DisplayType.Shelf, 3f),
        (300, "Apples", DisplayType.Fruit, 2f),
    };

    internal static void Build()
    {
        var managers = new GameObject("---MANAGERS---");
        foreach (var type in new[] { typeof(IDManager), typeof(DisplayManager), typeof(MoneyManager), typeof(SFXManager), typeof(EmployeeManager), typeof(WarningSystem),
                     typeof(InventoryManager), typeof(OnboardingManager), typeof(LocalizationManager), typeof(ProductLicenseManager), typeof(HighlightManager) })
            Child(managers, type.Name).AddComponent(type);
        new GameObject("---GAME---");
        var desk = Child(new GameObject("Computer &&"), "Visuals/SM_Computer-Desk/SM_ComputerDesk").AddComponent<MeshRenderer>();
        desk.sharedMaterial = new Material(new Shader { name = "Lit" }) { name = "SM_ComputerDesk" };
        AddDisplay(1, DisplayType.Shelf, "Shelf");
        AddDisplay(2, DisplayType.Fridge, "Fridge");

        var tables = LocalizationSettings.StringDatabase.Tables;
        tables.Clear();
        tables.Add(NewTable("Furnitures_en", "Furnitures Shared Data"));
        tables.Add(NewTable("Display Type_en", "Display Type Shared Data"));

        foreach (var item in s_Catalogue)
        {
            var product = ScriptableObject.CreateInstance<ProductSO>();
            product.name = item.Name;
            product.ID = item.ID;
            product.ProductDisplayType = item.Type;
            product.Price = item.Price;
            product.GridLayoutInStorage = new GridLayout3D.GridLayout
            {
                spacing = new Vector3(0.2f, 0.3f, 0.2f),
                productPlacement = new Vector3Int(4, 2),
                productCount = 16,
            };
            var prefab = new GameObject(item.Name, typeof(Transform));
            prefab.AddComponent<MeshRenderer>();
            product.ProductPrefab = prefab.AddComponent<Product>();
            Singleton<IDManager>.Instance.Products.Add(product);
        }

        Singleton<EmployeeManager>.Instance.HireRestocker(1, 0f);
        Singleton<EmployeeManager>.Instance.HireRestocker(2, 0f);
        new GameObject("Player").AddComponent<BoxInteraction>();
    }

    private static void AddDisplay(int id, DisplayType type, string name)
    {
        var display = new GameObject(name).AddComponent<Display>();
        display.Setup(id, type);
        var slot = Child(display.gameObject, "Display Slot").AddComponent<DisplaySlot>();
        var label = Child(slot.gameObject, "Label").AddComponent<Label>();
        label.Wire(Child(label.gameObject, "Quantity").AddComponent<TMP_Text>());
        var priceTag = Child(slot.gameObject, "Price Tag").AddComponent<PriceTag>();
        priceTag.Wire(Child(priceTag.gameObject, "Price").AddComponent<TMP_Text>());
        slot.Wire(label, priceTag, slot.gameObject.AddComponent<Highlightable>());
        label.gameObject.SetActive(false);
        priceTag.gameObject.SetActive(false);
    }

    private static GameObject Child(GameObject parent, string path)
    {
        foreach (var part in path.Split('/'))
        {
            var child = new GameObject(part);
            child.transform.SetParent(parent.transform, false);
            parent = child;
        }
        return parent;
    }

    private static StringTable NewTable(string name, string sharedDataName)
    {
        var table = ScriptableObject.CreateInstance<StringTable>();
        table.name = name;
        table.SharedData = ScriptableObject.CreateInstance<SharedTableData>();
        table.SharedData.name = sharedDataName;
        return table;
    }
}

/// <summary>The player's part, played by the host (the example and the tests).</summary>
public static class GameHost
{
    /// <summary>Places a bought piece under ---GAME---, named after its prefab, and pays its cost.</summary>
    public static GameObject BuyFurniture(int furnitureID)
    {
        var furniture = Singleton<IDManager>.Instance.Furnitures.Find(f => f.ID == furnitureID)
            ?? throw new ArgumentException("No furniture with ID " + furnitureID);
        var bought = UnityEngine.Object.Instantiate(furniture.FurniturePrefab, GameObject.Find("---GAME---").transform);
        bought.name = furniture.FurniturePrefab.name;
        bought.SetActive(true);
        Singleton<MoneyManager>.Instance.MoneyTransition(-furniture.Cost, MoneyManager.TransitionType.ADD, false);
        return bought;
    }

    /// <summary>Puts a box of the product in the player's hands.</summary>
    public static BoxInteraction HoldBox(int productID, int count)
    {
        var box = new GameObject("Box").AddComponent<Box>();
        box.Product = Singleton<IDManager>.Instance.ProductSO(productID);
        box.ProductCount = count;
        var player = UnityEngine.Object.FindObjectOfType<BoxInteraction>();
        player.Box = box;
        return player;
    }
}
