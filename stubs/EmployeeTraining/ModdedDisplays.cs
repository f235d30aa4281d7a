// Stand-in for the EmployeeTrainingProgram plug-in's API for modded displays: handlers register
// with DisplayModApi into ModdedDisplayManager.Registry, which that plug-in asks whether a slot is
// a handler's display and how many products the slot holds.
using System.Collections.Generic;
using EmployeeTraining.api;

namespace EmployeeTraining.api
{
    public interface IModdedDisplayHandler
    {
        bool IsTargetDisplay(DisplaySlot displaySlot);
        int GetProductCountOfGridLayout(DisplaySlot displaySlot);
    }

    public static class DisplayModApi
    {
        public static void RegisterHandler(IModdedDisplayHandler handler) => ModdedDisplayManager.Registry.Add(handler);
    }
}

namespace EmployeeTraining
{
    public static class ModdedDisplayManager
    {
        public static List<IModdedDisplayHandler> Registry { get; } = new List<IModdedDisplayHandler>();
    }
}
