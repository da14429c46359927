/*
 * Stores the lower-left extents point as 'x,y' text in DraftingSettings, accepting either a typed
 * pair or a picked point. Parsing and formatting come from ExtmaxCommand, so both settings share
 * one text format. ResolvePath reads the stored text back and falls back to
 * ExtmaxCommand.DefaultPath when it does not parse.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>EXTMIN: góc dưới-trái của extents, "x,y" giữ ở <see cref="DraftingSettings.ExtminPath"/> (cặp với EXTMAX, cùng cách đọc/ghi).</summary>
public sealed class ExtminCommand : CadCommandBase
{
    public override string Name => "EXTMIN";

    public override void Start(CommandContext ctx)
    {
        Prompt = "EXTMIN extents point <" + ExtmaxCommand.FormatPathDisplay(ResolvePath(ctx.Settings)) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        // Text that does not parse as two numbers keeps the command open for another try.
        if (!ExtmaxCommand.TryParseOrigin(t, out var x, out var y))
        {
            ctx.Msg("EXTMIN: dùng điểm extents dạng x,y (hai số).");
            return CommandResult.Continue;
        }
        return Set(x, y, ctx);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) => Set(point.X, point.Y, ctx);

    private static CommandResult Set(double x, double y, CommandContext ctx)
    {
        // Non-finite values, such as infinity or NaN from a picked point, are refused before
        // anything is stored.
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            ctx.Msg("EXTMIN: dùng điểm extents dạng x,y (hai số).");
            return CommandResult.Continue;
        }
        ctx.Settings.ExtminPath = ExtmaxCommand.FormatPath(x, y);
        // LastRun is set only after a successful store, and FormatStatus reports it.
        ctx.Settings.ExtminLastRun = true;
        ctx.Msg("EXTMIN = " + ResolvePath(ctx.Settings) + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string ResolvePath(DraftingSettings settings)
        => ExtmaxCommand.TryParseOrigin(settings.ExtminPath ?? "", out var x, out var y) ? ExtmaxCommand.FormatPath(x, y) : ExtmaxCommand.DefaultPath;

    public static string FormatStatus(DraftingSettings settings) =>
        "EXTMIN hiện tại: path=" + ExtmaxCommand.FormatPathDisplay(ResolvePath(settings)) +
        ", lastRun=" + (settings.ExtminLastRun ? "true" : "false");
}
