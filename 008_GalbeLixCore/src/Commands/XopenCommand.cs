/*
 * Opens the file behind an xref. Start acts at once when exactly one entity is selected and it is
 * a CadXref. Otherwise it prompts, and each picked point goes through TryPickXref until a CadXref
 * is hit. ApplyXopen resolves the stored path against the document's GocGiaiThamChieu and passes
 * it to the host's OpenDocument callback when one is set.
 */
using System.IO;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>XOPEN — mở file reference gốc của xref (preselect + pick).</summary>
public sealed class XopenCommand : CadCommandBase
{
    public override string Name => "XOPEN";

    public override void Start(CommandContext ctx)
    {
        // With a preselected xref no prompt is set, and OnEnter later completes as long as that
        // single selection remains.
        var pre = GetPreselectedXref(ctx.Document);
        if (pre != null)
        {
            ctx.Msg("XOPEN — mở file xref");
            ApplyXopen(ctx, pre);
            return;
        }
        Prompt = "Chọn xref:";
        ctx.Msg("XOPEN — mở file xref");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var xref = TryPickXref(point, ctx, out _);
        if (xref == null)
            return CommandResult.Continue;
        return ApplyXopen(ctx, xref);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (GetPreselectedXref(ctx.Document) != null)
            return CommandResult.Completed;
        ctx.Msg("XOPEN: cần chọn CadXref.");
        return CommandResult.Cancelled;
    }

    public static CadXref? GetPreselectedXref(ProjectDocument doc)
    {
        var selected = doc.SelectedEntities().ToList();
        if (selected.Count != 1) return null;
        return selected[0] as CadXref;
    }

    public static CadXref? TryPickXref(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance is 8 times ctx.Camera.Scale. A hit on any other entity type sets
        // rejected and returns null, so picking continues.
        double tol = ctx.Camera.Scale * 8.0;
        var picked = SelectionService.PickEntity(
            ctx.Document, point, tol, ctx.Settings,
            false, false, false);
        if (picked is null) return null;
        if (picked is CadXref xref) return xref;
        ctx.Msg("XOPEN: chọn CadXref.");
        rejected = true;
        return null;
    }

    public static CommandResult ApplyXopen(CommandContext ctx, CadXref xref)
    {
        // A missing path still returns Completed, ending the command after the message instead of
        // asking for another pick.
        if (string.IsNullOrWhiteSpace(xref.Path))
        {
            ctx.Msg("XOPEN: xref không có đường dẫn.");
            return CommandResult.Completed;
        }

        string resolved = xref.ResolvedPath(ctx.Document.GocGiaiThamChieu);
        if (string.IsNullOrWhiteSpace(resolved))
        {
            ctx.Msg("XOPEN: xref không có đường dẫn.");
            return CommandResult.Completed;
        }

        // OpenDocument is optional; without it the resolved path is only reported.
        if (ctx.OpenDocument != null)
        {
            ctx.OpenDocument(resolved);
            ctx.Msg($"XOPEN: {resolved}");
        }
        else
            ctx.Msg($"XOPEN: {resolved} (App chưa wire OpenDocument)");

        return CommandResult.Completed;
    }
}
