/*
 * Stores the layer name used for hatching in DraftingSettings.HplayerPath, with "." as the
 * fallback. Start prompts with the resolved name and prints status. Enter only reports, and
 * non-blank text is normalized through SaveAsCommand.NormalizePath and stored via SetHplayerPath
 * and Finish. Finish fills a null name with the default, sets HplayerLastRun, prints the name and
 * calls Redraw. There is no parsing step, so any text that survives normalization is accepted.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HplayerCommand : CadCommandBase
{
    public const string DefaultPath = ".";

    public override string Name => "HPLAYER";

    public override void Start(CommandContext ctx)
    {
        var display = ResolvePath(ctx.Settings);
        Prompt = "HPLAYER hatch layer <" + FormatPathDisplay(display) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input reports the current name and completes without storing.
        if (trimmed.Length == 0) return OnEnter(ctx);

        return SetHplayerPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPLAYER: đã hủy.");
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
        ctx.Settings.HplayerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetHplayerPath(string? rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // Input that normalizes to null, empty or whitespace is refused with Continue, and the
        // stored name stays unchanged.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("HPLAYER: cần tên layer hatch (hoặc . dùng layer hiện tại).");
            return CommandResult.Continue;
        }

        ctx.Settings.HplayerPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunHplayer(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunHplayer(string? rawPath, CommandContext ctx)
        => SetHplayerPath(rawPath, ctx);

    public static string NormalizePath(string? raw)
    {
        // A null raw value becomes an empty string before delegating, so the shared normalizer is
        // not handed null from here.
        var path = SaveAsCommand.NormalizePath(raw ?? "");
        return path;
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        // Trims the name and maps null, empty or whitespace to ".", so "  Hatch  " resolves to
        // "Hatch" and "   " to ".".
        var path = (settings.HplayerPath ?? DefaultPath).Trim();
        return path.Length == 0 ? DefaultPath : path;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. A whitespace-only name stays stored, though ResolvePath still
        // reports it as ".".
        settings.HplayerPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return "HPLAYER hiện tại: path=" + FormatPathDisplay(path) + ", lastRun=" + (settings.HplayerLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return "HPLAYER = " + FormatPathDisplay(path) + " (HATCH dùng).";
    }
}
