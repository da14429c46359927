using System.Globalization;
using GalbeLix.Core;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MLEADERSCALE: hệ số scale multileader (>= 0). Giá trị không dương được hiểu là hệ số
/// mặc định <see cref="DefaultMLeaderScale"/>. Thay đổi có undo/redo.
/// </summary>
public sealed class MLeaderScaleCommand : CadCommandBase
{
    /// <summary>
    /// Effective scale whenever the stored value is zero or negative.
    /// </summary>
    public const double DefaultMLeaderScale = 1.0;

    public override string Name => "MLEADERSCALE";

    public override void Start(CommandContext ctx)
    {
        // Displays the effective value, so a stored 0 appears as 1.
        double current = ResolveMLeaderScale(ctx.Settings);
        Prompt = $"MLEADERSCALE (hệ số scale multileader > 0) <{FormatMLeaderScale(current)}>:";
        ctx.Msg($"MLEADERSCALE hiện tại: {FormatMLeaderScale(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank input keeps the prompt open rather than ending the command.
        if (input.Length == 0) return CommandResult.Continue;
        if (!TryParseMLeaderScale(input, out double scale))
        {
            // Số âm: báo lỗi riêng.
            if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out n))
            {
                if (n < 0)
                {
                    ctx.Msg("MLEADERSCALE: hệ số scale phải >= 0 (0 = theo tỉ lệ chú thích).");
                    return CommandResult.Continue;
                }
            }
            ctx.Msg("MLEADERSCALE: nhập số hệ số scale (>= 0).");
            return CommandResult.Continue;
        }
        return SetMLeaderScale(scale, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static CommandResult SetMLeaderScale(double scale, CommandContext ctx)
    {
        // Public entry point, so it checks range on its own and does not rely on
        // TryParseMLeaderScale.
        if (scale < 0 || double.IsNaN(scale) || double.IsInfinity(scale))
        {
            ctx.Msg("MLEADERSCALE: hệ số scale phải >= 0 (0 = theo tỉ lệ chú thích).");
            return CommandResult.Continue;
        }

        var settings = ctx.Settings;
        double before = ResolveMLeaderScale(settings);
        // No change means no undo entry, so Ctrl+Z never steps over a no-op.
        if (System.Math.Abs(before - scale) < 1e-12)
        {
            ctx.Msg($"MLEADERSCALE: {FormatMLeaderScale(scale)}");
            return CommandResult.Completed;
        }

        // 0 is stored as entered; ResolveMLeaderScale turns it into 1 when read.
        settings.MLeaderScale = scale;
        // Đẩy undo để Ctrl+Z khôi phục hệ số cũ; cả undo lẫn redo đều vẽ lại.
        ctx.Undo.Push(new LambdaUndo(
            "MLEADERSCALE",
            () => { settings.MLeaderScale = before; ctx.Redraw(); },
            () => { settings.MLeaderScale = scale; ctx.Redraw(); }));
        ctx.Msg($"MLEADERSCALE: {FormatMLeaderScale(scale)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Trả hệ số scale hiệu lực: giá trị không dương dùng
    /// <see cref="DefaultMLeaderScale"/>.</summary>
    public static double ResolveMLeaderScale(DraftingSettings settings) =>
        settings.MLeaderScale > 0 ? settings.MLeaderScale : DefaultMLeaderScale;

    /// <summary>Phân tích thành số thật; false nếu không phải một số >= 0.</summary>
    public static bool TryParseMLeaderScale(string input, out double scale)
    {
        scale = 0;
        // Invariant culture is tried first, so "1.5" always reads as 1.5; a comma decimal such as
        // "1,5" only parses under the current culture.
        if (!double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out scale)
            && !double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out scale))
            return false;
        // 0 là hợp lệ; loại trừ NaN và vô cực.
        return scale >= 0 && !double.IsNaN(scale) && !double.IsInfinity(scale);
    }

    /// <summary>
    /// Invariant output with up to 4 decimals: 0.12345 shows as "0.1235".
    /// </summary>
    public static string FormatMLeaderScale(double scale) =>
        scale.ToString("0.####", CultureInfo.InvariantCulture);
}
