/*
 * Stores a shape path or name string in the drafting settings. Typed text goes from OnText to
 * SetShpnamePath, which normalizes it through SaveAsCommand.NormalizePath before storing it. A
 * lone "." clears the value to empty, and a result that is blank after normalization is rejected
 * while the command keeps waiting. Finish sets the last-run flag, prints the value and redraws. An
 * empty Enter and the parameterless RunShpname only report the current value.
 */
namespace GalbeLix.Core.Commands;

using GalbeLix.Core.Drafting;

/// <summary>System SHPNAME: shape path or file-name token (empty = default).</summary>
public sealed class ShpnameCommand : CadCommandBase
{
    public override string Name => "SHPNAME";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = "SHPNAME (ten shape) <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        return SetShpnamePath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SHPNAME: đã hủy.");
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
        ctx.Settings.ShpnameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetShpnamePath(string rawPath, CommandContext ctx)
    {
        string t = NormalizePath(rawPath);
        // The "." test runs on the normalized text, so clearing depends on normalization leaving
        // "." unchanged.
        if (t == ".")
        {
            ctx.Settings.ShpnamePath = "";
            return Finish(ctx);
        }

        // Non-blank input can still come out blank from normalization. That case returns Continue
        // without storing anything.
        if (string.IsNullOrWhiteSpace(t))
        {
            ctx.Msg("SHPNAME: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.ShpnamePath = t;
        return Finish(ctx);
    }

    public static CommandResult RunShpname(CommandContext ctx)
    {
        // Unlike the other setting commands, the parameterless form only reports and does not
        // rerun Finish, so the last-run flag is untouched.
        return ReportCurrent(ctx);
    }

    public static CommandResult RunShpname(string rawPath, CommandContext ctx)
    {
        return SetShpnamePath(rawPath, ctx);
    }

    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// A null stored value reads as empty, and surrounding whitespace is trimmed on every read.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) => (settings.ShpnamePath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced here. Any string, whitespace included, is kept as it is.
        settings.ShpnamePath ??= "";
    }

    public static string FormatPathDisplay(string? path)
    {
        // A null or empty path shows a placeholder instead of empty angle brackets in the prompt
        // and messages.
        if (!string.IsNullOrEmpty(path))
            return path;
        return "(trống)";
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return "SHPNAME hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) + ", lastRun="
            + (settings.ShpnameLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings) =>
        "SHPNAME = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
