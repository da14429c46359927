/*
 * Holds the layer name used for center marks in CenterlayerPath and resolves it to a layer Id.
 * Typed text is normalized through SaveAsCommand.NormalizePath and stored, a lone "." clears it,
 * and Enter reports the current value. When the stored name is empty, ResolveCenterLayerId defers
 * to DimlayerCommand.ResolveDimensionLayerId, so center marks then follow the dimension layer.
 * Finish marks CenterlayerLastRun, echoes the value and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Giống AutoCAD CENTERLAYER — layer cho CENTERMARK / DIMCENTER; trống = dùng DIMLAYER.</summary>
public sealed class CenterlayerCommand : CadCommandBase
{
    public override string Name => "CENTERLAYER";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"CENTERLAYER (layer center mark) <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null and whitespace-only input both fall through to the report path.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return SetCenterlayerPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CENTERLAYER: đã hủy.");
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
        ctx.Settings.CenterlayerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCenterlayerPath(string? rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The "." check runs before the emptiness check so that clearing is told apart from blank
        // input, which is rejected with Continue.
        if (normalized == ".")
        {
            ctx.Settings.CenterlayerPath = "";
            return Finish(ctx);
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("CENTERLAYER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterlayerPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunCenterlayer(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunCenterlayer(string rawPath, CommandContext ctx) =>
        SetCenterlayerPath(rawPath, ctx);

    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null and surrounding whitespace both read as empty, which ResolveCenterLayerId treats as
    /// having no layer of its own.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.CenterlayerPath ?? "").Trim();

    /// <summary>Layer đích khi vẽ tâm — CENTERLAYER rỗng → theo DIMLAYER.</summary>
    public static Guid ResolveCenterLayerId(CommandContext ctx)
    {
        // A non-empty name is passed to GetOrCreateLayer and that layer's Id is returned.
        var path = ResolvePath(ctx.Settings);
        if (!string.IsNullOrEmpty(path))
            return ctx.Document.GetOrCreateLayer(path).Id;

        return DimlayerCommand.ResolveDimensionLayerId(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only replaces null with an empty string; a non-empty name is left untouched.
        settings.CenterlayerPath ??= "";
    }

    /// <summary>
    /// Empty shows as a placeholder label, so the prompt and status do not print blank angle
    /// brackets.
    /// </summary>
    public static string FormatPathDisplay(string? path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CENTERLAYER hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CenterlayerLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CENTERLAYER = {FormatPathDisplay(ResolvePath(settings))} (CENTERMARK và DIMCENTER dùng).";
}
