/*
 * Blocks the calling thread for a typed number of milliseconds and then echoes the duration it
 * actually waited. OnText rejects blank, non-integer or negative text with a message. Valid input
 * goes to Apply, which clamps it to at most MaxMilliseconds, sleeps and reports. Pressing Enter
 * with no input cancels instead of waiting.
 */
using System;
using System.Globalization;
using System.Threading;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DELAY command (ported from BricsCAD LISP <c>delay</c>).
/// Prompt: DELAY then integer milliseconds (≥ 0); pauses that many ms (at most 60 s), then echoes.
/// </summary>
public sealed class DelayCommand : CadCommandBase
{
    /// <summary>
    /// Upper bound of 60 000 ms, one minute, applied by ClampMilliseconds.
    /// </summary>
    public const int MaxMilliseconds = 60_000;

    public override string Name => "DELAY";

    public override void Start(CommandContext ctx)
    {
        Prompt = "DELAY — số mili giây (≥ 0):";
        ctx.Msg("DELAY: nhập số mili giây tạm dừng (≥ 0).");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("DELAY: đã hủy.");
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            ctx.Msg("DELAY: cần số mili giây (≥ 0).");
            return CommandResult.Continue;
        }

        if (!TryParseMilliseconds(input, out int ms))
        {
            ctx.Msg("DELAY: cần số nguyên ≥ 0 (mili giây).");
            return CommandResult.Continue;
        }

        return Apply(ms, ctx);
    }

    public static CommandResult Apply(int milliseconds, CommandContext ctx)
    {
        // Clamping happens here rather than during parsing, so 90000 is accepted, becomes a 60000
        // ms wait and is echoed as "DELAY: 60000 ms".
        int clamped = ClampMilliseconds(milliseconds);
        SleepMilliseconds(clamped);
        ctx.Msg($"DELAY: {clamped} ms");
        return CommandResult.Completed;
    }

    public static bool TryParseMilliseconds(string input, out int milliseconds)
    {
        milliseconds = 0;
        string trimmed = (input ?? "").Trim();
        if (trimmed.Length == 0)
            return false;

        if (!int.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int count)
            && !int.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out count))
            return false;

        // Negative numbers parse but are refused here, so OnText never passes a negative value to
        // Apply.
        if (count < 0)
            return false;

        milliseconds = count;
        return true;
    }

    public static int ClampMilliseconds(int milliseconds)
    {
        // Direct callers of Apply can still pass a negative value; it becomes 0, which means no
        // sleep.
        if (milliseconds < 0)
            return 0;
        return Math.Min(milliseconds, MaxMilliseconds);
    }

    public static void SleepMilliseconds(int milliseconds)
    {
        // Zero returns without calling Thread.Sleep.
        if (milliseconds <= 0)
            return;

        Thread.Sleep(milliseconds);
    }
}
