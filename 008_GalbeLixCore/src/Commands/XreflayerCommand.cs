/*
 * Handles the XREFLAYER command, which stores a free-text path or name in
 * DraftingSettings.XreflayerPath. Typed text is trimmed and passed through
 * SaveAsCommand.NormalizePath. The result is then cleared, rejected or stored, after which Finish
 * sets XreflayerLastRun, prints the recorded value and asks for a redraw. Empty input and the
 * parameterless RunXreflayer only report the current status.
 */
namespace GalbeLix.Core.Commands;

using GalbeLix.Core.Drafting;

/// <summary>
/// XREFLAYER nhap-only: xreflayer (not doc); khong persist Drawing.
/// </summary>
public sealed class XreflayerCommand : CadCommandBase
{
    public override string Name => "XREFLAYER";

    public override void Start(CommandContext ctx)
    {
        string def = ResolvePath(ctx.Settings);
        Prompt = "XREFLAYER (xreflayer) <" + FormatPathDisplay(def) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return SetXreflayerPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("XREFLAYER: đã hủy.");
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
        ctx.Settings.XreflayerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The checks run on the normalized value. Input that normalizes to '.' clears the path to
    /// empty, and input that normalizes to blank is rejected with Continue. Anything else is stored
    /// exactly as NormalizePath returns it.
    /// </summary>
    public static CommandResult SetXreflayerPath(string rawPath, CommandContext ctx)
    {
        string v = NormalizePath(rawPath);
        if (v == ".")
        {
            ctx.Settings.XreflayerPath = "";
            return Finish(ctx);
        }

        if (string.IsNullOrWhiteSpace(v))
        {
            ctx.Msg("XREFLAYER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.XreflayerPath = v;
        return Finish(ctx);
    }

    /// <summary>
    /// Unlike the parameterless Run overloads of the numeric commands, this one only reports and
    /// leaves XreflayerLastRun unchanged.
    /// </summary>
    public static CommandResult RunXreflayer(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunXreflayer(string rawPath, CommandContext ctx)
        => SetXreflayerPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Reads without changing the setting. A null path gives empty and surrounding spaces are
    /// trimmed, so a stored ' ' displays as '(trống)'.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        string s = (settings.XreflayerPath ?? "").Trim();
        return s;
    }

    /// <summary>
    /// Replaces only null. A whitespace-only path is kept as it is, and ResolvePath trims it for
    /// display.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.XreflayerPath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => "XREFLAYER hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
            + ", lastRun=" + (settings.XreflayerLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "XREFLAYER = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
