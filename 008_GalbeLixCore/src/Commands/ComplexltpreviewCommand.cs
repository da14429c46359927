/*
 * Keeps the COMPLEXLTPREVIEW setting, an integer from 0 to 1 held in
 * DraftingSettings.ComplexltpreviewCount, and reports or records it through the command prompt.
 * Typed text goes from OnText through TryParseCount into the settings and then into Finish. Finish
 * repairs an out-of-range stored value, marks the command as run, prints the recorded value and
 * redraws. The static RunComplexltpreview overloads reach the same Finish path without a prompt.
 * ResolveCount only reads and falls back to DefaultCount, while EnsureDefaults writes that
 * fallback back into the settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Bật/tắt xem trước linetype phức hợp (0–1). Giá trị dòng lệnh COMPLEXLTPREVIEW; không vẽ preview.</summary>
public sealed class ComplexltpreviewCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định (AutoCAD: 1 = hiển thị preview linetype phức hợp).</summary>
    public const int DefaultCount = 1;

    /// <summary>Số đếm tối thiểu (AutoCAD COMPLEXLTPREVIEW: 0–1).</summary>
    public const int MinCount = 0;

    /// <summary>Số đếm tối đa (AutoCAD COMPLEXLTPREVIEW: 0–1).</summary>
    public const int MaxCount = 1;

    public override string Name => "COMPLEXLTPREVIEW";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount does not modify the settings, so a bad stored value such as 7 shows as <1>
        // here while the settings keep 7 until ReportCurrent or Finish runs.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"COMPLEXLTPREVIEW (complex linetype preview 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        // Out-of-range input such as 2 parses but is rejected here, leaves the setting unchanged
        // and returns Continue instead of Completed.
        if (!TryParseCount(normalized, out var count))
        {
            ctx.Msg("COMPLEXLTPREVIEW: complex linetype preview phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ComplexltpreviewCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("COMPLEXLTPREVIEW: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái COMPLEXLTPREVIEW hiện tại (lệnh COMPLEXLTPREVIEW không tham số hoặc Enter khi không chờ nhập).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ComplexltpreviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Dùng giá trị hiện tại trong <see cref="DraftingSettings.ComplexltpreviewCount"/>.</summary>
    public static CommandResult RunComplexltpreview(CommandContext ctx) =>
        RunComplexltpreview(ResolveCount(ctx.Settings), ctx);

    /// <summary>Đặt complex linetype preview mới.</summary>
    public static CommandResult RunComplexltpreview(int count, CommandContext ctx)
    {
        // The int overload can be called with any value, so it repeats the 0–1 check that OnText
        // gets from TryParseCount.
        if (!IsValidCount(count))
        {
            ctx.Msg("COMPLEXLTPREVIEW: complex linetype preview phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ComplexltpreviewCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ComplexltpreviewCount))
            settings.ComplexltpreviewCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ComplexltpreviewCount))
            return DefaultCount;
        return settings.ComplexltpreviewCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture. NumberStyles.Integer permits
        // surrounding spaces and a leading sign, so "+1" and "-0" both pass. When both parses
        // fail, count is 0 and the method returns false.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A parsed value outside 0–1 stays in count while the result is false, so callers must
        // check the return value before using count.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"COMPLEXLTPREVIEW hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ComplexltpreviewLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"COMPLEXLTPREVIEW = {ResolveCount(settings)}.";
}
