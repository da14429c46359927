/*
 * Records a path or file name for the mobile viewer in DraftingSettings without uploading
 * anything. Enter or blank text reports the stored value. Other text is normalised with
 * SaveAsCommand.NormalizePath and stored in MobilesendPath, which marks MobilesendLastRun true and
 * reports the path as not yet sent. The RunMobilesend overloads reach these same two routes
 * without the prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>MOBILESEND — record send path for mobile viewer (no upload).</summary>
public sealed class MobilesendCommand : CadCommandBase
{
    public override string Name => "MOBILESEND";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = "MOBILESEND path/filename <" + FormatPathDisplay(path) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Blank input reports the current settings and completes, leaving the stored path
        // unchanged.
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return SetMobilesendPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MOBILESEND: đã hủy.");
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
        // Set only after a path is stored; ReportCurrent leaves this flag as it is.
        ctx.Settings.MobilesendLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetMobilesendPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // Text that normalises to nothing keeps the prompt open instead of clearing the stored
        // path.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("MOBILESEND: cần đường dẫn hoặc tên file để gửi mobile.");
            return CommandResult.Continue;
        }

        ctx.Settings.MobilesendPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunMobilesend(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunMobilesend(string rawPath, CommandContext ctx) =>
        SetMobilesendPath(rawPath, ctx);

    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings) =>
        (settings.MobilesendPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // A null path becomes an empty string, and an existing value is kept.
        settings.MobilesendPath ??= "";
    }

    /// <summary>
    /// An empty path is shown as a placeholder word rather than as nothing.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"MOBILESEND hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.MobilesendLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"MOBILESEND = {FormatPathDisplay(ResolvePath(settings))} (chưa gửi mobile).";
}
