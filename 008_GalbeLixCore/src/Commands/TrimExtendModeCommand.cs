/*
 * Handles the TRIMEXTENDMODE setting stored in ctx.Settings.TrimExtendMode. Start prompts with the
 * current value. OnText parses the reply with TryParse and hands a recognised mode to Set, which
 * stores it, echoes it and completes. A blank reply completes with no change, and an unrecognised
 * one keeps the command waiting.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TRIMEXTENDMODE — system variable. 0 = Standard, 1 = Quick.
/// Lưu vào <see cref="DraftingSettings.TrimExtendMode"/>.
/// </summary>
public sealed class TrimExtendModeCommand : CadCommandBase
{
    public override string Name => "TRIMEXTENDMODE";

    public override void Start(CommandContext ctx)
    {
        Prompt = $"TRIMEXTENDMODE [0=Standard/1=Quick] <{ctx.Settings.TrimExtendMode}>:";
        ctx.Msg("TRIMEXTENDMODE hiện tại: " + Format(ctx.Settings.TrimExtendMode));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var arg = (text ?? "").Trim();
        // Blank input goes to OnEnter, which ends the command and leaves the setting as it was.
        if (arg.Length == 0) return OnEnter(ctx);
        if (!TryParse(arg, out var mode))
        {
            ctx.Msg("TRIMEXTENDMODE: dùng 0 / STANDARD hoặc 1 / QUICK.");
            return CommandResult.Continue;
        }
        return Set(mode, ctx);
    }

    public static CommandResult Set(int mode, CommandContext ctx)
    {
        ctx.Settings.TrimExtendMode = mode;
        ctx.Msg("TRIMEXTENDMODE: " + Format(mode));
        return CommandResult.Completed;
    }

    public static bool TryParse(string input, out int mode)
    {
        // On a false return, mode still holds 1, so callers should read it only when the result is
        // true.
        mode = 1;
        if (string.IsNullOrEmpty(input)) return false;
        if (input == "0" || input.Equals("S", System.StringComparison.OrdinalIgnoreCase)
            || input.Equals("STANDARD", System.StringComparison.OrdinalIgnoreCase)) { mode = 0; return true; }
        if (input == "1" || input.Equals("Q", System.StringComparison.OrdinalIgnoreCase)
            || input.Equals("QUICK", System.StringComparison.OrdinalIgnoreCase)) { mode = 1; return true; }
        return false;
    }

    /// <summary>
    /// Only 0 reads as Standard; every other value, including out-of-range ones, prints as Quick.
    /// </summary>
    public static string Format(int mode) => mode == 0 ? "Standard" : "Quick";

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
