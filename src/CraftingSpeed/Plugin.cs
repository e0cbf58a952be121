using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CraftingSpeed;

// BepInEx creates this component to start the mod: it binds the settings and applies every patch of the assembly.
[BepInPlugin(Guid, "Crafting Speed", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    internal const string Guid = "CraftingSpeed";

    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<float> RowNudgeX = null!;
    internal static ConfigEntry<float> RowNudgeY = null!;

    private void Awake()
    {
        Log = Logger;
        RowNudgeX = Config.Bind("Layout", nameof(RowNudgeX), 0f, "Units by which the controls row is moved right.");
        RowNudgeY = Config.Bind("Layout", nameof(RowNudgeY), 0f, "Units by which the controls row is moved up.");
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }
}
