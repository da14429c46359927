/*
 * Switches the thumbnail-on-save flag between 0 and 1 by keyword or digit. OnText parses with
 * TryParseInput and applies the value through SetThumbSave, which writes ThumbSave, reports and
 * redraws. Blank text keeps waiting, and Enter ends without changes.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// THUMBSAVE — bật/tắt tự động lưu ảnh thumbnail khi lưu bản vẽ.
/// <c>0</c> = OFF, <c>1</c> = ON.
///
/// <para>
/// Nhận ON/OFF/TOGGLE hoặc 1/0; Enter trống kết thúc lệnh không đổi gì. Ghi nhận
/// <see cref="DraftingSettings.ThumbSave"/>.
/// </para>
/// </summary>
public sealed class ThumbSaveCommand : CadCommandBase
{
    public override string Name => "THUMBSAVE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "THUMBSAVE [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg("THUMBSAVE hiện tại: " + FormatThumbSave(ctx.Settings.ThumbSave));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = text.Trim();
        if (t.Length == 0) return CommandResult.Continue;

        if (!TryParseInput(t, ctx.Settings.ThumbSave, out int next)) {
            ctx.Msg("THUMBSAVE: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }
        return SetThumbSave(next, ctx);
    }

    public static CommandResult SetThumbSave(int thumbSave, CommandContext ctx)
    {
        // There is no range check here: any int given is stored, and FormatThumbSave shows every
        // value other than 1 as OFF.
        ctx.Settings.ThumbSave = thumbSave;
        ctx.Msg("THUMBSAVE: " + FormatThumbSave(thumbSave));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, int current, out int thumbSave)
    {
        thumbSave = current;
        if (input.Length == 0) return false;

        // Only the exact digits count. OnText trims " 1" first, but "01" is rejected.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1") {
            thumbSave = 1;
            return true;
        }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0") {
            thumbSave = 0;
            return true;
        }
        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase)) {
            // TOGGLE gives 0 only from 1; a current value of 0, or any other value such as 2,
            // gives 1.
            thumbSave = current == 1 ? 0 : 1;
            return true;
        }

        return false;
    }

    public static string FormatThumbSave(int thumbSave) => thumbSave == 1 ? "ON" : "OFF";

    public static bool IsValidThumbSave(int thumbSave) => thumbSave is 0 or 1;

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
