/*
 * Records a DWG filename in the drafting settings without writing any DWG. Start and Enter show
 * the trimmed stored name, with a placeholder when it is empty; non-blank text is normalized
 * through SaveAsCommand.NormalizePath and stored, after which Finish sets the last-run flag,
 * prints the new name and redraws. Input that normalizes to blank is refused and the prompt stays
 * open.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DWGNAME command: records the entered DWG filename in <see cref="DraftingSettings.DwgnamePath"/>.
/// Does not enable a DWG writer.
/// </summary>
public sealed class DwgnameCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "DWGNAME";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"DWGNAME dwg name <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text counts as empty, so blank input reports rather than clearing the stored
        // name.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Storing goes through SetDwgnamePath so that the prompt and RunDwgname share the same
        // normalization and blank check.
        return SetDwgnamePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DWGNAME: đã hủy.");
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
        ctx.Settings.DwgnameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDwgnamePath(string rawPath, CommandContext ctx)
    {
        // If nothing but whitespace is left after normalization, the previous name stays stored
        // and the prompt continues.
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("DWGNAME: cần tên dwg.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwgnamePath = normalized;
        return Finish(ctx);
    }

    /// <summary>Reports the current value (no save dialog or DWG writer).</summary>
    public static CommandResult RunDwgname(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Records the given DWG name.</summary>
    public static CommandResult RunDwgname(string? rawPath, CommandContext ctx)
        => SetDwgnamePath(rawPath ?? "", ctx);

    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null and whitespace-only names both resolve to an empty string; any other name is returned
    /// trimmed.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var current = (settings.DwgnamePath ?? "").Trim();
        if (!string.IsNullOrEmpty(current))
            return current;
        return "";
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only a null is replaced with the empty default; other stored strings are left as they
        // are.
        settings.DwgnamePath ??= DefaultPath;
    }

    /// <summary>
    /// An empty name is shown as a placeholder so the prompt default and status line are never
    /// blank.
    /// </summary>
    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = FormatPathDisplay(ResolvePath(settings));
        var lastRun = settings.DwgnameLastRun ? "true" : "false";
        return $"DWGNAME hiện tại: path={path}, lastRun={lastRun}";
    }

    /// <summary>
    /// Reads through ResolvePath, so the message shows the trimmed stored name.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"DWGNAME = {FormatPathDisplay(ResolvePath(settings))}.";
}
