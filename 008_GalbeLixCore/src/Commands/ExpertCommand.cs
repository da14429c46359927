/*
 * Reads and sets the EXPERT level in DraftingSettings, accepting integers 0 to 5 typed at the
 * prompt and redrawing after a change; Enter ends the command without changing anything.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command EXPERT — 0–5; UI-emu "ẩn prompt" lệnh tương lai (Core có guard, không thực thi).
/// </summary>
public sealed class ExpertCommand : CadCommandBase
{
    public override string Name => "EXPERT";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.Expert;
        Prompt = "EXPERT (0–5, mức ẩn nhắc/cảnh báo):";
        ctx.Msg("EXPERT hiện tại: " + FormatExpert(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank text returns Continue, so the prompt stays open, unlike Enter, which completes.
        var raw = text.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return CommandResult.Continue;
        }

        // Tries the invariant culture first, then the current culture. An integer outside 0–5,
        // such as 6, parses here but is rejected below.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            && !int.TryParse(raw, out n))
        {
            ctx.Msg("EXPERT: nhập số nguyên (0–5).");
            return CommandResult.Continue;
        }

        if (!IsValidExpert(n))
        {
            ctx.Msg("EXPERT: giá trị phải từ 0 đến 5.");
            return CommandResult.Continue;
        }

        ctx.Settings.Expert = n;
        ctx.Msg("EXPERT: " + FormatExpert(n));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidExpert(int expert) => expert >= 0 && expert <= 5;

    /// <summary>
    /// Only 0 and 5 get a label; out-of-range values fall through to plain digits.
    /// </summary>
    public static string FormatExpert(int expert) => expert switch
    {
        0 => "0 (all prompts)",
        1 => "1",
        2 => "2",
        3 => "3",
        4 => "4",
        5 => "5 (maximum)",
        _ => expert.ToString(CultureInfo.InvariantCulture),
    };
}
