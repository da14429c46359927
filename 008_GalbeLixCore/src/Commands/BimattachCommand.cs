/*
 * Records a BIM file path in the shared drafting settings without opening or attaching anything.
 * Start prints a notice that only the path is kept, then the current status. The prompt text
 * itself repeats that attaching is not done. Empty input reports. Other text is normalized and, if
 * not blank, stored by SetBimattachPath, after which Finish sets the last-run flag, prints the
 * value with a not-attached suffix and redraws. The static Run overloads map to the report and set
 * paths.
 */
using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BIMATTACH — ghi nhớ đường dẫn file BIM/RVT để dùng sau.
/// Prompt: `BIMATTACH path/filename:` (nếu có cũng hiển thị default `<...>`).
/// ZalleTia chưa đọc/hiển thị được RVT nên chỉ lưu đường dẫn.
/// </summary>
public sealed class BimattachCommand : CadCommandBase
{
    public override string Name => "BIMATTACH";

    public override void Start(CommandContext ctx)
    {
        // Reads the trimmed stored path for the prompt default. A null or empty path displays as
        // the placeholder.
        var cur = ResolvePath(ctx.Settings);
        Prompt = "BIMATTACH path/filename <" + FormatPathDisplay(cur) + "> (chưa gắn được, chỉ ghi nhớ đường dẫn):";
        // This notice is printed on every start, before the status line, so it appears even when a
        // path is already stored.
        ctx.Msg("BIMATTACH: ZalleTia chưa đọc được mô hình BIM — lệnh này chỉ ghi nhớ đường dẫn để dùng sau.");
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Null or all-space text counts as empty and only reports the current value.
        if (t.Length == 0) return OnEnter(ctx);
        return SetBimattachPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BIMATTACH: đã hủy.");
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
        ctx.Settings.BimattachLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetBimattachPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // Text that normalizes to blank returns Continue with a message. The previous path and the
        // last-run flag are left untouched.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("BIMATTACH: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }
        ctx.Settings.BimattachPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// Only reports and does not set BimattachLastRun. Only a successful set marks the run.
    /// </summary>
    public static CommandResult RunBimattach(CommandContext ctx) => ReportCurrent(ctx);
    public static CommandResult RunBimattach(string rawPath, CommandContext ctx) => SetBimattachPath(rawPath, ctx);

    public static string NormalizePath(string raw)
    {
        // Null becomes an empty string before the shared normalizer is called. The blank result is
        // then caught by SetBimattachPath.
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(Drafting.DraftingSettings settings)
    {
        return (settings.BimattachPath ?? "").Trim();
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        // Replaces only a null path. Whitespace-only values remain in settings and are trimmed by
        // ResolvePath.
        settings.BimattachPath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(Drafting.DraftingSettings settings)
        => "BIMATTACH hiện tại: path="
           + FormatPathDisplay(ResolvePath(settings))
           + ", lastRun=" + (settings.BimattachLastRun ? "true" : "false");

    public static string FormatRecorded(Drafting.DraftingSettings settings)
        => "BIMATTACH = " + FormatPathDisplay(ResolvePath(settings)) + " (chưa gắn BIM/RVT).";
}
