/*
 * Stores an ACADPREFIX support path in DraftingSettings and handles showing or replacing it at the
 * command line. Blank input and the no-argument RunAcadprefix only report the current value. Other
 * text is normalized by SaveAsCommand.NormalizePath and, if not blank, saved before Finish sets
 * AcadprefixLastRun, prints the result and requests a redraw. Every status string reads the value
 * through ResolvePath, so null and padded settings print the same way.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>ACADPREFIX</c> — đường dẫn palette/customization tiền tố (tương thích AutoCAD; metadata only).
/// </summary>
public sealed class AcadprefixCommand : CadCommandBase
{
    /// <summary>Thư mục hoặc file trống (mặc định tương thích AutoCAD).</summary>
    public const string DefaultPath = "";

    public override string Name => "ACADPREFIX";

    public override void Start(CommandContext ctx)
    {
        // ResolvePath alone covers a null setting here; EnsureDefaults is not called until a
        // report or finish.
        var cur = ResolvePath(ctx.Settings);
        Prompt = $"ACADPREFIX support path <{FormatPathDisplay(cur)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Trimming before the empty check sends whitespace-only input to OnEnter rather than to
        // SetAcadprefixPath.
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);
        return SetAcadprefixPath(line, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACADPREFIX: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giá trị hiện tại — không đổi settings.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AcadprefixLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetAcadprefixPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // A blank normalized path gets a message and Continue, and AcadprefixPath stays unchanged.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("ACADPREFIX: cần đường dẫn support (prefix).");
            return CommandResult.Continue;
        }

        // The normalized text is stored, not the raw input.
        ctx.Settings.AcadprefixPath = path;
        return Finish(ctx);
    }

    /// <summary>Không tham số: báo trạng thái.</summary>
    public static CommandResult RunAcadprefix(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunAcadprefix(
        string rawPath,
        CommandContext ctx) =>
        SetAcadprefixPath(rawPath, ctx);

    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Both branches give the trimmed value, so null or blank settings become an empty string. For
    /// example, " lib " resolves to "lib".
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var v = (settings.AcadprefixPath ?? "").Trim();
        if (!string.IsNullOrEmpty(v))
            return v;
        return "";
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Replaces only null with DefaultPath. An existing blank or padded value is left as
        // stored.
        settings.AcadprefixPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var cur = ResolvePath(settings);
        // lastRun shows the flag that Finish sets, printed as true or false.
        var last = settings.AcadprefixLastRun ? "true" : "false";
        return $"ACADPREFIX hiện tại: path={FormatPathDisplay(cur)}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var cur = ResolvePath(settings);
        return $"ACADPREFIX = {FormatPathDisplay(cur)}.";
    }
}
