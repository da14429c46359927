using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v0.6.8 OsMode command consumer. v0.6.8.2: OsMode is an integer bit
/// mask (0–16383); a valid entry replaces the stored value.
/// </summary>
public sealed class OsModeCommand : CadCommandBase
{
    public override string Name => "OSMODE";

    public override void Start(CommandContext ctx)
    {
        // OsModeCommand is an integer-input mode command. Empty Enter shows
        // the current numeric value without changing drawing state.
        int current = ctx.Settings.OsMode;
        Prompt = "OSMODE (0–16383, bit flags: 1=End, 2=Mid, 4=Cen, 8=Node, 16=Quad, 32=Int, 64=Ins, 128=Per, 256=Tan, 512=Nea, 1024=GCenter, 2048=AppInt, 4096=Ext, 8192=Par):";
        ctx.Msg("OSMODE hiện tại: " + FormatOsMode(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return CommandResult.Continue;
        }

        // Invariant culture is tried first, then the current culture through the default overload.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) &&
            !int.TryParse(trimmed, out parsed))
        {
            ctx.Msg("OSMODE: nhập số nguyên (0–16383).");
            return CommandResult.Continue;
        }

        // 16383 is the sum of the fourteen flag bits 1..8192 listed in the prompt, so every
        // combination of them is accepted.
        if (!IsValidOsMode(parsed))
        {
            ctx.Msg("OSMODE: giá trị phải từ 0 đến 16383.");
            return CommandResult.Continue;
        }

        // A valid entry replaces the whole mask; it is not merged with the existing bits.
        ctx.Settings.OsMode = parsed;
        ctx.Msg("OSMODE: " + FormatOsMode(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // OsModeCommand has no implicit point behavior. Empty Enter just
        // reports the current value via Start, then completes.
        return CommandResult.Completed;
    }

    public static bool IsValidOsMode(int osMode)
    {
        // v0.6.8.7: accept any bit-mask from 0 (off) to 16383 (all flags).
        return osMode >= 0 && osMode <= 16383;
    }

    public static string FormatOsMode(int osMode)
    {
        return osMode switch
        {
            0 => "0 (off)",
            4133 => "4133 (End + Cen + Int + Ext — mặc định)",
            63 => "63 (End + Mid + Cen + Node + Quad + Int)",
            16383 => "16383 (all flags)",
            _ => osMode.ToString(CultureInfo.InvariantCulture)
        };
    }
}
