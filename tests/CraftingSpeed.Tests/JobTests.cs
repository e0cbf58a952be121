/*
 * Runs the plug-in against the game classes of Game.cs. The static constructor writes the config
 * file, creates the UI root and the plug-in, wires the one assembler window to a shared factory
 * and power network, and builds an assembling and a smelting machine. Open sets a machine's limit
 * and runs the window's update, after which tests read the controls row, found by name under the
 * window. Tests that change the language, power ratio, held keys or game references put them back,
 * since every later test sees the same objects.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace CraftingSpeed.Tests;

// The patches and the window's controls are process-wide, so all tests share one loaded plug-in and one
// window, in this one class, which xunit does not run in parallel.
public class JobTests
{
    private static readonly StringWriter Log = new();
    private static readonly FactorySystem Factory = new();
    private static readonly PowerNetwork Network = new() { consumerRatio = 1d };
    private static readonly UIAssemblerWindow Window;
    private static readonly int Assembling, Smelting;
    private static readonly Color Orange = new(1f, 0.68f, 0.28f);

    static JobTests()
    {
        Console.SetOut(Log);
        Directory.CreateDirectory("BepInEx/config");
        // Written before the plug-in is created, because its Awake binds the nudges from this
        // file; Config_file_nudges_the_row expects these 4 and -2.
        File.WriteAllText("BepInEx/config/CraftingSpeed.cfg", "[Layout]\nRowNudgeX = 4\nRowNudgeY = -2\n");
        new GameObject("UI Root").AddComponent<UIRoot>();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Window = UIRoot.instance.uiGame.assemblerWindow;
        Window.factorySystem = Factory;
        // Slot 0 of netPool is null, and Build gives each machine pcId 1, so every rate here uses
        // Network's ratio.
        Window.powerSystem = new PowerSystem { consumerPool = new PowerConsumerComponent[2], netPool = [null!, Network] };
        Window.powerSystem.consumerPool[1].networkId = 1;
        Window._Init();
        Assembling = Build(ERecipeType.Assemble);
        Smelting = Build(ERecipeType.Smelt);
    }

    private static Transform Row => Window.windowTrans.Find("crafting-speed-row");
    private static int Limit => SpeedLimit.Get(ref Factory.assemblerPool[Assembling]);
    private static T[] Controls<T>() => Row.GetComponentsInChildren<T>(true);

    // A one-second recipe at speed 1x with 25% extra products: 61.5 a minute at full speed.
    private static int Build(ERecipeType type)
    {
        var id = Factory.NewAssemblerComponent(10000);
        ref var a = ref Factory.assemblerPool[id];
        (a.pcId, a.recipeId, a.recipeType, a.extraSpeed, a.replicating) = (1, 1, type, 2500, true);
        a.recipeExecuteData = new RecipeExecuteData { timeSpend = 600000 };
        return id;
    }

    private static void Open(int id, int permille = 1000)
    {
        SpeedLimit.Set(ref Factory.assemblerPool[id], permille);
        Window.assemblerId = id;
        Window._Open();
        Window._Update();
    }

    // Builds the row anew, from a window laid out as the game lays it out.
    private static void Rebuild()
    {
        // Slot 0 has no recipe, so this update leaves the window at its base layout with the row
        // hidden.
        Open(0);
        if (Row != null)
        {
            UnityEngine.Object.Destroy(Row.gameObject);
        }
        // Clearing this static field lets the next _Init build a new row.
        AccessTools.Field(typeof(AssemblerWindowUI), "row").SetValue(null, null);
        Window._Init();
    }

    [Fact]
    public void Load_patches_the_crafting_update() =>
        Assert.Contains("[Info: Crafting Speed] Patched AssemblerComponent.InternalUpdate (speed reads: 1, extra-product reads: 1).", Log.ToString());

    [Fact]
    public void Limited_machine_crafts_and_makes_extra_products_at_its_share()
    {
        var full = Build(ERecipeType.Assemble);
        var half = Build(ERecipeType.Assemble);
        SpeedLimit.Set(ref Factory.assemblerPool[half], 500);
        // Over 4800 ticks the full machine makes 80 crafts and 2 extras; at 500 permille both
        // speeds halve, giving 40 crafts and one extra on the last tick.
        for (var tick = 0; tick < 4800; tick++)
        {
            Factory.assemblerPool[full].InternalUpdate(1f, [], []);
            Factory.assemblerPool[half].InternalUpdate(1f, [], []);
        }
        Assert.Equal(80 + 2, Factory.assemblerPool[full].produced);
        Assert.Equal(40 + 1, Factory.assemblerPool[half].produced);
    }

    [Fact]
    public void Machine_built_into_a_limited_machines_slot_starts_at_full_speed()
    {
        var id = Build(ERecipeType.Assemble);
        SpeedLimit.Set(ref Factory.assemblerPool[id], 300);
        // NewAssemblerComponent in Game.cs does not touch speedLimit, so this passes only if the
        // old 300 is cleared when the slot is handed out again.
        Factory.RemoveAssemblerComponent(id);
        Assert.Equal(id, Build(ERecipeType.Assemble));
        Assert.Equal(1000, SpeedLimit.Get(ref Factory.assemblerPool[id]));
    }

    [Fact]
    public void Row_shows_above_the_inventory_only_for_an_assembling_recipe()
    {
        var noRecipe = Factory.NewAssemblerComponent(10000);
        foreach (var id in new[] { 0, noRecipe, Smelting })
        {
            Open(id);
            Assert.False(Row.gameObject.activeSelf);
        }
        Open(Assembling);
        // Opened twice: the 34-unit shift of the inventory and of the window height must appear
        // once, and the layout message be logged once.
        Open(Assembling);
        Assert.True(Row.gameObject.activeSelf);
        Assert.Equal(["Limit", "-", "", "+", "100%", "Reset", "Target", "/min"], Controls<Text>().Select(t => t.text));
        Assert.Equal(-130f + Plugin.RowNudgeY.Value, ((RectTransform)Row).anchoredPosition.y);
        Assert.Equal(new Vector2(30f, -130f - 34f), Window.playerInventoryGroup.anchoredPosition);
        Assert.Equal(new Vector2(580f, 460f + 34f), Window.windowTrans.sizeDelta);
        Assert.Single(Regex.Matches(Log.ToString(), "Window layout"));
    }

    [Fact]
    public void Row_labels_are_Chinese_when_the_game_is()
    {
        // Set before Rebuild because labels are written when the row is built; the row is rebuilt
        // again afterwards so later tests get English.
        Localization.isZHCN = true;
        Rebuild();
        Localization.isZHCN = false;
        var labels = Controls<Text>().Select(t => t.text).ToArray();
        Rebuild();
        Assert.Equal(["限速", "-", "", "+", "100%", "重置", "目标", "/分钟"], labels);
    }

    [Fact]
    public void Row_without_the_games_slider_or_input_field()
    {
        var options = UIRoot.instance.optionWindow;
        var slider = options.audioVolumeComp;
        options.audioVolumeComp = null!;
        // Without the options slider no row is built and an error is logged.
        Rebuild();
        options.audioVolumeComp = slider;
        Assert.Null(Row);
        Assert.Contains("[Error: Crafting Speed] Could not build the speed limit controls", Log.ToString());

        var belt = UIRoot.instance.uiGame.beltWindow;
        var input = belt.iconTagCountInput;
        belt.iconTagCountInput = null!;
        // Without the belt window's input field the row has no target box; the boxes are read
        // before the second Rebuild restores it.
        Rebuild();
        belt.iconTagCountInput = input;
        var boxes = Controls<InputField>();
        Rebuild();
        Assert.Empty(boxes);
        Assert.Contains("[Warning: Crafting Speed] Belt window input field not found", Log.ToString());
    }

    [Fact]
    public void Row_shows_the_limit()
    {
        // The rate line reads 61.5 × 0.505 = 31.0575, rounded to 31.1, and the target box 31.06.
        Open(Assembling, 505);
        var slider = Controls<Slider>()[0];
        var value = Controls<Text>()[4];
        Assert.Equal(505f, slider.value);
        Assert.Equal(("50.5%", Orange), (value.text, value.color));
        Assert.Equal(new Color(1f, 0.68f, 0.28f, 0.6f), slider.fillRect.GetComponent<Image>().color);
        Assert.Equal(("31.1 / min", Orange), (Window.speedText.text, Window.speedText.color));
        Assert.Equal("Working  ·  limited to 50.5%", Window.stateText.text);
        Assert.Equal("31.06", Controls<InputField>()[0].text);
    }

    [Fact]
    public void Rate_line_follows_the_power_ratio_and_target_box_the_full_rate()
    {
        // Only this update sees 0.5: the rate line gives 61.5 × 0.5 × 0.5 = 15.375, shown as 15.4,
        // while the target box gives 30.75, ignoring power.
        Network.consumerRatio = 0.5d;
        Open(Assembling, 500);
        Network.consumerRatio = 1d;
        Assert.Equal("15.4 / min", Window.speedText.text);
        Assert.Equal("30.75", Controls<InputField>()[0].text);
    }

    [Fact]
    public void Slider_sets_the_limit()
    {
        Open(Assembling);
        Controls<Slider>()[0].value = 250f;
        Assert.Equal(250, Limit);
    }

    [Fact]
    public void Buttons_step_by_one_percent_or_shift_and_ctrl_steps()
    {
        Open(Assembling, 500);
        // Buttons run minus, plus, reset: one percent is 10 permille (500 to 510), shift steps 100
        // (610), ctrl steps 1 (609 after minus), and reset returns 1000.
        var buttons = Controls<Button>();
        buttons[1].onClick.Invoke();
        Assert.Equal(510, Limit);
        Input.held.Add(KeyCode.LeftShift);
        buttons[1].onClick.Invoke();
        Input.held.Clear();
        Assert.Equal(610, Limit);
        Input.held.Add(KeyCode.RightControl);
        buttons[0].onClick.Invoke();
        Input.held.Clear();
        Assert.Equal(609, Limit);
        buttons[2].onClick.Invoke();
        Assert.Equal(1000, Limit);
    }

    [Fact]
    public void Target_per_minute_sets_the_limit_and_ignores_what_is_not_a_rate()
    {
        Open(Assembling);
        var box = Controls<InputField>()[0];
        // 30.75 is half of 61.5, giving 500; non-numbers and values not above zero change nothing,
        // and 100, above the full rate, stops at 1000.
        box.onEndEdit.Invoke("30.75");
        Assert.Equal(500, Limit);
        foreach (var text in new[] { "abc", "0", "-5" })
        {
            box.onEndEdit.Invoke(text);
            Assert.Equal(500, Limit);
        }
        box.onEndEdit.Invoke("100");
        Assert.Equal(1000, Limit);
    }

    [Fact]
    public void Wheel_steps_the_limit()
    {
        Open(Assembling, 500);
        // Each wheel event moves 10 permille by its sign, whatever its size: down 2 gives 500, not
        // 490.
        Row.GetComponent<IScrollHandler>().OnScroll(new PointerEventData { scrollDelta = new Vector2(0f, 1f) });
        Assert.Equal(510, Limit);
        Row.GetComponent<IScrollHandler>().OnScroll(new PointerEventData { scrollDelta = new Vector2(0f, -2f) });
        Assert.Equal(500, Limit);
    }

    [Fact]
    public void Closing_hides_the_row_and_restores_the_rate_colour()
    {
        Open(Assembling, 500);
        Window._Close();
        Assert.False(Row.gameObject.activeSelf);
        Assert.Equal(Color.white, Window.speedText.color);
    }

    [Fact]
    public void Config_file_nudges_the_row()
    {
        Open(Assembling);
        // Base x 40 and the inventory's y of -130, plus the config file's 4 and -2.
        Assert.Equal(new Vector2(40f + 4f, -130f - 2f), ((RectTransform)Row).anchoredPosition);
    }

    [Fact]
    public void Limit_is_kept_within_1_to_1000_and_formatted_as_percent()
    {
        var a = new AssemblerComponent();
        // 0 is raised to 1, since a stored 0 means no limit and reads back as 1000.
        SpeedLimit.Set(ref a, 0);
        Assert.Equal(1, SpeedLimit.Get(ref a));
        SpeedLimit.Set(ref a, 1001);
        Assert.Equal(1000, SpeedLimit.Get(ref a));
        Assert.Equal(["100%", "50.5%", "0.1%"], new[] { 1000, 505, 1 }.Select(SpeedLimit.Format));
    }
}
