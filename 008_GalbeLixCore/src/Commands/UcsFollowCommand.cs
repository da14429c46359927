/*
 * Reads and sets the UCSFOLLOW setting. Start shows the current value, typed text is parsed as an
 * integer and stored only if it is 0 or 1, and Enter finishes without changing anything.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>UCSFOLLOW</c> — tự zoom khi thay đổi UCS.
/// Giá trị: <c>0</c> = off, <c>1</c> = on.
/// </summary>
public sealed class UcsFollowCommand : CadCommandBase
{
    public override string Name => "UCSFOLLOW";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.UcsFollow;
        Prompt = "UCSFOLLOW (0=off, 1=on):";
        ctx.Msg($"UCSFOLLOW hiện tại: {FormatUcsFollow(cur)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var s = text.Trim();
        // Blank text keeps the prompt open; only OnEnter ends the command without a change.
        if (string.IsNullOrEmpty(s)) return CommandResult.Continue;

        // Tries invariant integer parsing first, then the current culture. An unparsable or
        // out-of-range value keeps the prompt open.
        if (!int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var val)
            && !int.TryParse(s, out val))
        {
            ctx.Msg("UCSFOLLOW: nhập số nguyên (0 hoặc 1).");
            return CommandResult.Continue;
        }

        if (!IsValidUcsFollow(val))
        {
            ctx.Msg("UCSFOLLOW: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.UcsFollow = val;
        ctx.Msg($"UCSFOLLOW: {FormatUcsFollow(val)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidUcsFollow(int ucsFollow) => ucsFollow is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 are shown as the bare number.
    /// </summary>
    public static string FormatUcsFollow(int ucsFollow) => ucsFollow switch
    {
        0 => "0 (off)",
        1 => "1 (on, auto zoom on UCS change)",
        _ => ucsFollow.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
