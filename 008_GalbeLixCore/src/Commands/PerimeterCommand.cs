using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PERIMETER: biến chỉ đọc — chu vi mà AREA tính gần nhất (<see cref="DraftingSettings.PerimeterValue"/>).</summary>
public sealed class PerimeterCommand : CadCommandBase
{
    public override string Name => "PERIMETER";

    public override void Start(CommandContext ctx)
    {
        ctx.Settings.PerimeterLastRun = true;
        ctx.Msg($"PERIMETER = {LuprecCommand.DinhDangDoDai(ctx.Settings.PerimeterValue, ctx.Settings)}{UnitFormatter.LengthSuffix(ctx.Settings)} (chỉ đọc — đo bằng AREA).");
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
