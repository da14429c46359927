using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// XBIND — binds an attached xref into the current drawing as an ordinary named block:
/// the xref disappears and a block definition plus its insertion replace it.
/// </summary>
public sealed class XBindCommand : CadCommandBase
{
    public override string Name => "XBIND";

    public override void Start(CommandContext ctx)
    {
        // A single selected xref binds directly.
        if (GetPreselectedXref(ctx.Document) is { } xref)
        {
            BindXref(ctx, xref);
            return;
        }
        Prompt = "Chọn xref để bind:";
        ctx.Msg("XBIND — gắn xref thành khối nội bộ của bản vẽ: chọn xref.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // A rejected pick has already printed its message; either way the command waits for
        // another point.
        var xref = TryPickXref(point, ctx, out var rejected);
        if (xref == null) return CommandResult.Continue;
        return BindXref(ctx, xref);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("XBIND: cần chọn CadXref.");
        // Enter without a pick cancels instead of binding anything.
        return CommandResult.Cancelled;
    }

    /// <summary>The single pre-selected CadXref, or null.</summary>
    public static CadXref? GetPreselectedXref(ProjectDocument doc)
    {
        var picked = doc.SelectedEntities().OfType<CadXref>().ToList();
        // Zero or several selected xrefs fall back to picking, so a bind never has to choose.
        return picked.Count == 1 ? picked[0] : null;
    }

    /// <summary>
    /// Picks a CadXref at <paramref name="point"/>. A point on a non-xref entity sets
    /// <paramref name="rejected"/>; a miss returns null with <paramref name="rejected"/> false.
    /// </summary>
    public static CadXref? TryPickXref(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance is eight times the camera scale, so it follows the zoom level.
        var pickTol = ctx.Camera.Scale * 8.0;
        var picked = SelectionService.PickEntity(ctx.Document, point, pickTol, ctx.Settings);
        if (picked == null) return null;
        if (picked is CadXref xref) return xref;
        ctx.Msg("XBIND: chọn CadXref.");
        rejected = true;
        return null;
    }

    /// <summary>
    /// Block name for a bound xref: the file-name stem without the ".zalletia" segment,
    /// or "Xref" when nothing remains.
    /// </summary>
    public static string DeriveBlockName(CadXref xref)
    {
        var path = xref.Path.Trim().Trim('"');
        if (path.Length == 0) return "Xref";
        // "plan.zalletia.json" gives "plan": the extension goes first, then the ".zalletia" tail.
        var stem = Path.GetFileNameWithoutExtension(Path.GetFileName(path));
        if (stem.EndsWith(".zalletia", StringComparison.OrdinalIgnoreCase))
            stem = stem[..^".zalletia".Length];
        return stem.Length > 0 ? stem : "Xref";
    }

    /// <summary>
    /// Returns the existing block of that name, or registers an empty definition.
    /// </summary>
    public static BlockDefinition EnsureBlockStub(ProjectDocument doc, string blockName)
    {
        // An existing block of that name is reused as is, and its entities are never replaced.
        if (doc.Blocks.TryGetValue(blockName, out var existing)) return existing;
        var stub = new BlockDefinition
        {
            Name = blockName,
            Entities = new List<Entity>(),
        };
        doc.Blocks[blockName] = stub;
        return stub;
    }

    public static CommandResult BindXref(CommandContext ctx, CadXref xref)
    {
        var doc = ctx.Document;
        var construct = doc.ActiveConstruct;
        if (construct == null)
        {
            ctx.Msg("XBIND: không có construct active.");
            return CommandResult.Cancelled;
        }

        var blockName = DeriveBlockName(xref);
        // Whether the block existed is captured before EnsureBlockStub adds it, so undo knows
        // whether to restore or remove it.
        var hadBlock = doc.Blocks.TryGetValue(blockName, out var priorDef);
        var def = EnsureBlockStub(doc, blockName);
        var insert = new CadBlockReference
        {
            BlockName = blockName,
            Insertion = xref.Insertion,
            Scale = xref.Scale > 0 ? xref.Scale : 1.0,
            RotationRad = xref.RotationRad,
            LayerId = xref.LayerId,
            LevelId = xref.LevelId,
        };

        // A new definition takes the snapshot content, moved into the block's local
        // frame; xref layers are mapped to bound layers. Content-less xrefs keep the stub.
        var conLopMoi = new List<Layer>();
        // Content is copied only into a newly made definition; an existing block keeps its own
        // entities.
        if (!hadBlock && xref.HasContent)
        {
            var doiLop = new Dictionary<Guid, Guid>();
            foreach (var goc in xref.Content!)
            {
                // Copies are transformed, so the xref snapshot stays untouched for undo.
                var banSao = goc.CloneEntity();
                banSao.Transform(insert.VeHeToaDoKhoi);
                banSao.LayerId = LopSauGop(doc, banSao.LayerId, doiLop, conLopMoi);
                def.Entities.Add(banSao);
            }
        }

        // The xref is removed before the insert is added, and the spatial index is rebuilt after
        // both.
        doc.RemoveEntitiesIn(construct, new[] { xref }, true);
        construct.Entities.Add(insert);
        doc.InvalidateSpatialIndex();
        // The layer set returned here is re-added on undo and removed again on redo.
        var lopDaBo = LopThamChieu.DonLopMoCoi(doc);

        ctx.Undo.Push(new LambdaUndo("XBIND", undo: () =>
        {
            doc.RemoveEntitiesIn(construct, new[] { insert }, true);
            // Undo runs the steps in reverse: insert out, xref back, layers restored, then the
            // block restored or removed.
            doc.RestoreEntities(construct, new[] { xref });
            LopThamChieu.TraLai(doc, lopDaBo);
            foreach (var moi in conLopMoi)
                doc.Layers.Remove(moi);
            if (hadBlock && priorDef != null)
                doc.Blocks[blockName] = priorDef;
            else
                doc.Blocks.Remove(blockName);
            doc.InvalidateSpatialIndex();
            ctx.Redraw();
        }, redo: () =>
        {
            // Redo reinstalls the same definition object, including content copied at the first
            // bind.
            doc.Blocks[blockName] = def;
            doc.RemoveEntitiesIn(construct, new[] { xref }, true);
            construct.Entities.Add(insert);
            foreach (var moi in conLopMoi)
                if (!doc.Layers.Contains(moi)) doc.Layers.Add(moi);
            foreach (var (_, lop) in lopDaBo)
                doc.Layers.Remove(lop);
            doc.InvalidateSpatialIndex();
            ctx.Redraw();
        }));

        ctx.Msg(FormatBindMessage(blockName, xref.Path, hadBlock));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Layer for a bound content entity: an xref-dependent layer <c>xrname|layername</c>
    /// is mapped, consistently across the block, to <c>xrname$0$layername</c> (created
    /// when missing); any other layer is kept unchanged.
    /// </summary>
    private static Guid LopSauGop(
        ProjectDocument doc, Guid ma, Dictionary<Guid, Guid> doiLop, List<Layer> lopMoi)
    {
        // The map keeps each source layer mapped to one target across all entities of the block.
        if (doiLop.TryGetValue(ma, out var daAnh)) return daAnh;
        var nguon = doc.Layers.FirstOrDefault(l => l.Id == ma);
        if (!LopThamChieu.LaLopPhuThuoc(nguon))
        {
            doiLop[ma] = ma;
            return ma;
        }

        var viTri = nguon!.Name.IndexOf('|');
        // "site|walls" becomes "site$0$walls": the text before the first '|' is kept and the rest
        // follows "$0$".
        var tenGop = nguon.Name[..viTri] + "$0$" + nguon.Name[(viTri + 1)..];
        // An existing layer with that name, matched case-insensitively, is reused and not added to
        // the undo list.
        var lop = doc.Layers.FirstOrDefault(l => string.Equals(l.Name, tenGop, StringComparison.OrdinalIgnoreCase));
        if (lop == null)
        {
            lop = new Layer { Name = tenGop };
            LopThamChieu.ChepThuocTinh(nguon, lop);
            doc.Layers.Add(lop);
            // Only layers created here are recorded, so undo removes just these.
            lopMoi.Add(lop);
        }
        doiLop[ma] = lop.Id;
        return lop.Id;
    }

    public static string FormatBindMessage(string blockName, string xrefPath, bool blockExisted)
    {
        var name = string.IsNullOrEmpty(xrefPath) ? "(xref)" : Path.GetFileName(xrefPath);
        var blockNote = blockExisted ? "block có sẵn" : "block stub mới";
        return $"XBIND: '{name}' → block '{blockName}' ({blockNote}).";
    }
}
