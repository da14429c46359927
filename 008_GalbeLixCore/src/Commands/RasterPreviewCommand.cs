using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command RASTERPREVIEW (toggle hiển thị thumbnail approximate cho raster overlay).
/// Cú pháp: RASTERPREVIEW. Prompt trả về ON/OFF/TOGGLE/1/0.
///
/// Chế độ:
///  - ON (1): viewport hiển thị cả raster thật + thumbnail approximate.
///  - OFF (0): chỉ raster thật.
///  - TOGGLE: đổi trạng thái hiện tại.
/// </summary>
public sealed class RasterPreviewCommand : CadCommandBase
{
    /// <summary>
    /// Only an exact "1" counts as ON when displayed; any other stored value, including
    /// out-of-range ones, shows as OFF and TOGGLE turns it into 1.
    /// </summary>
    public override string Name => "RASTERPREVIEW";

    public override void Start(CommandContext ctx)
    {
        Prompt = "RASTERPREVIEW [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg($"RASTERPREVIEW hiện tại: {FormatRasterPreview(ctx.Settings.RasterPreview)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Whitespace-only input keeps the prompt open instead of applying the <ON> default shown
        // in the prompt.
        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return CommandResult.Continue;
        }
        // The current value is passed in so TOGGLE can flip it; on failure the out value stays
        // equal to current.
        if (!TryParseInput(trimmed, ctx.Settings.RasterPreview, out int newVal))
        {
            ctx.Msg("RASTERPREVIEW: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }
        return SetRasterPreview(newVal, ctx);
    }

    /// <summary>Set RasterPreview trực tiếp (dùng cho test + Toggle button).</summary>
    public static CommandResult SetRasterPreview(int rasterPreview, CommandContext ctx)
    {
        // The value is stored without going through IsValidRasterPreview, so callers passing other
        // integers store them as given.
        ctx.Settings.RasterPreview = rasterPreview;
        ctx.Msg($"RASTERPREVIEW: {FormatRasterPreview(rasterPreview)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Parse input ON/OFF/TOGGLE/1/0. Return false khi input không hợp lệ.</summary>
    public static bool TryParseInput(string input, int current, out int rasterPreview)
    {
        rasterPreview = current;
        if (input.Length == 0)
        {
            return false;
        }
        // Names match case-insensitively but digits must be exact, so " 1" trimmed works while
        // "01" or "+1" is rejected.
        if (input.Equals("ON", System.StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            rasterPreview = 1;
            return true;
        }
        if (input.Equals("OFF", System.StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            rasterPreview = 0;
            return true;
        }
        if (input.Equals("TOGGLE", System.StringComparison.OrdinalIgnoreCase))
        {
            // Any current value other than 1 toggles to 1, e.g. a stored 5 becomes ON rather than
            // OFF.
            rasterPreview = current == 1 ? 0 : 1;
            return true;
        }
        return false;
    }

    /// <summary>Format hiển thị trạng thái RasterPreview (1=ON, 0=OFF).</summary>
    public static string FormatRasterPreview(int rasterPreview) => rasterPreview == 1 ? "ON" : "OFF";

    /// <summary>Validate giá trị RasterPreview: chỉ nhận 0/1 (OFF/ON).</summary>
    public static bool IsValidRasterPreview(int rasterPreview) => rasterPreview >= 0 && rasterPreview <= 1;

    /// <summary>
    /// A bare Enter ends the command without changing the setting.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
