/*
 * Records a DWG conversion path or filename in the drafting settings without converting anything.
 * Start and Enter display the trimmed stored value; non-blank text is normalized through
 * SaveAsCommand.NormalizePath and stored, and Finish then sets the last-run flag, prints the
 * recorded path with a note that no conversion took place, and redraws. Input that normalizes to
 * blank is rejected and the prompt stays open.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DWGCONVERT command: sets <see cref="DraftingSettings.DwgconvertPath"/> (paths only).
/// Reserved for future DWG conversion workflows; does not write DWG files.
/// </summary>
public sealed class DwgconvertCommand : CadCommandBase
{
    public override string Name => "DWGCONVERT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"DWGCONVERT path/filename <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text counts as empty, so blank input reports instead of clearing the stored path.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Normalization and the blank check both happen in SetDwgconvertPath, which is shared with
        // RunDwgconvert.
        return SetDwgconvertPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DWGCONVERT: đã hủy.");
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
        ctx.Settings.DwgconvertLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDwgconvertPath(string rawPath, CommandContext ctx)
    {
        // Normalized input that is empty or whitespace is refused; the previous path stays stored.
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("DWGCONVERT: cần đường dẫn hoặc tên file DWG.");
            return CommandResult.Continue;
        }

        ctx.Settings.DwgconvertPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Reports the current value (no DWG conversion).</summary>
    public static CommandResult RunDwgconvert(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Records the given path (no DWG conversion).</summary>
    public static CommandResult RunDwgconvert(string? rawPath, CommandContext ctx)
        => SetDwgconvertPath(rawPath ?? "", ctx);

    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null and surrounding whitespace are dropped only for display and reporting; the stored
    /// string is not changed.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.DwgconvertPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only a null is replaced; an existing value, even a blank one, is left alone.
        settings.DwgconvertPath ??= "";
    }

    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = FormatPathDisplay(ResolvePath(settings));
        var lastRun = settings.DwgconvertLastRun ? "true" : "false";
        return $"DWGCONVERT hiện tại: path={path}, lastRun={lastRun}";
    }

    /// <summary>
    /// The recorded message states that no DWG conversion has been done, matching the settings-only
    /// behaviour.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"DWGCONVERT = {FormatPathDisplay(ResolvePath(settings))} (chưa chuyển đổi DWG).";
}
