using System.Collections.Generic;

namespace WelteTo.Canvas;

/// <summary>What a value change sets on an existing object when a diff is applied.</summary>
internal enum ChangeKind { SliderValue, ToggleValue, PanelText, ValueListSelection }

/// <summary>A value of an existing slider, toggle, panel or value list that the proposed graph changes.</summary>
internal class ValueChange
{
    public string ComponentId;
    public string ComponentName;
    public ChangeKind Kind;
    /// <summary>The values as shown on the review card.</summary>
    public string OldDisplay;
    public string NewDisplay;
    /// <summary>Only the field for <see cref="Kind"/> is set.</summary>
    public double? NewSliderValue;
    public bool? NewToggleValue;
    public string NewPanelText;
    public List<string> NewSelectedExpressions;
}

/// <summary>An object the proposed graph adds; the fields for its kind carry its starting value.</summary>
internal class ComponentAddition
{
    /// <summary>The key connections use for the new object (its tempId, else its id).</summary>
    public string TempId;
    /// <summary>The proposed name: a component's name, or a new slider's nickname.</summary>
    public string TypeName;
    /// <summary>"slider", "toggle", "panel", "valueList", or null for a component.</summary>
    public string? Kind;
    public float X;
    public float Y;
    public double? SliderValue;
    public double? SliderMin;
    public double? SliderMax;
    public int? SliderDecimals;
    public bool? ToggleValue;
    public string? PanelText;
    public List<(string Name, string Value, bool Selected)>? VlItems;
}

/// <summary>An object of the original graph that the proposed graph leaves out.</summary>
internal class ComponentRemoval
{
    public string ComponentId;
    public string ComponentName;
}
