/*
 * Stores a custom dictionary path string in `DraftingSettings.DctcustPath`. Input is trimmed, run
 * through `SaveAsCommand.NormalizePath`, and rejected with `Continue` if the result is blank.
 * Otherwise it is stored, and `Finish` sets `DctcustLastRun`, reports and redraws. Blank input or
 * Enter only reports the current value. Because blank input never reaches `SetDctcustPath`, this
 * command cannot clear a stored path, and an unset value is shown as "(trống)".
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DCTCUST — custom dictionary path string (AutoCAD DCTCUST). Stored for spell-check preference
/// level; no file I/O or proofing in this phase.
/// </summary>
public sealed class DctcustCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "DCTCUST";

    public override void Start(CommandContext ctx)
    {
        // The resolved path is trimmed for the prompt, and the stored string is not altered.
        string current = ResolvePath(ctx.Settings);
        Prompt = $"DCTCUST custom dictionary path <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, and empty or whitespace-only text reports instead of setting.
        string s = (text ?? "").Trim();
        if (string.IsNullOrEmpty(s))
            return OnEnter(ctx);
        return SetDctcustPath(s, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DCTCUST: đã hủy.");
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
        ctx.Settings.DctcustLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDctcustPath(string rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);
        // Normalization may yield a blank string even from non-blank input, so the check runs
        // after normalizing.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("DCTCUST: cần đường dẫn từ điển tùy chỉnh.");
            return CommandResult.Continue;
        }

        ctx.Settings.DctcustPath = path;
        // The normalized path, not the raw text, is what is stored and echoed.
        return Finish(ctx);
    }

    /// <summary>
    /// The no-argument overload only reports and does not mark `LastRun`.
    /// </summary>
    public static CommandResult RunDctcust(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunDctcust(string rawPath, CommandContext ctx)
        => SetDctcustPath(rawPath, ctx);

    /// <summary>
    /// Null is replaced before delegating, so `SaveAsCommand.NormalizePath` always receives a
    /// string.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // A null or whitespace stored value falls back to `DefaultPath`. Otherwise the trimmed
        // value is returned.
        string path = (settings.DctcustPath ?? "").Trim();
        if (!string.IsNullOrEmpty(path))
            return path;
        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. A whitespace value stays stored and is simply resolved to the
        // default when read.
        settings.DctcustPath ??= DefaultPath;
    }

    /// <summary>
    /// Keeps prompts and messages from showing an empty pair of brackets or quotes.
    /// </summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"DCTCUST hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.DctcustLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DCTCUST = {FormatPathDisplay(ResolvePath(settings))}.";
}
