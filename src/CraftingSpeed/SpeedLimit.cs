using System;
using System.Globalization;
using HarmonyLib;

namespace CraftingSpeed;

// Each machine's limit in permille of its full speed (1..1000). InternalUpdate has only the component, so the
// limit is kept in the component itself, in a field looked up by name; 0 there means none was set.
internal static class SpeedLimit
{
    private static readonly AccessTools.StructFieldRef<AssemblerComponent, int>? Field =
        AccessTools.Field(typeof(AssemblerComponent), "speedLimit") is { } field ? AccessTools.StructFieldRefAccess<AssemblerComponent, int>(field) : null;

    internal static bool Available => Field != null;

    internal static int Get(ref AssemblerComponent assembler)
    {
        var permille = Field == null ? 0 : Field(ref assembler);
        return permille == 0 ? 1000 : permille;
    }

    internal static void Set(ref AssemblerComponent assembler, int permille)
    {
        if (Field != null)
        {
            Field(ref assembler) = Math.Min(Math.Max(permille, 1), 1000);
        }
    }

    // The transpiler calls these in place of the reads of speedOverride and extraSpeed in InternalUpdate.
    internal static int ScaledSpeedOverride(ref AssemblerComponent assembler) => assembler.speedOverride * Get(ref assembler) / 1000;

    internal static int ScaledExtraSpeed(ref AssemblerComponent assembler) => assembler.extraSpeed * Get(ref assembler) / 1000;

    internal static string Format(int permille) => (permille / 10d).ToString("0.#", CultureInfo.InvariantCulture) + "%";
}
