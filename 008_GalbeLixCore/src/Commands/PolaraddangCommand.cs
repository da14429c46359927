/*
 * Stores the additional polar angles as a single text value, PolaraddangPath, in DraftingSettings.
 * The text passes through the shared path normalizer and is kept as a string; no angle values are
 * parsed here. Start shows the trimmed stored text, and Enter or blank input reports it. Other
 * input goes through SetPolaraddangPath and then Finish, which sets the last-run flag, echoes and
 * redraws. Unlike the plot path commands, "." has no clearing meaning, and no input here empties a
 * value once it is set.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// POLARADDANG — danh sách góc polar bổ sung.
/// </summary>
public sealed class PolaraddangCommand : CadCommandBase
{
    public override string Name => "POLARADDANG";

    public override void Start(CommandContext ctx)
    {
        var currentPath = ResolvePath(ctx.Settings);
        Prompt = $"POLARADDANG angles list <{FormatPathDisplay(currentPath)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetPolaraddangPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("POLARADDANG: đã hủy.");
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
        ctx.Settings.PolaraddangLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetPolaraddangPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // Input that normalizes to blank is refused and the command stays open; there is no
        // clear-by-dot case.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("POLARADDANG: cần danh sách góc polar bổ sung.");
            return CommandResult.Continue;
        }

        ctx.Settings.PolaraddangPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunPolaraddang(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunPolaraddang(string rawPath, CommandContext ctx)
        => SetPolaraddangPath(rawPath, ctx);

    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null is read as "", which the formatters then display as "(trống)".
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.PolaraddangPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only a null is filled in; an existing list, even one made only of spaces, is left as it
        // is.
        settings.PolaraddangPath ??= "";
    }

    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"POLARADDANG hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.PolaraddangLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"POLARADDANG = {FormatPathDisplay(ResolvePath(settings))}.";
}
