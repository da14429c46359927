using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BLIPMODE — bật, tắt, hoặc đảo chế độ vẽ dấu tạm thời; lệnh chỉ đổi cờ trong thiết lập rồi vẽ lại.
/// </summary>
public sealed class BlipModeCommand : CadCommandBase
{
    public override string Name => "BLIPMODE";

    public override void Start(CommandContext ctx)
    {
        bool current = ctx.Settings.BlipMode;
        Prompt = "BLIPMODE [ON/OFF/TOGGLE]:";
        ctx.Msg("BLIPMODE hiện tại: " + FormatBlipMode(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Empty text leaves the command running; only Enter ends it without a change.
        if (input.Length == 0)
        {
            // Chuỗi rỗng: giữ nguyên chế độ, không đảo.
            return CommandResult.Continue;
        }

        if (!TryParseInput(input, out var requested))
        {
            ctx.Msg("BLIPMODE: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        // A null value means TOGGLE, resolved here against the current setting.
        return SetBlipMode(requested is { } value ? value : !ctx.Settings.BlipMode, ctx);
    }

    public static CommandResult SetBlipMode(bool blipMode, CommandContext ctx)
    {
        ctx.Settings.BlipMode = blipMode;
        ctx.Msg("BLIPMODE: " + FormatBlipMode(blipMode));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// ON/OFF/TOGGLE/1/0, không phân biệt hoa thường.
    /// Với TOGGLE trả <see langword="true"/> và để <paramref name="value"/> là <see langword="null"/>, vì giá trị
    /// đích chỉ xác định được khi áp dụng lên trạng thái hiện hành.
    /// </summary>
    public static bool TryParseInput(string input, out bool? value)
    {
        value = null;
        if (input.Length == 0)
        {
            return false;
        }

        // Only the digits are compared exactly; the words ignore case.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            value = true;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            value = false;
            return true;
        }

        return input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase);
    }

    public static string FormatBlipMode(bool blipMode) => blipMode ? "ON" : "OFF";

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
