// Stand-in for the loader's Harmony fork's one extra call, Harmony.CreateAndPatchAll(Type, string),
// added to Lib.Harmony's Harmony (which does the patching) as a static extension member.
using System;

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        extension(Harmony)
        {
            /// <summary>A new Harmony with that ID patches the patch methods of the type.</summary>
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
            {
                var harmony = new Harmony(harmonyInstanceId);
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
