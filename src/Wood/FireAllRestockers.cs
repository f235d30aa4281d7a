using System.Linq;

namespace SMS_PalletsDisplay.Wood
{
    public class FireAllRestockers
    {
        internal static FireAllRestockers Instance { get; set; } // Static Singleton Instance

        public void Int()
        {
            Instance = this;
        }

        // Function to fire all restockers and store their IDs
        public void Run()
        {
            // The IDs are copied into a list first, so the loop never enumerates
            // m_ActiveRestockers itself while FireRestocker is being called.
            var restockerIds = MyBox.Singleton<EmployeeManager>.Instance.m_ActiveRestockers
                .Select(r => r.m_RestockerID)
                .ToList();

            // Fire each restocker by ID
            foreach (var id in restockerIds)
            {
                Plugin.Logger.LogInfo($"Firing Restocker: {id}");
                MyBox.Singleton<EmployeeManager>.Instance.FireRestocker(id);
                // Every fired ID is appended, with no duplicate check.
                Settings.Instance.firedRestockerIds.Add(id); // Store ID
            }

            Plugin.Logger.LogInfo("All restockers fired and IDs stored.");
        }
    }
}
