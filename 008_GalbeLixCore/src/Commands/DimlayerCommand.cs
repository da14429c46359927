/*
 * Chooses the layer that new dimensions are placed on. The command stores a normalized name in
 * DraftingSettings.DimlayerPath. "." clears it back to an empty string, and blank input only
 * reports the current value. ResolveLayerName turns an empty path into the "." token.
 * ResolveDimensionLayerId, which dimension-creating commands such as DIMJOGGED call, maps that
 * token to the document's current layer. Any other name goes to GetOrCreateLayer, so a layer that
 * does not exist yet is created.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD-style <c>DIMLAYER</c>: redirect subsequently created
/// dimensions to the named layer instead of <c>CURRENTLAYER</c>.
/// Storage lives on <see cref="DraftingSettings.DimlayerPath"/>.
/// </summary>
public sealed class DimlayerCommand : CadCommandBase
{
    public override string Name => "DIMLAYER";

    /// <summary>Token meaning "use the current drawing layer".</summary>
    public const string CurrentLayerToken = ".";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = "DIMLAYER (layer dim) <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // A non-blank entry is normalized and stored. SetDimlayerPath returns Continue only when
        // normalization leaves nothing usable.
        return SetDimlayerPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMLAYER: đã hủy.");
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
        // Finish marks the command as having run and redraws, for every path that is stored or
        // cleared.
        ctx.Settings.DimlayerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDimlayerPath(string rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        // The "." check is made on the normalized text, so the token has to survive
        // SaveAsCommand.NormalizePath unchanged to clear the setting.
        if (normalized == CurrentLayerToken)
        {
            ctx.Settings.DimlayerPath = "";
            return Finish(ctx);
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("DIMLAYER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.DimlayerPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Headless test-friendly entry — report current path.</summary>
    public static CommandResult RunDimlayer(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunDimlayer(string rawPath, CommandContext ctx) =>
        SetDimlayerPath(rawPath, ctx);

    public static string NormalizePath(string? raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        // A null stored path reads as empty, which ResolveLayerName then treats as "use the
        // current layer".
        return (settings.DimlayerPath ?? "").Trim();
    }

    /// <summary>Name of the drawing layer used for new dimensions (empty = <see cref="CurrentLayerToken"/>).</summary>
    public static string ResolveLayerName(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return string.IsNullOrEmpty(path) ? CurrentLayerToken : path;
    }

    /// <summary>Layer for new dimensions: DIMLAYER name, or drawing CURRENTLAYER when unset.</summary>
    public static Guid ResolveDimensionLayerId(CommandContext ctx)
    {
        string name = ResolveLayerName(ctx.Settings);
        if (name == CurrentLayerToken)
            return ctx.Document.CurrentLayerId;
        // GetOrCreateLayer creates the named layer if it is missing, so the returned Id always
        // refers to a layer.
        return ctx.Document.GetOrCreateLayer(name).Id;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.DimlayerPath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return "DIMLAYER hiện tại: path=" + FormatPathDisplay(path) +
               ", lastRun=" + (settings.DimlayerLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return
            "DIMLAYER: đã ghi nhận layer dim (path=" + FormatPathDisplay(path) + ") — dim tạo mới vào layer \"" +
            ResolveLayerName(settings) +
            "\" / không đụng DIMSTYLE / không đụng LAYER / không đụng DIMLINEAR / không đụng CLAYER";
    }
}
