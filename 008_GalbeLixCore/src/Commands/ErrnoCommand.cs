/*
 * Shows and stores an integer ERRNO value in DraftingSettings, together with a flag recording that
 * the command has been run. Typed text is parsed and stored, then Finish sets ErrnoLastRun, prints
 * the value and redraws. Enter or blank text only reports the current state.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command ERRNO — hiển thị / đặt mã lỗi gần nhất của ACAD.
///
/// AutoCAD lisp: ERRNO trả về mã lỗi cuối cùng của ACAD.
/// Trong ZalleTia: lưu trữ mã lỗi gần nhất để tham khảo.
/// </summary>
public sealed class ErrnoCommand : CadCommandBase
{
    public const int DefaultCount = 0;

    public override string Name => "ERRNO";

    public override void Start(CommandContext ctx)
    {
        // The stored value is shown in angle brackets as the prompt default.
        var el = ResolveCount(ctx.Settings);

        Prompt = $"ERRNO mã lỗi <{el}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // A non-integer keeps the prompt open. Any integer is accepted, including negative ones
        // such as -5, because IsValidCount admits every value.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("ERRNO: mã lỗi phải là số nguyên.");
            return CommandResult.Continue;
        }

        ctx.Settings.ErrnoCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ERRNO: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shared end step for OnText and SetErrno: sets ErrnoLastRun, prints "ERRNO = n." and redraws.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ErrnoLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetErrno(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ERRNO: mã lỗi phải là số nguyên.");
            return CommandResult.Continue;
        }

        ctx.Settings.ErrnoCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-applies the stored value, so the only effect is setting the last-run flag and echoing the
    /// value.
    /// </summary>
    public static CommandResult RunErrno(CommandContext ctx) =>
        RunErrno(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunErrno(int count, CommandContext ctx) =>
        SetErrno(count, ctx);

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Mã lỗi luôn có giá trị — không cần đảm bảo.
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return settings.ErrnoCount;
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture; on failure count ends as 0 and
    /// the result is false.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// Accepts every int.
    /// </summary>
    public static bool IsValidCount(int count) => true;


    public static string FormatStatus(DraftingSettings settings) =>
        $"ERRNO hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ErrnoLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"ERRNO = {ResolveCount(settings)}.";
}
