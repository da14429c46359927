/*
 * Reports how many annotation-type entities ANNOUPDATE covers, and does so as soon as it starts
 * instead of waiting for input. Start runs Execute and then releases the command. Execute takes
 * its targets from the selection, or from every active entity when the selection has none. Its
 * only effects are a redraw and a message giving the count and the current annotation scale.
 */
using System.Globalization;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

public sealed class AnnoUpdateCommand : CadCommandBase
{
    public const double DefaultAnnotationScale = 1.0;

    public override string Name => "ANNOUPDATE";

    public override void Start(CommandContext ctx)
    {
        Execute(ctx);
        // The null-conditional skips the release when ctx.Commands is null.
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // ANNOUPDATE đã chạy ngay trong Start; Enter ở prompt không thực hiện lại.
        return CommandResult.Completed;
    }

    /// <summary>
    /// Text, attribute definitions, dimensions and leaders always match. A hatch matches only when
    /// its IsAnnotative flag is true.
    /// </summary>
    public static bool IsAnnotativeLikeEntity(Entity entity)
    {
        return entity is CadText
            or CadAttributeDef
            or CadDimension
            or CadLeader
            || entity is CadHatch { IsAnnotative: true };
    }

    /// <summary>
    /// If the selection contains no matching entity, the whole active set is used. For example,
    /// selecting only lines still targets every text and dimension in the drawing.
    /// </summary>
    public static IReadOnlyList<Entity> GetUpdateTargets(CommandContext ctx)
    {
        var selectedAnnotative = ctx.Document.SelectedEntities()
            .Where(IsAnnotativeLikeEntity)
            .ToList();

        if (selectedAnnotative.Count > 0)
            return selectedAnnotative;

        return ctx.Document.ActiveEntities
            .Where(IsAnnotativeLikeEntity)
            .ToList();
    }

    internal static void Execute(CommandContext ctx)
    {
        var targets = GetUpdateTargets(ctx);
        var scale = ctx.Settings.AnnotationScale;

        // The redraw runs before the empty check, so it happens even when nothing matches.
        ctx.Redraw();

        if (targets.Count == 0)
        {
            ctx.Msg("ANNOUPDATE: không có đối tượng annotative (annotation scale " + FormatAnnotationScale(scale) + ").");
            return;
        }

        ctx.Msg(
            $"ANNOUPDATE: đã cập nhật {targets.Count} đối tượng annotative (annotation scale {FormatAnnotationScale(scale)}).");
    }

    /// <summary>
    /// Shows up to four decimals with a dot: 0.5 gives "0.5", 1 gives "1", and 0.123456 gives
    /// "0.1235".
    /// </summary>
    public static string FormatAnnotationScale(double scale)
    {
        return scale.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
