/*
 * Records a DWG codepage string in the drafting settings, putting the entered text through
 * SaveAsCommand's path normalization. Start and Enter show the current value, with a placeholder
 * when it is empty; non-blank text is normalized and stored, and Finish then sets the last-run
 * flag, prints the new value and redraws. Text that normalizes to blank is rejected and the prompt
 * stays open.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DWGCODEPAGE command: records the entered DWG codepage in <see cref="DraftingSettings.DwgcodepagePath"/>.
/// Does not re-read DWG files.
/// </summary>
public sealed class DwgcodepageCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "DWGCODEPAGE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"DWGCODEPAGE dwg codepage <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // A null or blank entry only reports the current value and does not clear it.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // The codepage text goes through the same normalization as a file path before it is
        // stored.
        return SetDwgcodepagePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DWGCODEPAGE: đã hủy.");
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
        ctx.Settings.DwgcodepageLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDwgcodepagePath(string rawPath, CommandContext ctx)
    {
        // If normalization leaves nothing but whitespace, the entry is rejected and the stored
        // value is not touched.
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("DWGCODEPAGE: cần mã dwg codepage.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwgcodepagePath = normalized;
        return Finish(ctx);
    }

    /// <summary>Reports the current value (no DWG codepage switching or re-read).</summary>
    public static CommandResult RunDwgcodepage(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Records the given DWG codepage.</summary>
    public static CommandResult RunDwgcodepage(string? rawPath, CommandContext ctx)
        => SetDwgcodepagePath(rawPath ?? "", ctx);

    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null and whitespace-only stored values both resolve to an empty string; any other value is
    /// returned trimmed.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var current = (settings.DwgcodepagePath ?? "").Trim();
        if (!string.IsNullOrEmpty(current))
            return current;
        return "";
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only replaces null; a whitespace-only string stays as stored and is treated as empty by
        // ResolvePath.
        settings.DwgcodepagePath ??= DefaultPath;
    }

    /// <summary>
    /// An empty value is shown as a placeholder word so the prompt default is never blank.
    /// </summary>
    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = FormatPathDisplay(ResolvePath(settings));
        var lastRun = settings.DwgcodepageLastRun ? "true" : "false";
        return $"DWGCODEPAGE hiện tại: path={path}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
        => $"DWGCODEPAGE = {FormatPathDisplay(ResolvePath(settings))}.";
}
