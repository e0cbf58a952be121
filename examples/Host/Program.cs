// The example host: does what BepInEx and the game do to start Crafting Speed and show its row, on the
// stand-ins in stubs/, and reads a player's commands from standard input; after each it prints the window.
using System.Globalization;
using CraftingSpeed;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Set before any object is created, so everything built afterwards reads the chosen language.
Localization.isZHCN = args.Contains("--zh");
new GameObject("UI Root").AddComponent<UIRoot>();
var factory = new FactorySystem();
// Consumer 1 sits on network 1, whose consumer ratio of 1 means full power; slot 0 of the network
// pool stays null. Build gives every machine pcId 1, so Run feeds each one this ratio.
var power = new PowerSystem { consumerPool = new PowerConsumerComponent[2], netPool = [null!, new PowerNetwork { consumerRatio = 1d }] };
power.consumerPool[1].networkId = 1;
Build(ERecipeType.Assemble);
Build(ERecipeType.Smelt);

// Adding the component runs Plugin.Awake at once, which binds the settings and applies the
// patches; this comes before window._Init so anything patched there is already in effect.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
var window = UIRoot.instance.uiGame.assemblerWindow;
window.factorySystem = factory;
window.powerSystem = power;
window._Init();
var row = window.windowTrans.Find("crafting-speed-row");
Console.WriteLine("Machine 1 assembles, machine 2 smelts. Type a command, or help.");

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var arg = words.Length > 1 ? words[1] : "";
    // Held keys last for one command only: a second word of shift or ctrl holds that key while the
    // command runs, as in plus shift.
    Input.held.Clear();
    if (arg is "shift" or "ctrl")
    {
        Input.held.Add(arg == "shift" ? KeyCode.LeftShift : KeyCode.LeftControl);
    }
    try
    {
        switch (words.FirstOrDefault())
        {
            case "open": window.assemblerId = int.Parse(arg); window._Open(); break;
            case "close": window._Close(); break;
            // Controls are found depth-first under the row, inactive ones included; the buttons
            // are taken in that order as minus, plus and reset.
            case "slider": row.GetComponentsInChildren<Slider>(true)[0].value = Number(arg); break;
            case "minus": row.GetComponentsInChildren<Button>(true)[0].onClick.Invoke(); break;
            case "plus": row.GetComponentsInChildren<Button>(true)[1].onClick.Invoke(); break;
            case "reset": row.GetComponentsInChildren<Button>(true)[2].onClick.Invoke(); break;
            case "target":
                // A typed target is simulated by setting the text and then raising onEndEdit by
                // hand.
                var box = row.GetComponentsInChildren<InputField>(true)[0];
                box.text = arg;
                box.onEndEdit.Invoke(arg);
                break;
            case "wheel": row.GetComponent<IScrollHandler>().OnScroll(new PointerEventData { scrollDelta = new Vector2(0f, Number(arg)) }); break;
            case "run": Run(int.Parse(arg)); break;
            case "build": Console.WriteLine($"built machine {Build(ERecipeType.Assemble)}"); break;
            case "remove": factory.RemoveAssemblerComponent(int.Parse(arg)); break;
            default: throw new FormatException();
        }
    }
    catch (FormatException)
    {
        // Bad numbers and unknown commands both end here: open with no number gives int.Parse an
        // empty string, which throws FormatException, so help is printed and nothing is updated or
        // shown.
        Console.WriteLine("commands: open N, close, slider P, plus|minus [shift|ctrl], reset, target X, wheel D, run S, build, remove N");
        continue;
    }
    window._Update();
    Show();
}

// A machine with a one-second recipe at speed 1x and 25% extra products, on the powered network.
int Build(ERecipeType type)
{
    var id = factory.NewAssemblerComponent(10000);
    ref var a = ref factory.assemblerPool[id];
    (a.pcId, a.recipeId, a.recipeType, a.extraSpeed, a.replicating) = (1, 1, type, 2500, true);
    a.recipeExecuteData = new RecipeExecuteData { timeSpend = 600000 };
    return id;
}

// Steps the machines for S seconds at 60 ticks each, so run 2 makes 120 InternalUpdate calls per
// live machine, then prints each machine's output since the snapshot; one array serves as both
// registers.
void Run(int seconds)
{
    var before = factory.assemblerPool.Select(a => a.produced).ToArray();
    var register = new int[1];
    for (var tick = 0; tick < seconds * 60; tick++)
    {
        for (var id = 1; id < factory.assemblerCursor; id++)
        {
            ref var a = ref factory.assemblerPool[id];
            // A slot whose id differs from its index is skipped.
            if (a.id == id)
            {
                a.InternalUpdate((float)power.netPool[power.consumerPool[a.pcId].networkId].consumerRatio, register, register);
            }
        }
    }
    for (var id = 1; id < factory.assemblerCursor; id++)
    {
        Console.WriteLine($"machine {id} made {factory.assemblerPool[id].produced - before[id]}");
    }
}

void Show()
{
    if (row == null || !row.gameObject.activeSelf)
    {
        Console.WriteLine("row: hidden");
    }
    else
    {
        var rect = (RectTransform)row;
        Console.WriteLine($"row: at {rect.anchoredPosition}, {rect.sizeDelta.x:0} wide; inventory at {window.playerInventoryGroup.anchoredPosition}; window {window.windowTrans.sizeDelta}");
        Console.WriteLine("  " + string.Join(" ", row.Cast<Transform>().Select(Describe)));
    }
    Console.WriteLine($"rate line: {window.speedText.text}{Mark(window.speedText.color)}");
    Console.WriteLine($"state line: {window.stateText.text}");
}

// Checks run in the order slider, input field, button, text; a button shows the first Text under
// it, and anything else prints as empty.
string Describe(Transform control) =>
    control.GetComponent<Slider>() is { } slider ? $"<slider {slider.value}{Mark(slider.fillRect.GetComponent<Image>().color)}>"
    : control.GetComponent<InputField>() is { } box ? $"[{box.text}]"
    : control.GetComponent<Button>() != null ? $"({control.GetComponentsInChildren<Text>(true)[0].text})"
    : control.GetComponent<Text>() is { } text ? text.text + Mark(text.color)
    : "";

// * marks the limited colour.
static string Mark(Color color) => color.r == 1f && color.g == 0.68f ? "*" : "";

// Invariant culture, so 0.5 parses the same under any system locale.
static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
