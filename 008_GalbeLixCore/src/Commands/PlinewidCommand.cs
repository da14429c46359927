/*
 * Prompts for the default width of new polylines and shows the value now in use. A finite number
 * of zero or more is written to the settings and the variable is marked as run; blank input
 * finishes without a change.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>PLINEWID: bề rộng mặc định của polyline mới (≥ 0), giữ ở <see cref="DraftingSettings.PlinewidValue"/>.</summary>
public sealed class PlinewidCommand : CadCommandBase
{
    public override string Name => "PLINEWID";

    public override void Start(CommandContext ctx)
    {
        ExpectsNumericText = true;
        // The value in angle brackets is the one Enter keeps, because OnEnter completes without
        // writing anything.
        Prompt = $"PLINEWID <{Format(ResolveValue(ctx.Settings))}>:";
        ctx.Msg($"PLINEWID hiện tại: {Format(ResolveValue(ctx.Settings))}");
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        // A negative fails the comparison and NaN or infinity fail IsFinite; the command stays
        // active so the user can type again.
        if (!NumberInput.TryParse(t, out var w) || w < 0 || !double.IsFinite(w))
        {
            ctx.Msg("PLINEWID: bề rộng phải là số ≥ 0.");
            return CommandResult.Continue;
        }
        ctx.Settings.PlinewidValue = w;
        ctx.Settings.PlinewidLastRun = true;
        ctx.Msg($"PLINEWID = {Format(w)}.");
        return CommandResult.Completed;
    }

    /// <summary>Giá trị đã lưu; âm hoặc không hữu hạn đọc thành 0.</summary>
    public static double ResolveValue(DraftingSettings settings)
        => double.IsFinite(settings.PlinewidValue) && settings.PlinewidValue >= 0 ? settings.PlinewidValue : 0;

    /// <summary>
    /// Up to four decimals with invariant culture, so 1.50000 shows as "1.5".
    /// </summary>
    private static string Format(double w) => w.ToString("0.####", CultureInfo.InvariantCulture);
}
