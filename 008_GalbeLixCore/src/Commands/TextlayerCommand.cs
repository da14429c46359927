/*
 * Stores a text layer name in TextlayerPath on the shared drafting settings and turns it into a
 * layer id for text creation. Input passes through NormalizePath, which defers to
 * SaveAsCommand.NormalizePath. A normalized "." clears the setting, a blank result is refused, and
 * anything else is stored before Finish marks TextlayerLastRun and redraws. ResolveTextLayerId
 * uses the stored name when it is non-empty; otherwise it uses the document's current layer, or
 * the layer named DefaultLayerName when there is no current layer.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TEXTLAYER — Legacy 3.6 textlayer (string path/name).
/// </summary>
public sealed class TextlayerCommand : CadCommandBase
{
    /// <summary>
    /// Used only when no path is set: by ResolveLayerName, and by ResolveTextLayerId when the
    /// document has no current layer.
    /// </summary>
    public const string DefaultLayerName = "TEXT";

    public override string Name => "TEXTLAYER";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        // An empty path is shown as a placeholder rather than as nothing.
        Prompt = $"TEXTLAYER (textlayer) <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return SetTextlayerPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTLAYER: đã hủy.");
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
        ctx.Settings.TextlayerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetTextlayerPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // A lone "." clears the stored name to empty, after which ResolveTextLayerId falls back to
        // the current layer.
        if (normalized == ".")
        {
            ctx.Settings.TextlayerPath = string.Empty;
            return Finish(ctx);
        }

        // Input that normalizes to blank keeps the command open with Continue instead of being
        // stored.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("TEXTLAYER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.TextlayerPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Script: <c>(setq textlayer &amp;#40;path&amp;#41; ...)</c> — report-only so không đổi lớp đang vẽ.</summary>
    public static CommandResult RunTextlayer(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Script: <c>(setq textlayer &amp;#40;path&amp;#41; ...)</c></summary>
    public static CommandResult RunTextlayer(string rawPath, CommandContext ctx)
        => SetTextlayerPath(rawPath, ctx);

    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Trims on read, so a stored value made only of spaces counts as no path.
    /// </summary>
    public static string ResolvePath(Drafting.DraftingSettings settings)
        => (settings.TextlayerPath ?? "").Trim();

    /// <summary>Layer name for TEXT/MTEXT (path or default).</summary>
    public static string ResolveLayerName(Drafting.DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        if (!string.IsNullOrEmpty(path))
            return path;
        return DefaultLayerName;
    }

    /// <summary>Target layer id for the next TEXT/MTEXT command.</summary>
    public static Guid ResolveTextLayerId(CommandContext ctx)
    {
        // With a stored path, the layer id comes from GetOrCreateLayer called with that name,
        // regardless of the current layer.
        string path = ResolvePath(ctx.Settings);
        if (!string.IsNullOrEmpty(path))
            return ctx.Document.GetOrCreateLayer(ResolveLayerName(ctx.Settings)).Id;

        Layer? current = ctx.Document.CurrentLayer;
        // Without a path the current layer wins; the default-named layer is requested only when
        // CurrentLayer is null.
        return current?.Id ?? ctx.Document.GetOrCreateLayer(DefaultLayerName).Id;
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        // Only replaces null with empty; there is no range here, so any non-null name is kept as
        // stored.
        settings.TextlayerPath ??= string.Empty;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(Drafting.DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return $"TEXTLAYER hiện tại: path={FormatPathDisplay(path)}, " +
               $"lastRun={(settings.TextlayerLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(Drafting.DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return $"TEXTLAYER = {FormatPathDisplay(path)} (TEXT dùng).";
    }
}
