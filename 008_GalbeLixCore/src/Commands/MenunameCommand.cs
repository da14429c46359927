/*
 * Stores a menu name in MenunamePath and records the run in MenunameLastRun, with "." standing in
 * when no name is set. Input is trimmed, normalized through SaveAsCommand.NormalizePath, and
 * rejected with Continue if the result is blank; otherwise it is stored and Finish is called.
 * Enter and the no-argument RunMenuname only report.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MENUNAME — persist menu name on <see cref="DraftingSettings"/>.
/// </summary>
public sealed class MenunameCommand : CadCommandBase
{
    /// <summary>
    /// Used by ResolvePath for a null or blank stored name and by EnsureDefaults for null.
    /// </summary>
    public const string DefaultPath = ".";

    public override string Name => "MENUNAME";

    public override void Start(CommandContext ctx)
    {
        var localized = ResolvePath(ctx.Settings);
        Prompt = $"MENUNAME menu name <{FormatPathDisplay(localized)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetMenunamePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MENUNAME: đã hủy.");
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
        ctx.Settings.MenunameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetMenunamePath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // The message suggests "." for the default; entering "." is stored like any other name,
        // provided normalization keeps it non-blank.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("MENUNAME: cần tên menu (hoặc . dùng mặc định).");
            return CommandResult.Continue;
        }

        ctx.Settings.MenunamePath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// Reports without setting MenunameLastRun, since only Finish sets it.
    /// </summary>
    public static CommandResult RunMenuname(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunMenuname(string rawPath, CommandContext ctx)
        => SetMenunamePath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null becomes "." before trimming, and a trimmed empty string also becomes ".", so a
        // stored "  " reads as "." while staying stored as "  ".
        var path = (settings.MenunamePath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(path) ? DefaultPath : path;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolvePath, this writes back only for null; an empty stored name is left as it
        // is.
        settings.MenunamePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"MENUNAME hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.MenunameLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MENUNAME = {FormatPathDisplay(ResolvePath(settings))}.";
}
