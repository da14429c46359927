using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TREEDEPTH</c> command — record the <c>TREEDEPTH</c> setting
/// (depth of the spatial index tree).
///
/// <para><b>Observable behaviour:</b></para>
/// <list type="bullet">
/// <item><c>TREEDEPTH</c> (no arg) → prompt hint and report the current stored value;</item>
/// <item><c>TREEDEPTH &lt;n&gt;</c> with <c>n</c> &ne; 0 and
///   |n| ≤ 30201 → record in <see cref="DraftingSettings.TreeDepth"/>
///   preserving sign;</item>
/// <item>Enter at the prompt → complete without changing state;</item>
/// <item>Any other value (|n| &gt; 30201, zero or not an integer) →
///   Continue (stay at prompt) without changing state.</item>
/// </list>
/// </summary>
public sealed class TreeDepthCommand : CadCommandBase
{
    /// <summary>Canonical command name.</summary>
    public override string Name => "TREEDEPTH";

    /// <summary>
    /// Maximum absolute value of <c>TREEDEPTH</c> (30201).
    /// </summary>
    public const int MaxAbsValue = 30201;

    /// <summary>
    /// Print the prompt; report the current TREEDEPTH setting.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        // The raw stored value is shown without a range check or default, unlike the count
        // commands, so whatever was stored is printed as is.
        int current = ctx.Settings.TreeDepth;
        Prompt = "TREEDEPTH (độ sâu spatial index tree, ≠ 0, |value| ≤ 30201):";
        ctx.Msg("TREEDEPTH hiện tại: " + FormatTreeDepth(current));
    }

    /// <summary>
    /// Parse a signed integer; = 0 or |n| &gt; 30201 → Continue
    /// (stay at prompt). Otherwise record
    /// <see cref="DraftingSettings.TreeDepth"/> preserving sign.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Whitespace-only text keeps the prompt open here. Only OnEnter completes without a value,
        // unlike the other commands, which treat blank text as Enter.
        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return CommandResult.Continue;
        }

        // The invariant culture is tried first, then the current culture. For example, "-5" parses
        // to -5 and is stored with its sign.
        if (!int.TryParse(trimmed, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int v)
            && !int.TryParse(trimmed, out v))
        {
            ctx.Msg("TREEDEPTH: nhập số nguyên (≠ 0, |value| ≤ 30201).");
            return CommandResult.Continue;
        }

        // Zero fails even though it is within the magnitude limit. For example, 30201 and -30201
        // pass, while 30202 fails.
        if (!IsValidTreeDepth(v))
        {
            ctx.Msg("TREEDEPTH: giá trị phải ≠ 0 và |value| ≤ 30201.");
            return CommandResult.Continue;
        }

        // The setting is stored before the message and redraw, so the redraw sees the new depth.
        ctx.Settings.TreeDepth = v;
        ctx.Msg("TREEDEPTH: " + FormatTreeDepth(v));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Empty Enter completes the command without changing state —
    /// returns <see cref="CommandResult.Completed"/>.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    /// <summary>
    /// True iff the supplied integer is a valid <c>TREEDEPTH</c>:
    /// |<paramref name="treeDepth"/>| &le; 30201 and not 0.
    /// </summary>
    public static bool IsValidTreeDepth(int treeDepth) =>
        treeDepth != 0 && Math.Abs(treeDepth) <= MaxAbsValue;

    /// <summary>
    /// Invariant decimal format used in the status messages.
    /// </summary>
    public static string FormatTreeDepth(int treeDepth) =>
        treeDepth.ToString(CultureInfo.InvariantCulture);
}
