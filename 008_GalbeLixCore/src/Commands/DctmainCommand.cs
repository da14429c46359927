/*
 * Stores a main dictionary name string in `DraftingSettings.DctmainPath`, with "en-us" as the
 * default. Text input is trimmed, normalized through `SaveAsCommand.NormalizePath`, and refused if
 * blank after that. Otherwise `Finish` sets `DctmainLastRun`, reports and redraws. Enter or blank
 * input only reports. Reading goes through `ResolvePath`, so a null or blank stored value always
 * displays as "en-us".
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DCTMAIN — main dictionary name string (AutoCAD DCTMAIN). Stored for preference level;
/// no proofing or dictionary file I/O in this phase.
/// </summary>
public sealed class DctmainCommand : CadCommandBase
{
    public const string DefaultPath = "en-us";

    public override string Name => "DCTMAIN";

    public override void Start(CommandContext ctx)
    {
        // The prompt uses the resolved name, so an unset value shows `<en-us>`.
        string current = ResolvePath(ctx.Settings);
        Prompt = $"DCTMAIN main dictionary <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null and whitespace-only text are handled as Enter and report without change.
        string s = (text ?? "").Trim();
        if (string.IsNullOrEmpty(s))
            return OnEnter(ctx);
        return SetDctmainPath(s, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DCTMAIN: đã hủy.");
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
        ctx.Settings.DctmainLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDctmainPath(string rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);
        // Blank after normalization keeps the command open with a message instead of storing it.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("DCTMAIN: cần tên từ điển chính.");
            return CommandResult.Continue;
        }

        ctx.Settings.DctmainPath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// Reports only, so `DctmainLastRun` stays as it was.
    /// </summary>
    public static CommandResult RunDctmain(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunDctmain(string rawPath, CommandContext ctx)
        => SetDctmainPath(rawPath, ctx);

    /// <summary>
    /// Null is mapped to an empty string before delegating to the shared path normalizer.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null falls back to the default before trimming, and whitespace becomes empty after
        // trimming and then falls back too, e.g. "  " resolves to "en-us".
        string path = (settings.DctmainPath ?? DefaultPath).Trim();
        if (!string.IsNullOrEmpty(path))
            return path;
        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Replaces only null, leaving a whitespace-only value stored but resolved to "en-us" on
        // read.
        settings.DctmainPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"DCTMAIN hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.DctmainLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DCTMAIN = {FormatPathDisplay(ResolvePath(settings))}.";
}
