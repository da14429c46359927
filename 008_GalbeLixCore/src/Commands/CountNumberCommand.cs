/*
 * Prints the COUNTNUMBER total that COUNT stores in settings, marked read-only, then releases the
 * active command, since there is nothing to enter.
 */
namespace GalbeLix.Core.Commands;

/// <summary>COUNTNUMBER: biến hệ thống, chỉ đọc — COUNT điền.</summary>
public sealed class CountNumberCommand : CadCommandBase
{
    public override string Name => "COUNTNUMBER";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("COUNTNUMBER = " + ctx.Settings.CountNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (chỉ đọc)");
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
