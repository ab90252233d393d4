/*
 * Attributes that describe how a preference entry is shown in the game's options: its group, its
 * range (optionally as a percentage) and its step. They only keep their values.
 */
namespace SwarmKit;

[AttributeUsage(AttributeTargets.Field)]
public sealed class ModOptionGroupAttribute(string group) : Attribute
{
    public string Group { get; } = group;
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class ModOptionRangeAttribute(float min, float max) : Attribute
{
    public float Min { get; } = min;
    public float Max { get; } = max;
    public bool Percent { get; set; }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class ModOptionStepAttribute(float step) : Attribute
{
    public float Step { get; } = step;
}
