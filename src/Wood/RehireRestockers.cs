/*
 * Rehires every restocker whose ID is stored in Settings.firedRestockerIds by calling
 * EmployeeManager.HireRestocker for each, then empties that list so a second Run does nothing. Int
 * must run first to set the static Instance.
 */
using SMS_PalletsDisplay.Wood;
using UnityEngine;

namespace SMS_PalletsDisplay.Wood
{
    internal class RehireRestockers
    {
        internal static RehireRestockers Instance { get; set; }

        public void Int()
        {
            Instance = this;
        }

        public void Run()
        {
            if (Settings.Instance.firedRestockerIds.Count == 0)
            {
                Plugin.Logger.LogInfo("No restockers to rehire.");
                return;
            }

            foreach (var id in Settings.Instance.firedRestockerIds)
            {
                Plugin.Logger.LogInfo($"Rehiring Restocker: {id}");
                EmployeeManager.Instance.HireRestocker(id, 0f);
            }

            Settings.Instance.firedRestockerIds.Clear();
            Plugin.Logger.LogInfo("All restockers rehired.");
        }
    }
}
