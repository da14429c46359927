/*
 * Holds one recorded macro step as a kind plus a Text and an X,Y pair; each factory fills only the
 * fields its kind uses, leaving the rest empty or zero, and Describe turns a step into one list
 * line.
 */
using System.Globalization;

namespace GalbeLix.Core.Drafting;

/// <summary>Một bước đã ghi của action macro: lệnh, chữ gõ, Enter, điểm, lời nhắc, chỗ dừng chờ nhập, điểm gốc.</summary>
public sealed class ActionStep
{
    public ActionStepKind Kind { get; set; }
    public string Text { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }

    public static ActionStep ForCommand(string text) => new() { Kind = ActionStepKind.Command, Text = text };
    public static ActionStep ForText(string text) => new() { Kind = ActionStepKind.Text, Text = text };
    public static ActionStep ForEnter() => new() { Kind = ActionStepKind.Enter };
    public static ActionStep ForPoint(double x, double y) => new() { Kind = ActionStepKind.Point, X = x, Y = y };
    public static ActionStep ForMessage(string message) => new() { Kind = ActionStepKind.Message, Text = message };
    public static ActionStep ForPause(string prompt) => new() { Kind = ActionStepKind.Pause, Text = prompt };
    public static ActionStep ForBasePoint(double x, double y) => new() { Kind = ActionStepKind.BasePoint, X = x, Y = y };

    /// <summary>
    /// Builds a separate instance field by field, so editing the copy leaves the recorded step
    /// unchanged.
    /// </summary>
    public static ActionStep Copy(ActionStep s) => new() { Kind = s.Kind, Text = s.Text, X = s.X, Y = s.Y };

    /// <summary>Mô tả một dòng cho danh sách bước.</summary>
    public string Describe() => Kind switch
    {
        ActionStepKind.Command => "lệnh " + Text,
        ActionStepKind.Text => "gõ \"" + Text + "\"",
        ActionStepKind.Enter => "Enter",
        ActionStepKind.Point => "điểm " + Num(X) + "," + Num(Y),
        ActionStepKind.Message => "lời nhắc: " + Text,
        ActionStepKind.Pause => "chờ nhập: " + Text,
        _ => "điểm gốc " + Num(X) + "," + Num(Y),
    };

    /// <summary>
    /// Up to four decimals with trailing zeros dropped and '.' as separator: 2.5 gives "2.5", 3
    /// gives "3", 1.23456 gives "1.2346".
    /// </summary>
    private static string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
}
