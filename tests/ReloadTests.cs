/*
 * Drives the reload key end to end in a running main scene: three pallets are stocked, a new item
 * file removes one product and shrinks another's count, and holding F3 fires the restockers, shows
 * the wait popup and rebuilds pallets over several frames until isWoodReloading clears.
 */
using System.IO;
using System.Linq;
using MyBox;
using Newtonsoft.Json;
using SMS_PalletsDisplay;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PalletsDisplay.Tests
{
    public class ReloadTests
    {
        [Fact]
        public void TheReloadKeyRefillsRefundsAndRehires()
        {
            var plugin = Game.StartInMainScene();
            var kept = Game.Slot(GameHost.BuyFurniture(1337));
            Game.Stock(kept, 75, 10);
            var removed = Game.Slot(GameHost.BuyFurniture(1338));
            Game.Stock(removed, 153, 4);
            var shrunk = Game.Slot(GameHost.BuyFurniture(1338));
            Game.Stock(shrunk, 57, 12);
            // Removes 153 entirely and limits 57 to five per pallet, so the 12 stocked on shrunk
            // exceed the new limit by 7.
            File.WriteAllText(Path.Combine(plugin.ItemsPath.Value, "mine.json"), JsonConvert.SerializeObject(new
            {
                products = new object[]
                {
                    new { action = "remove", productId = 153 },
                    new
                    {
                        action = "edit", productId = 57, spacing = new[] { 0.24f, 0.26f, 0.16f }, productPlacement = new[] { 5, 6 }, scaleMultiplier = 1f,
                        productAngles = new[] { 0f, 0f, 0f }, productCount = 5, firstObjectPosition = new[] { 0.495f, 0.15f, -0.395f }, useSeparators = true, meshHeight = 0.255f,
                    },
                }
            }));
            var money = Singleton<MoneyManager>.Instance;
            var moneyBefore = money.Money;
            var restockers = Singleton<EmployeeManager>.Instance.m_ActiveRestockers;
            // Before the reload the first restocker holds the claim on kept.
            Assert.True(restockers[0].IsDisplaySlotAvailableToRestock(kept));

            Input.HeldKeys.Add(KeyCode.F3);
            Engine.Frame();
            Assert.Empty(restockers);
            Assert.True(Plugin.Popup.activeSelf);
            Assert.Equal("Please Wait...\nReloading Items, JSONs & Pallets", Plugin.Popup.GetComponentInChildren<Text>().text);
            // A second frame with the key still held must not open another popup.
            Engine.Frame();
            Input.HeldKeys.Clear();
            Assert.Single(Object.FindObjectsOfType<GameObject>(), o => o.name == "WaitPopup");

            // Reloading spans frames; the test allows at most 20 before failing.
            Assert.True(Engine.RunUntil(() => !plugin.isWoodReloading, 20));

            Assert.Equal(10, kept.ProductCount);
            Assert.Equal(10, kept.m_Products.Count);
            // The pallet that held the removed product loses its label and is no longer listed for
            // 153.
            Assert.False(removed.Data.HasLabel);
            Assert.False(removed.Label.gameObject.activeSelf);
            Assert.Empty(Singleton<DisplayManager>.Instance.GetDisplaySlots(153));
            Assert.Equal(5, shrunk.ProductCount);
            Assert.Equal(5, shrunk.m_Products.Count);
            // Refund: 4 units of 153 from removed plus the 7 units of 57 over the new limit, at
            // per-unit amounts of 14 and 6.
            Assert.Equal(moneyBefore + 4 * 14f + 7 * 6f, money.Money);
            // Rehired restockers take IDs 1 and 2.
            Assert.Equal(new[] { 1, 2 }, restockers.Select(r => r.m_RestockerID).OrderBy(i => i));
            // The claim of a fired restocker passes to a rehired one.
            Assert.True(restockers[1].IsDisplaySlotAvailableToRestock(kept));
            Assert.False(restockers[0].IsDisplaySlotAvailableToRestock(kept));
            // The popup closes once reloading finishes.
            Assert.False(Plugin.Popup.activeSelf);
        }
    }
}
