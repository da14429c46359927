/*
 * Shows and sets the delimiter string in DraftingSettings.DyndelimPath, and sets DyndelimLastRun
 * when a new value is applied. Typed text is trimmed, passed through NormalizePath (which
 * delegates to SaveAsCommand.NormalizePath), and stored only if the result is not blank. Enter or
 * blank text only reports the status. ResolvePath supplies the comma default for display without
 * writing it. EnsureDefaults writes the default only when the stored value is null.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DYNDELIM updates <see cref="DraftingSettings.DyndelimPath"/> and
/// <see cref="DraftingSettings.DyndelimLastRun"/>.
/// </summary>
public sealed class DyndelimCommand : CadCommandBase
{
    public const string DefaultPath = ",";

    public override string Name => "DYNDELIM";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"DYNDELIM delimiter string <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetDyndelimPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNDELIM: đã hủy.");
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
        ctx.Settings.DyndelimLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDyndelimPath(string rawPath, CommandContext ctx)
    {
        // The check runs on the normalized result, so input that becomes blank after NormalizePath
        // is refused with Continue and the stored value is left unchanged.
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("DYNDELIM: cần chuỗi delimiter dynamic input.");
            return CommandResult.Continue;
        }

        ctx.Settings.DyndelimPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// The parameterless overload only reports the status and leaves DyndelimLastRun unchanged.
    /// </summary>
    public static CommandResult RunDyndelim(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunDyndelim(string rawPath, CommandContext ctx) =>
        SetDyndelimPath(rawPath, ctx);

    /// <summary>
    /// A null argument becomes empty before it is passed to SaveAsCommand.NormalizePath.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null, empty and all-whitespace stored values all resolve to the comma. For example, "  "
        // trims to "" and yields ",". Any other value is returned trimmed.
        var p = (settings.DyndelimPath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(p) ? DefaultPath : p;
    }

    /// <summary>
    /// Only null is replaced here. An empty or whitespace value stays stored, although ResolvePath
    /// still reports it as the comma.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings) =>
        settings.DyndelimPath ??= DefaultPath;

    /// <summary>
    /// The "(trống)" branch is reached only for an empty argument, and values coming from
    /// ResolvePath are never empty.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"DYNDELIM hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.DyndelimLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DYNDELIM = {FormatPathDisplay(ResolvePath(settings))}.";
}
