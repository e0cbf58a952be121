/*
 * Adds a per-assembler crafting speed limit and the controls for it in the assembler window. A
 * Harmony transpiler reroutes the assembler update's two speed reads through SpeedLimit, so the
 * stored limit slows both progress and extra output. A postfix on assembler creation stores 1000
 * as each new machine's limit. The window patches build one shared control row on init and keep it
 * in step with the selected machine on every update. Slider, buttons, mouse wheel and the target
 * box all end in Apply, which writes the new permille value through SpeedLimit.Set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CraftingSpeed;

// Every read of speedOverride and extraSpeed in the assembler's update is replaced by the limited
// value, so crafting progress and the extra output are scaled by the same factor.
[HarmonyPatch(typeof(AssemblerComponent), nameof(AssemblerComponent.InternalUpdate))]
internal static class AssemblerUpdatePatch
{
    [HarmonyTranspiler]
    [SuppressMessage("Maintainability", "CA1502", Justification = "The game's update loop is one large method; this patch touches two reads inside it.")]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var speedOverride = AccessTools.Field(typeof(AssemblerComponent), nameof(AssemblerComponent.speedOverride));
        var extraSpeed = AccessTools.Field(typeof(AssemblerComponent), nameof(AssemblerComponent.extraSpeed));
        var scaledSpeed = AccessTools.Method(typeof(SpeedLimit), nameof(SpeedLimit.ScaledSpeedOverride));
        var scaledExtra = AccessTools.Method(typeof(SpeedLimit), nameof(SpeedLimit.ScaledExtraSpeed));

        var replacedSpeed = 0;
        var replacedExtra = 0;
        foreach (var instruction in instructions)
        {
            // Only plain field loads are matched; ldflda or stfld on these fields are left
            // untouched.
            if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field)
            {
                if (field == speedOverride)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = scaledSpeed;
                    ++replacedSpeed;
                }
                else if (field == extraSpeed)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = scaledExtra;
                    ++replacedExtra;
                }
            }
            yield return instruction;
        }

        // A missing extra-speed read is only reported in the summary, but with no speed read at
        // all the limit would do nothing, so that case is logged as an error.
        if (replacedSpeed == 0)
        {
            Plugin.Log.LogError("Could not find the crafting progress code in AssemblerComponent.InternalUpdate; the game has probably changed and speed limits will have no effect.");
            // Every instruction has already been yielded at this point, so the method stays
            // unchanged apart from any extra-speed reads that were swapped.
            yield break;
        }
        Plugin.Log.LogInfo($"Patched AssemblerComponent.InternalUpdate (speed reads: {replacedSpeed}, extra-product reads: {replacedExtra}).");
    }
}

// New machines start at full speed.
[HarmonyPatch(typeof(FactorySystem), nameof(FactorySystem.NewAssemblerComponent))]
internal static class NewAssemblerPatch
{
    [SuppressMessage("Usage", "AV1013:Keep the unused parameter named because it is part of the harmony patch.", Justification = "Required by Harmony.")]
    [HarmonyPostfix]
    private static void Postfix(FactorySystem __instance, int __result)
    {
        if (__result <= 0)
        {
            return;
        }
        // 1000 permille is full speed, the same value the Reset button applies.
        SpeedLimit.Set(ref __instance.assemblerPool[__result], 1000);
    }
}

// The extra controls live in their own row above the inventory block. The inventory column is
// moved down by the row's height and the window grows by the same amount.
[HarmonyPatch(typeof(UIAssemblerWindow))]
internal static class AssemblerWindowUI
{
    /// <summary>
    /// Step sizes in permille: Shift picks BigStep, Ctrl picks SmallStep, and anything else uses
    /// Step.
    /// </summary>
    private const int Step = 10;
    private const int BigStep = 100;
    private const int SmallStep = 1;
    private static readonly Color LimitedColor = new(1f, 0.68f, 0.28f);
    private static readonly Color FillNormal = new(1f, 1f, 1f, 0.28f);
    private static readonly Color LabelColor = new(0.92f, 0.92f, 0.92f);
    private static readonly Color FillLimited = new(1f, 0.68f, 0.28f, 0.6f);

    /// <summary>
    /// All the controls are static and shared by the single assembler window. A non-null row means
    /// the controls have already been built.
    /// </summary>
    private static RectTransform? row;
    private static Slider? slider;
    private static Image? sliderFill;
    private static Text? valueText;
    private static InputField? targetInput;
    /// <summary>
    /// The game's own colour for the rate line, saved so that it can be restored when the machine
    /// is not limited.
    /// </summary>
    private static Color speedTextColor;
    /// <summary>
    /// Set while OnUpdate writes the slider value, so the slider's change listener does not send
    /// that value back through Apply.
    /// </summary>
    private static bool updatingFromGame;
    private static bool layoutLogged;

    private const float RowHeight = 34f;
    private const float ControlHeight = 22f;
    private const float HandleWidth = 6f;

    /// <summary>
    /// Picks the Chinese string when the game runs in Chinese and the English one otherwise.
    /// </summary>
    private static string L(string zh, string en) => Localization.isZHCN ? zh : en;

    [HarmonyPostfix]
    [HarmonyPatch("_OnInit")]
    private static void OnInit(UIAssemblerWindow __instance)
    {
        // The row is built only once. If a build fails, the partial row is destroyed and row is
        // reset to null, so the next init tries again.
        if (row != null)
        {
            return;
        }
        try
        {
            Build(__instance);
        }
        catch (Exception exc)
        {
            Plugin.Log.LogError($"Could not build the speed limit controls: {exc}");
            if (row != null)
            {
                UnityEngine.Object.Destroy(row.gameObject);
                row = null;
            }
        }
    }

    private static void Build(UIAssemblerWindow window)
    {
        // The colour is read before anything is built, because OnUpdate and OnClose later restore
        // the speed line to this colour.
        speedTextColor = window.speedText.color;

        // Copies font and size from the proliferator group's label. If no child with that name
        // exists, it uses the state text instead.
        var labelStyle = window.incInfoGroup.GetComponentsInChildren<Text>(true).FirstOrDefault(t => t.name == "inc-label") ?? window.stateText;

        var rowObject = new GameObject("crafting-speed-row", typeof(RectTransform));
        row = (RectTransform)rowObject.transform;
        row.SetParent(window.windowTrans, false);
        // The row is anchored and pivoted at the window's top-left corner, so PlaceRow's y offset
        // is negative downward from the top edge.
        row.anchorMin = row.anchorMax = row.pivot = new Vector2(0f, 1f);
        row.sizeDelta = new Vector2(window.windowTrans.rect.width, RowHeight);

        // Transparent, but block clicks from reaching the slot grid behind.
        rowObject.AddComponent<Image>().color = Color.clear;
        // Lets the mouse wheel step the limit anywhere over the row.
        rowObject.AddComponent<WheelStepper>();

        var layout = rowObject.AddComponent<HorizontalLayoutGroup>();
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.spacing = 6f;
        layout.padding = new RectOffset(0, 0, 0, 0);
        // The layout group only positions the children. Each child keeps the width it was given in
        // its Make call.
        layout.childControlWidth = layout.childControlHeight = false;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;

        MakeText(row, labelStyle, L("限速", "Limit"), 40f, TextAnchor.MiddleLeft);
        MakeButton(row, "-", ControlHeight, () => StepBy(-1));
        MakeSlider(row);
        MakeButton(row, "+", ControlHeight, () => StepBy(1));
        valueText = MakeText(row, labelStyle, "100%", 46f, TextAnchor.MiddleCenter);
        MakeButton(row, L("重置", "Reset"), 40f, () => Apply(1000));
        MakeSpacer(row, 8f);
        MakeText(row, labelStyle, L("目标", "Target"), 32f, TextAnchor.MiddleRight);
        MakeTargetInput(row);
        MakeText(row, labelStyle, L("/分钟", "/min"), 40f, TextAnchor.MiddleLeft);

        // The row stays hidden until OnUpdate finds an assembler that can be limited.
        rowObject.SetActive(false);
    }

    private static Text MakeText(Transform parent, Text style, string text, float width, TextAnchor align)
    {
        var obj = new GameObject("text", typeof(RectTransform));
        obj.transform.SetParent(parent, false);
        var t = obj.AddComponent<Text>();
        t.font = style.font;
        t.fontSize = style.fontSize;
        t.color = LabelColor;
        t.alignment = align;
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        // Labels do not intercept clicks, so clicks fall through to the buttons and the row's
        // transparent image.
        t.raycastTarget = false;
        t.text = text;
        ((RectTransform)obj.transform).sizeDelta = new Vector2(width, ControlHeight);
        return t;
    }

    private static void MakeSpacer(Transform parent, float width)
    {
        var obj = new GameObject("spacer", typeof(RectTransform));
        obj.transform.SetParent(parent, false);
        ((RectTransform)obj.transform).sizeDelta = new Vector2(width, ControlHeight);
    }

    private static void MakeButton(Transform parent, string label, float width, Action onClick)
    {
        var obj = new GameObject("button", typeof(RectTransform));
        obj.transform.SetParent(parent, false);
        ((RectTransform)obj.transform).sizeDelta = new Vector2(width, ControlHeight);

        var image = obj.AddComponent<Image>();
        image.color = Color.white;

        var button = obj.AddComponent<Button>();
        button.targetGraphic = image;
        var colors = button.colors;
        colors.normalColor = new Color(1f, 1f, 1f, 0.12f);
        colors.highlightedColor = new Color(1f, 1f, 1f, 0.24f);
        colors.pressedColor = new Color(1f, 1f, 1f, 0.36f);
        colors.colorMultiplier = 1f;
        button.colors = colors;
        button.onClick.AddListener(() => onClick());

        // Uses the game's assembler window state text as the font source, so UIRoot must already
        // hold that window when Build runs.
        var text = MakeText(obj.transform, UIRoot.instance.uiGame.assemblerWindow.stateText, label, width, TextAnchor.MiddleCenter);
        var textRect = (RectTransform)text.transform;
        // The label is stretched over the whole button and centred in it.
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.sizeDelta = Vector2.zero;
        text.color = Color.white;
    }

    private static void MakeSlider(Transform parent)
    {
        // Clones the options window's volume slider to get the game's slider visuals. If it is
        // missing, the exception makes OnInit roll back the row.
        var original = UIRoot.instance?.optionWindow?.audioVolumeComp;
        if (original == null)
        {
            throw new InvalidOperationException("options window slider not found");
        }

        var clone = UnityEngine.Object.Instantiate(original.gameObject, parent, false);
        clone.name = "slider";
        clone.SetActive(true);
        ((RectTransform)clone.transform).sizeDelta = new Vector2(120f, 16f);

        slider = clone.GetComponent<Slider>();
        // Replacing the event drops every listener copied from the volume slider, so dragging only
        // drives Apply.
        slider.onValueChanged = new Slider.SliderEvent();
        // The range is 1 to 1000 permille in whole steps, so the limit can never reach zero from
        // the slider.
        slider.minValue = 1f;
        slider.maxValue = 1000f;
        slider.wholeNumbers = true;
        slider.value = 1000f;
        slider.onValueChanged.AddListener(v =>
        {
            if (!updatingFromGame)
            {
                Apply(Mathf.RoundToInt(v));
            }
        });

        // Hide the label inside the handle.
        var handleText = slider.handleRect != null ? slider.handleRect.Find("Text")?.GetComponent<Text>() : null;
        if (handleText != null)
        {
            handleText.gameObject.SetActive(false);
        }

        // Narrow the handle and pull the handle track and the fill area in from both ends.
        if (slider.handleRect != null)
        {
            slider.handleRect.sizeDelta = new Vector2(HandleWidth, slider.handleRect.sizeDelta.y);
            var handleImage = slider.handleRect.GetComponent<Image>();
            if (handleImage != null)
            {
                handleImage.color = new Color(1f, 1f, 1f, 0.85f);
            }
            Inset(slider.handleRect.parent as RectTransform, 3f, "handle track");
        }
        if (slider.fillRect != null)
        {
            Inset(slider.fillRect.parent as RectTransform, 3f, "fill area");
            // Resets the fill's horizontal offsets so it spans exactly the inset fill area.
            slider.fillRect.offsetMin = new Vector2(0f, slider.fillRect.offsetMin.y);
            slider.fillRect.offsetMax = new Vector2(0f, slider.fillRect.offsetMax.y);
        }

        var background = slider.transform.Find("Background")?.GetComponent<Image>();
        if (background != null)
        {
            background.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        }
        // Kept so that OnUpdate can tint the fill when the machine is limited. It stays null if
        // the cloned slider has no fill.
        sliderFill = slider.fillRect != null ? slider.fillRect.GetComponent<Image>() : null;
    }

    private static void Inset(RectTransform? area, float inset, string what)
    {
        if (area == null)
        {
            return;
        }
        // Logs the rect's layout before the change so that layout problems can be traced.
        Plugin.Log.LogDebug($"Slider {what} was anchors {area.anchorMin.x}-{area.anchorMax.x}, offsets {area.offsetMin.x}/{area.offsetMax.x}.");
        // Anchor to the full width so the insets are symmetrical whatever the cloned rect's width is.
        area.anchorMin = new Vector2(0f, area.anchorMin.y);
        area.anchorMax = new Vector2(1f, area.anchorMax.y);
        // With anchors at 0 and 1, offsets of +inset and -inset pull both ends in equally. For
        // example, with an inset of 3, a 120-wide slider leaves a 114-wide area.
        area.offsetMin = new Vector2(inset, area.offsetMin.y);
        area.offsetMax = new Vector2(-inset, area.offsetMax.y);
    }

    private static void MakeTargetInput(Transform parent)
    {
        // Clones the belt window's count input. Without it the target box is skipped, while the
        // rest of the row still works.
        var original = UIRoot.instance?.uiGame?.beltWindow?.iconTagCountInput;
        if (original == null)
        {
            Plugin.Log.LogWarning("Belt window input field not found; the target-per-minute box is not available.");
            return;
        }
        var clone = UnityEngine.Object.Instantiate(original.gameObject, parent, false);
        clone.name = "target";
        clone.SetActive(true);
        ((RectTransform)clone.transform).sizeDelta = new Vector2(56f, ControlHeight);
        targetInput = clone.GetComponent<InputField>();
        // Fresh events drop any listeners copied from the belt window's field.
        targetInput.onEndEdit = new InputField.EndEditEvent();
        targetInput.onValueChanged = new InputField.OnChangeEvent();
        // DecimalNumber with a limit of 8 characters. Parsing is still checked again in
        // OnTargetEntered.
        targetInput.contentType = InputField.ContentType.DecimalNumber;
        targetInput.characterLimit = 8;
        targetInput.onEndEdit.AddListener(OnTargetEntered);
    }

    [HarmonyPostfix]
    [HarmonyPatch("_OnUpdate")]
    private static void OnUpdate(UIAssemblerWindow __instance)
    {
        if (row == null || !__instance.active)
        {
            return;
        }

        var w = __instance;
        // When no assembler can be limited, the row is hidden and the speed line goes back to its
        // saved colour.
        if (!TryGetAssembler(w, out var assembler, out var permille))
        {
            if (row.gameObject.activeSelf)
            {
                row.gameObject.SetActive(false);
            }
            w.speedText.color = speedTextColor;
            return;
        }
        if (!row.gameObject.activeSelf)
        {
            row.gameObject.SetActive(true);
        }
        PlaceRow(w);

        var limited = permille < 1000;

        // The slider is written only when it differs from the stored value. The updatingFromGame
        // flag blocks the listener so the write does not call Apply again.
        if (Mathf.RoundToInt(slider!.value) != permille)
        {
            updatingFromGame = true;
            slider.value = permille;
            updatingFromGame = false;
        }
        valueText!.text = SpeedLimit.Format(permille);
        valueText.color = limited ? LimitedColor : w.stateText.color;
        if (sliderFill != null)
        {
            sliderFill.color = limited ? FillLimited : FillNormal;
        }

        // The game's own rate line assumes full speed, so it is recomputed with the limit applied.
        var rate = DisplayedRate(w, ref assembler) * permille / 1000d;
        w.speedText.text = rate.ToString("0.0") + Localization.Translate("每分钟");
        w.speedText.color = limited ? LimitedColor : speedTextColor;
        // The current limit is repeated in the state line.
        if (limited)
        {
            // Appends the limit to whatever text the state line holds at this point.
            w.stateText.text = $"{w.stateText.text}  ·  {L("限速 ", "limited to ")}{SpeedLimit.Format(permille)}";
        }

        // The box is not refreshed while it has focus, so typing is not overwritten.
        if (targetInput != null && !targetInput.isFocused)
        {
            // Shows the limited full-speed rate, formatted with the invariant culture to match
            // OnTargetEntered's first parse. A rate of zero leaves the box empty.
            var target = FullRate(ref assembler) * permille / 1000d;
            targetInput.text = target > 0 ? target.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        }
    }

    private static void PlaceRow(UIAssemblerWindow w)
    {
        var inv = w.playerInventoryGroup;
        var windowRect = w.windowTrans.rect;
        // Bounds of the inventory group in the window's local space, so the y values can be
        // compared with the window rect.
        var invBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(w.windowTrans, inv);

        // The row's left edge follows the proliferator info group when it is shown, otherwise a
        // fixed margin.
        var left = LeftMargin(w, windowRect) + Plugin.RowNudgeX.Value;

        // The row's top is placed at the top of the inventory group's bounds.
        var top = invBounds.max.y - windowRect.yMax + Plugin.RowNudgeY.Value;
        row.anchoredPosition = new Vector2(left, top);
        // The width leaves the same margin on both sides. For example, a 600-wide window with a
        // left of 39 gives a 522-wide row.
        row.sizeDelta = new Vector2(windowRect.width - left * 2f, RowHeight);

        // Push the inventory column below the row and grow the window by the row's height.
        inv.anchoredPosition += new Vector2(0f, -RowHeight);
        w.windowTrans.sizeDelta += new Vector2(0f, RowHeight);

        // The layout is logged only on the first placement after load.
        if (!layoutLogged)
        {
            layoutLogged = true;
            LogLayout(w, invBounds, windowRect);
        }
    }

    private static float LeftMargin(UIAssemblerWindow w, Rect windowRect)
    {
        if (w.incInfoGroup.gameObject.activeInHierarchy)
        {
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(w.windowTrans, w.incInfoGroup);
            // Zero-size bounds from an empty group are ignored. In that case the fixed margin of
            // 39 is used.
            if (bounds.size.x > 1f)
            {
                return bounds.min.x - windowRect.xMin;
            }
        }
        return 39f;
    }

    private static void LogLayout(UIAssemblerWindow w, Bounds invBounds, Rect windowRect)
    {
        var parts = new System.Text.StringBuilder();
        parts.Append($"Window layout: window {windowRect}; inventory group pos {w.playerInventoryGroup.anchoredPosition} (before shift +{RowHeight}), ");
        parts.Append($"bounds y {invBounds.min.y:0}..{invBounds.max.y:0}; row at {row!.anchoredPosition}; ");
        var inc = RectTransformUtility.CalculateRelativeRectTransformBounds(w.windowTrans, w.incInfoGroup);
        parts.Append($"incInfoGroup active={w.incInfoGroup.gameObject.activeSelf} y {inc.min.y:0}..{inc.max.y:0}.");

        // Report any other text near the row's position, with where it is, so overlaps show up in
        // the log.
        foreach (var t in w.windowTrans.GetComponentsInChildren<Text>(false))
        {
            if (t.transform.IsChildOf(row!))
            {
                continue;
            }
            var b = RectTransformUtility.CalculateRelativeRectTransformBounds(w.windowTrans, t.transform);
            // Only texts from 60 units below to 80 units above the inventory top are reported.
            if (b.max.y < invBounds.max.y - 60f || b.min.y > invBounds.max.y + 80f)
            {
                continue;
            }
            parts.Append($"\n  text '{t.text}' at y {b.min.y:0}..{b.max.y:0}, x {b.min.x:0}..{b.max.x:0}, path {PathOf(t.transform, w.windowTrans)}");
        }
        Plugin.Log.LogInfo(parts.ToString());
    }

    private static string PathOf(Transform t, Transform root)
    {
        var path = t.name;
        // Walks up from the text until it reaches root. The result leaves out root's own name.
        for (var p = t.parent; p != null && p != root; p = p.parent)
        {
            path = $"{p.name}/{path}";
        }
        return path;
    }

    [HarmonyPostfix]
    [HarmonyPatch("_OnClose")]
    private static void OnClose(UIAssemblerWindow __instance)
    {
        if (row != null)
        {
            row.gameObject.SetActive(false);
        }
        // Undoes the tint that OnUpdate puts on the speed line.
        __instance.speedText.color = speedTextColor;
    }

    private static void Apply(int permille)
    {
        var w = UIRoot.instance?.uiGame?.assemblerWindow;
        // Does nothing unless the window currently shows an assembler that can be limited. This
        // also covers clicks that land after the selection has changed.
        if (w == null || !TryGetAssembler(w, out _, out _))
        {
            return;
        }
        SpeedLimit.Set(ref w.factorySystem.assemblerPool[w.assemblerId], permille);
    }

    private static void StepBy(int direction)
    {
        var w = UIRoot.instance?.uiGame?.assemblerWindow;
        if (w == null || !TryGetAssembler(w, out _, out var permille))
        {
            return;
        }
        var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        var ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        // If both Shift and Ctrl are held, Shift wins. The sum is passed to Apply without clamping
        // here, so for example 995 + 10 becomes 1005.
        var step = shift ? BigStep : ctrl ? SmallStep : Step;
        Apply(permille + direction * step);
    }

    private static void OnTargetEntered(string text)
    {
        var w = UIRoot.instance?.uiGame?.assemblerWindow;
        if (w == null || !TryGetAssembler(w, out var assembler, out _))
        {
            return;
        }
        // Tries the invariant culture first and then the current culture. For example, "12,5"
        // fails as invariant and may parse as 12.5 in a culture that uses a decimal comma.
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var target)
            && !double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out target))
        {
            return;
        }

        var full = FullRate(ref assembler);
        if (full <= 0 || target <= 0)
        {
            return;
        }
        // Example: a target of 30 at a full rate of 60 gives 0.5 × 1000, which is 500 permille.
        Apply((int)Math.Round(target / full * 1000d));
    }

    /// <summary>
    /// A positive delta (wheel up) raises the limit and a negative one lowers it. Zero does
    /// nothing.
    /// </summary>
    internal static void OnWheel(float delta)
    {
        if (delta > 0f)
        {
            StepBy(1);
        }
        else if (delta < 0f)
        {
            StepBy(-1);
        }
    }

    private static bool TryGetAssembler(UIAssemblerWindow w, out AssemblerComponent assembler, out int permille)
    {
        // The defaults hold whenever the method returns false.
        assembler = default;
        permille = 1000;

        if (!SpeedLimit.Available || !w.active || w.factorySystem == null)
        {
            return false;
        }
        var id = w.assemblerId;
        // Id 0 and ids at or beyond the cursor are not live slots.
        if (id <= 0 || id >= w.factorySystem.assemblerCursor)
        {
            return false;
        }
        ref var a = ref w.factorySystem.assemblerPool[id];
        // A stale slot, an empty recipe, or a recipe whose type is not Assemble is rejected, so
        // the controls only appear for assembling recipes with loaded execute data.
        if (a.id != id || a.recipeId == 0 || a.recipeType != ERecipeType.Assemble || a.recipeExecuteData == null)
        {
            return false;
        }

        permille = SpeedLimit.Get(ref a);
        assembler = a;
        return true;
    }

    // The rate from the machine's current speed and its power network's consumer ratio, including
    // the extra products.
    private static double DisplayedRate(UIAssemblerWindow w, ref AssemblerComponent a)
    {
        if (!a.replicating || a.speedOverride <= 0)
        {
            // Not producing.
            return 0d;
        }
        var consumer = w.powerSystem.consumerPool[a.pcId];
        var network = w.powerSystem.netPool[consumer.networkId];
        // A consumer on network 0 or with no network counts as unpowered.
        var ratio = network != null && consumer.networkId > 0 ? network.consumerRatio : 0d;
        // Example: a speedOverride of 10000 with a consumer ratio of 1 gives 1.0. Below 0.00001
        // the rate is treated as zero.
        var cycleBase = 0.0001 * a.speedOverride * ratio;
        if (cycleBase < 0.00001)
        {
            return 0d;
        }
        // The last factor adds the extra output. For example, an extraSpeed of 2500 at a
        // speedOverride of 10000 gives 1 + 250/10000 = 1.025.
        return CyclesPerMinuteAtBaseSpeed(a) * cycleBase * (1d + a.extraSpeed * 0.1 / a.speedOverride);
    }

    // The rate at full speed, which the target box uses. When speedOverride is not set the base
    // speed is used instead.
    private static double FullRate(ref AssemblerComponent a)
    {
        // Unlike DisplayedRate, this ignores power and whether the machine is replicating, so the
        // target box still works while the machine is stopped.
        var speed = a.speedOverride > 0 ? a.speedOverride : a.speed;
        if (speed <= 0)
        {
            return 0d;
        }
        return CyclesPerMinuteAtBaseSpeed(a) * 0.0001 * speed * (1d + a.extraSpeed * 0.1 / speed);
    }

    private static double CyclesPerMinuteAtBaseSpeed(AssemblerComponent a)
    {
        var timeSpend = a.recipeExecuteData.timeSpend;
        if (timeSpend <= 0)
        {
            return 0d;
        }
        // Example: a timeSpend of 600000 gives 60 cycles per minute, and 60000 gives 600. Zero or
        // negative values return 0 instead of dividing.
        return 60d / (timeSpend / 600000d);
    }
}

/// <summary>
/// Sits on the row's GameObject and forwards scroll events to the window patch. The row's
/// transparent image gives the pointer a target to hit.
/// </summary>
internal sealed class WheelStepper : MonoBehaviour, IScrollHandler
{
    [SuppressMessage("Usage", "AV1135:Parameter should be named eventData.", Justification = "Required by Unity's IScrollHandler.")]
    public void OnScroll(PointerEventData eventData)
    {
        AssemblerWindowUI.OnWheel(eventData.scrollDelta.y);
    }
}
