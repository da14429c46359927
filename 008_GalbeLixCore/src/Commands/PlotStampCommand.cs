using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTSTAMP — đóng dấu văn bản trên hình khi in.
/// </summary>
public sealed class PlotStampCommand : CadCommandBase
{
    /// <summary>
    /// The command name used in prompts and messages.
    /// </summary>
    public override string Name => "PLOTSTAMP";

    public override void Start(CommandContext ctx)
    {
        Prompt = "PLOTSTAMP [ON/OFF/TOGGLE] hoặc nhập template:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Surrounding spaces are removed before matching keywords, and before storing the text as
        // a template.
        var trimmed = text.Trim();
        // Blank input keeps the command open here, unlike OnEnter, which completes.
        if (trimmed.Length == 0) return CommandResult.Continue;
        // On/off keywords are checked before templates. A template that is exactly ON, OFF,
        // TOGGLE, 1 or 0 can therefore never be stored.
        if (TryParseOnOff(trimmed, ctx.Settings.PlotStampOn, out var on))
            return SetPlotStampOn(on, ctx);
        return SetPlotStampText(trimmed, ctx);
    }

    public static CommandResult SetPlotStampOn(bool on, CommandContext ctx)
    {
        // Only the flag changes; the template text is kept as it was.
        ctx.Settings.PlotStampOn = on;
        ctx.Msg(FormatStatus(ctx.Settings));
        // PlotStampOn ảnh hưởng trực tiếp lên bản in/xuất — phải vẽ lại.
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đặt mẫu nhãn ngày giờ.
    ///
    /// Không tự đặt PlotStampOn=true — ai muốn nhãn xuất hiện bật thêm ON riêng.
    /// </summary>
    public static CommandResult SetPlotStampText(string template, CommandContext ctx)
    {
        // The template is stored as typed after trimming, with no validation of its contents.
        ctx.Settings.PlotStampText = template;
        ctx.Msg($"PLOTSTAMP text: \"{template}\"");
        return CommandResult.Completed;
    }

    public static bool TryParseOnOff(string input, bool current, out bool on)
    {
        // On every non-match the current state comes back unchanged.
        on = current;
        if (input.Length == 0) return false;
        // The words are case-insensitive; "1" and "0" must match exactly.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            on = true;
            return true;
        }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            on = false;
            return true;
        }
        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            // TOGGLE is relative to the value passed in, so two toggles give back the starting
            // state.
            on = !current;
            return true;
        }
        return false;
    }

    /// <summary>Hiển thị trạng thái dạng ON/OFF.</summary>
    public static string FormatPlotStampOn(bool on)
        => on ? "ON" : "OFF";

    /// <summary>Trạng thái hiện tại — hiển thị ON/OFF thay vì TRUE/FALSE.</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PLOTSTAMP: {FormatPlotStampOn(settings.PlotStampOn)} — \"{settings.PlotStampText}\"";

    /// <summary>
    /// Enter — giữ nguyên giá trị đang có, không đổi gì.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;
}
