namespace GalbeLix.Core.Drafting;

/// <summary>Action macro đã đặt tên: dãy bước phát lại như người dùng đã làm.</summary>
public sealed class ActionMacro
{
    public string Name { get; set; } = "";
    public List<ActionStep> Steps { get; set; } = new();
}
