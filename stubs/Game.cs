// Stand-in for the game Dyson Sphere Program (its Assembly-CSharp types, in the global namespace as there),
// which cannot run here: the assembler's crafting progress, the factory's assembler slots, the power records,
// the assembler window's lifecycle and the plainest form of the UI that the game's scene builds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public enum ERecipeType { None, Smelt, Assemble }

public class RecipeExecuteData
{
    public int timeSpend;
    public int extraTimeSpend => timeSpend * 10;
}

public struct AssemblerComponent
{
    public int id, pcId, recipeId, speed, speedOverride, extraSpeed, time, extraTime, produced;
    public ERecipeType recipeType;
    public RecipeExecuteData recipeExecuteData;
    public bool replicating;

    // Not the game's own: the field where Crafting Speed keeps the machine's limit.
    public int speedLimit;

    // Reads speedOverride and extraSpeed once each, through this, as the mod's transpiler expects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(float power, int[] productRegister, int[] consumeRegister)
    {
        if (power < 0.1f || recipeId == 0)
        {
            return;
        }
        time += (int)(power * speedOverride);
        extraTime += (int)(power * extraSpeed);
        if (time >= recipeExecuteData.timeSpend)
        {
            time -= recipeExecuteData.timeSpend;
            produced++;
        }
        if (extraTime >= recipeExecuteData.extraTimeSpend)
        {
            extraTime -= recipeExecuteData.extraTimeSpend;
            produced++;
        }
    }
}

public class FactorySystem
{
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[8];
    public int assemblerCursor = 1;
    private readonly Stack<int> assemblerRecycle = new Stack<int>();

    // A slot freed by RemoveAssemblerComponent is taken again before a new one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NewAssemblerComponent(int speed)
    {
        var id = assemblerRecycle.Count > 0 ? assemblerRecycle.Pop() : assemblerCursor++;
        if (id == assemblerPool.Length)
        {
            System.Array.Resize(ref assemblerPool, id * 2);
        }
        assemblerPool[id].id = id;
        assemblerPool[id].speed = assemblerPool[id].speedOverride = speed;
        return id;
    }

    public void RemoveAssemblerComponent(int id)
    {
        assemblerPool[id].id = 0;
        assemblerRecycle.Push(id);
    }
}

public struct PowerConsumerComponent
{
    public int networkId;
}

public class PowerNetwork
{
    public double consumerRatio;
}

public class PowerSystem
{
    public PowerConsumerComponent[] consumerPool;
    public PowerNetwork[] netPool;
}

public static class Localization
{
    public static bool isZHCN;
    private static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        ["每分钟"] = " / min",
        ["正常运转"] = "Working",
        ["待机"] = "Idle",
    };

    public static string Translate(string text) => isZHCN ? text : English[text];
}

public class ManualBehaviour : MonoBehaviour
{
    public bool active;
    public void _Init() => _OnInit();
    public void _Open() => active = true;
    public void _Update()
    {
        if (active)
        {
            _OnUpdate();
        }
    }
    public void _Close()
    {
        active = false;
        _OnClose();
    }
    protected virtual void _OnInit() { }
    protected virtual void _OnUpdate() { }
    protected virtual void _OnClose() { }
}

public class UIAssemblerWindow : ManualBehaviour
{
    public RectTransform windowTrans, playerInventoryGroup, incInfoGroup;
    public Text stateText, speedText;
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;
    public int assemblerId;
    private Vector2 baseSize, baseInventory;

    protected override void _OnInit()
    {
        baseSize = windowTrans.sizeDelta;
        baseInventory = playerInventoryGroup.anchoredPosition;
    }

    // Each frame the game lays the window out anew and writes the state and rate lines at full speed.
    protected override void _OnUpdate()
    {
        windowTrans.sizeDelta = baseSize;
        playerInventoryGroup.anchoredPosition = baseInventory;
        ref var a = ref factorySystem.assemblerPool[assemblerId];
        var ratio = powerSystem.netPool[powerSystem.consumerPool[a.pcId].networkId]?.consumerRatio ?? 0d;
        stateText.text = Localization.Translate(a.replicating ? "正常运转" : "待机");
        speedText.text = a.recipeId == 0 ? "" : (3.6e7 / a.recipeExecuteData.timeSpend * a.speedOverride * 0.0001 * ratio).ToString("0.0") + Localization.Translate("每分钟");
    }

    protected override void _OnClose() => assemblerId = 0;
}

public class UIBeltWindow
{
    public InputField iconTagCountInput;
}

public class UIOptionWindow
{
    public Slider audioVolumeComp;
}

public class UIGame
{
    public UIAssemblerWindow assemblerWindow;
    public UIBeltWindow beltWindow;
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public UIOptionWindow optionWindow;

    // The scene: the assembler window, the options window's volume slider and the belt window's input field.
    private void Awake()
    {
        instance = this;
        var window = Node("Assembler Window", transform, 0f, 0f, 580f, 460f).gameObject.AddComponent<UIAssemblerWindow>();
        window.windowTrans = (RectTransform)window.transform;
        window.playerInventoryGroup = Node("player-inventory", window.windowTrans, 30f, -130f, 520f, 300f);
        window.incInfoGroup = Node("inc-info", window.windowTrans, 40f, -96f, 240f, 24f);
        Node("inc-label", window.incInfoGroup, 0f, 0f, 120f, 24f).gameObject.AddComponent<Text>();
        window.stateText = Node("state-text", window.windowTrans, 40f, -60f, 240f, 24f).gameObject.AddComponent<Text>();
        window.speedText = Node("speed-text", window.windowTrans, 300f, -60f, 240f, 24f).gameObject.AddComponent<Text>();
        var input = Node("icon-tag-count", transform, 0f, 0f, 60f, 24f).gameObject.AddComponent<InputField>();
        uiGame = new UIGame { assemblerWindow = window, beltWindow = new UIBeltWindow { iconTagCountInput = input } };

        var slider = Node("audio-volume", transform, 0f, 0f, 200f, 20f).gameObject.AddComponent<Slider>();
        Node("Background", slider.transform, 0f, 0f, 200f, 20f).gameObject.AddComponent<Image>();
        slider.fillRect = Node("Fill", Node("Fill Area", slider.transform, 0f, 0f, 200f, 20f), 0f, 0f, 200f, 20f);
        slider.fillRect.gameObject.AddComponent<Image>();
        slider.handleRect = Node("Handle", Node("Handle Slide Area", slider.transform, 0f, 0f, 200f, 20f), 0f, 0f, 20f, 20f);
        slider.handleRect.gameObject.AddComponent<Image>();
        Node("Text", slider.handleRect, 0f, 0f, 20f, 20f).gameObject.AddComponent<Text>();
        optionWindow = new UIOptionWindow { audioVolumeComp = slider };
    }

    private static RectTransform Node(string name, Transform parent, float x, float y, float width, float height)
    {
        var node = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        node.SetParent(parent, false);
        node.pivot = new Vector2(0f, 1f);
        node.anchoredPosition = new Vector2(x, y);
        node.sizeDelta = new Vector2(width, height);
        return node;
    }
}
