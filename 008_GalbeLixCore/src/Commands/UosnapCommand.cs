/*
 * Keeps the integer setting UosnapCount within 0 to 1 in the shared DraftingSettings and lets the
 * user view or change it at the command prompt. Start shows the current value. After that, Enter
 * or empty text only reports it, and valid text is stored and passed to Finish, which sets
 * UosnapLastRun, prints the value and redraws. An out-of-range stored value is read as
 * DefaultCount by ResolveCount and written back as DefaultCount by EnsureDefaults. The static
 * helpers let other code take the same steps without the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UOSNAP — tham số số nguyên <c>0</c> hoặc <c>1</c>, mặc định 1;
/// ghi vào thiết lập (gồm tên trường <c>UosnapCount</c>).
/// </summary>
public sealed class UosnapCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "UOSNAP";

    public override void Start(CommandContext ctx)
    {
        int defaultCount = ResolveCount(ctx.Settings);
        // The bracketed value is the resolved one, so a stored 5 shows as <1> while the stored 5
        // itself stays untouched.
        Prompt = $"UOSNAP (uosnap 0-1) <{defaultCount}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // Rejected text returns Continue so the prompt stays open for another try; for example "2"
        // parses as an int but lies outside 0 to 1.
        if (!TryParseCount(trimmed, out int parsed))
        {
            ctx.Msg("UOSNAP: uosnap phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.UosnapCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("UOSNAP: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Both callers store a checked value first, so here EnsureDefaults only changes something
        // if the setting was out of range.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.UosnapLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writes the resolved value back, so a stored out-of-range value becomes 1 and the run is
    /// marked.
    /// </summary>
    public static CommandResult RunUosnap(CommandContext ctx) => RunUosnap(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunUosnap(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("UOSNAP: uosnap phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.UosnapCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.UosnapCount))
            settings.UosnapCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.UosnapCount)) return DefaultCount;
        return settings.UosnapCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first and the current culture only if that fails;
        // NumberStyles.Integer allows surrounding spaces and a leading sign, so " +1 " gives 1
        // while "1.0" fails both.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number that parses but is out of range returns false while count still holds that
        // number, so callers should look only at the return value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Goes through ResolveCount, so the status line shows the fallback value without writing it.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"UOSNAP hiện tại: count={ResolveCount(settings)}, lastRun={(settings.UosnapLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"UOSNAP = {ResolveCount(settings)}.";
}
