using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh làm việc trên tập chọn (ERASE, EXPLODE, REGION): có chọn sẵn thì làm ngay rồi nhả lệnh; không thì chọn
/// (pick / cửa sổ qua <see cref="ImpliedSelect"/>) rồi Enter.
/// </summary>
public abstract class SelectionActionCommandBase : CadCommandBase
{
    private Vec2? _boxStart;

    public override bool ChonQuaImpliedSelect => true;

    protected abstract string SelectPrompt { get; }

    /// <summary>Làm việc trên các đối tượng đã chọn.</summary>
    protected abstract CommandResult ApDung(CommandContext ctx, IReadOnlyList<Entity> vat);

    public override void Start(CommandContext ctx)
    {
        var chonTruoc = ctx.Document.SelectedEntities().ToList();
        if (chonTruoc.Count > 0)
        {
            ApDung(ctx, chonTruoc);
            ctx.Commands?.ReleaseActive();
            return;
        }
        ExpectsSelection = true;
        Prompt = SelectPrompt;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        => ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled)
            return CommandResult.Cancelled;
        return ApDung(ctx, ctx.Document.SelectedEntities().ToList());
    }
}
