/*
 * Records and reports a 0/1 switch in DraftingSettings.TextautocorrectcapsCount; no text is
 * changed in this file. Reads use ResolveCount, which substitutes DefaultCount for an out-of-range
 * stored value. ReportCurrent and Finish call EnsureDefaults first, and that call writes the
 * default back. A valid typed value is stored and then Finish marks TextautocorrectcapsLastRun and
 * redraws. Enter or blank input only prints the status.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TEXTAUTOCORRECTCAPS</c>: bật/tắt autocorrect chữ thường→HOA khi nhập TEXT/MTEXT.
/// Chỉ lưu cờ vào <see cref="DraftingSettings"/>, không đụng vào CadText.Content
/// của text đã tồn tại.
/// </summary>
public sealed class TextautocorrectcapsCommand : CadCommandBase
{
    /// <summary>
    /// On by default, so a stored value outside 0..1 resolves to 1 rather than 0.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TEXTAUTOCORRECTCAPS";

    public override void Start(CommandContext ctx)
    {
        var settings = ctx.Settings;
        var current = ResolveCount(settings);
        // The bracketed default is the resolved value, so pressing Enter keeps it.
        Prompt = $"TEXTAUTOCORRECTCAPS (textautocorrectcaps 0-1) <{current}>:";
        ctx.Msg(FormatStatus(settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            // Empty input after trimming completes with a status report and stores nothing.
            return OnEnter(ctx);
        }

        if (!TryParseCount(t, out var parsed))
        {
            ctx.Msg("TEXTAUTOCORRECTCAPS: textautocorrectcaps phải là số nguyên từ 0 đến 1.");
            // Invalid input such as "2" or "x" keeps the prompt open for another try.
            return CommandResult.Continue;
        }

        ctx.Settings.TextautocorrectcapsCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTAUTOCORRECTCAPS: đã hủy.");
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
        EnsureDefaults(ctx.Settings);
        // LastRun is only set on this path, never by ReportCurrent.
        ctx.Settings.TextautocorrectcapsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, so a stored 3 is replaced by 1 and LastRun is set.
    /// </summary>
    public static CommandResult RunTextautocorrectcaps(CommandContext ctx)
        => RunTextautocorrectcaps(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunTextautocorrectcaps(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TEXTAUTOCORRECTCAPS: textautocorrectcaps phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.TextautocorrectcapsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TextautocorrectcapsCount))
        {
            // This repairs the stored value itself, which ResolveCount alone does not do.
            settings.TextautocorrectcapsCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.TextautocorrectcapsCount)
            ? settings.TextautocorrectcapsCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // The out value starts at 0, not at DefaultCount, so blank input gives false with count 0.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // Falls back to the current culture only when the invariant parse fails. Surrounding
        // whitespace and a sign are allowed, so "-0" yields 0.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // "7" parses but returns false while count still holds 7.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        // Prints lowercase booleans, unlike bool.ToString.
        return $"TEXTAUTOCORRECTCAPS hiện tại: count={ResolveCount(settings)}, "
            + $"lastRun={(settings.TextautocorrectcapsLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        // The confirmation carries only the resolved number, for example "TEXTAUTOCORRECTCAPS =
        // 1.".
        return $"TEXTAUTOCORRECTCAPS = {ResolveCount(settings)}.";
    }
}
