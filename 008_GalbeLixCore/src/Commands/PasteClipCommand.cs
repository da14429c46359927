/*
 * Pastes either a system-clipboard image or the vector content held by ClipboardService at a point
 * the user picks. Start chooses the source. If the system source (BoNhoTamHeThong.Nguon) holds an
 * image that the internal clipboard does not already match, the image is written to a file and its
 * path is kept in _anhDan. Otherwise the vector content is used. OnPoint then attaches the image
 * at scale 1.0 through ImageAttachCommand, or calls ApplyPaste. ApplyPaste adds the moved clones
 * and one undo step for the whole batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>PASTECLIP</c> — dán tổ hợp vector từ <see cref="ClipboardService"/>.
/// Chèn tại điểm bạn chọn; ảnh trong bộ nhớ tạm hệ thống được ghi ra tệp rồi gắn.
/// </summary>
public sealed class PasteClipCommand : CadCommandBase
{
    public override string Name => "PASTECLIP";

    /// <summary>
    /// Path of the image file written by Start. When it is non-null, OnPoint attaches the image
    /// instead of pasting vectors.
    /// </summary>
    private string? _anhDan;

    public override void Start(CommandContext ctx)
    {
        // Reset so that an image path from an earlier Start is not attached again.
        _anhDan = null;
        var ks = BoNhoTamHeThong.Nguon;
        var clip = ClipboardService.Instance;
        // The image wins when the internal clipboard is empty, or when its recorded
        // SoThuTuHeThongLucChep differs from the source's current SoThuTu. If the two values are
        // equal, the vector copy is pasted instead.
        if (ks is not null && ks.CoAnh
            && (!clip.HasContent
                || clip.SoThuTuHeThongLucChep != ks.SoThuTu))
        {
            // If LuuAnh returns null, the command stops here with a message and sets no prompt.
            var thuMuc = ThuMucAnhDan(ctx.Document.FilePath);
            var duong = ks.LuuAnh(thuMuc);
            if (duong is null)
            {
                ctx.Msg("PASTECLIP: không ghi được ảnh từ bộ nhớ tạm ra tệp.");
                return;
            }

            _anhDan = duong;
            Prompt = "Chỉ điểm chèn:";
            ctx.Msg("PASTECLIP");
            return;
        }

        if (!clip.HasContent)
        {
            ctx.Msg("PASTECLIP: clipboard trống — dùng COPYBASE trước.");
            return;
        }

        Prompt = "Chỉ điểm chèn:";
        ctx.Msg("PASTECLIP");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Image branch: attach at the picked point at scale 1.0 and skip the vector paste.
        if (_anhDan is not null)
            return ImageAttachCommand.Attach(_anhDan, point, 1.0, ctx);

        return ApplyPaste(ctx, point);
    }

    /// <summary>Thư mục gắn cạnh bản vẽ khi ảnh chỉ có trong bộ nhớ.</summary>
    public static string ThuMucAnhDan(string? duongDanBanVe)
    {
        // For the drawing "C:\proj\plan.dwg" this returns "C:\proj\plan_anh". A bare "plan.dwg"
        // has an empty parent folder, so it falls through to the fallback below.
        if (!string.IsNullOrWhiteSpace(duongDanBanVe))
        {
            var cha = Path.GetDirectoryName(duongDanBanVe);
            if (!string.IsNullOrEmpty(cha))
            {
                return Path.Combine(
                    cha,
                    Path.GetFileNameWithoutExtension(duongDanBanVe) + "_anh");
            }
        }

        // Used for unsaved drawings: the folder "ZalleTia\anh-dan" under the roaming
        // application-data folder.
        return Path.Combine(
            System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.ApplicationData),
            "ZalleTia",
            "anh-dan");
    }

    /// <summary>Logic dán tại <paramref name="insertPoint"/>.</summary>
    public static CommandResult ApplyPaste(CommandContext ctx, Vec2 insertPoint)
    {
        var clip = ClipboardService.Instance;
        // A missing BasePoint counts as empty as well, because it is needed to compute the offset.
        if (!clip.HasContent || clip.BasePoint is not { } basePoint)
        {
            ctx.Msg("PASTECLIP: clipboard trống — dùng COPYBASE trước.");
            return CommandResult.Cancelled;
        }

        // Copy block definitions nếu chưa có trong doc
        foreach (var (name, def) in clip.BlockDefinitions)
        {
            // A block that already exists in the document keeps its own definition. Only names
            // that are missing are copied, each as an independent copy.
            if (!ctx.Document.Blocks.ContainsKey(name))
                ctx.Document.Blocks[name] = def.NhanBanDocLap();
        }

        // Translate deltas from base → insert
        var delta = insertPoint - basePoint;

        var newEntities = new List<Entity>();
        // Clones keep the clipboard reusable for later pastes. Each clone is moved by insertPoint
        // − basePoint: base (1,1) and insert (5,3) give (4,2).
        foreach (var src in Entity.CloneSet(clip.Entities))
        {
            src.Transform(p => p + delta);
            // In paper space, pasted entities are tied to the current layout. In model space the
            // link is cleared.
            src.PaperLayout = ctx.Document.DangOKhongGianGiay
                ? ctx.Document.CurrentLayoutName
                : null;
            ctx.Document.AddEntity(src);
            newEntities.Add(src);
        }

        // Undo removes these same instances and redo adds them back. The entities are already in
        // the document before the undo step is pushed.
        var capturedAdded = newEntities.ToList();
        ctx.Undo.Push(new LambdaUndo(
            "PASTECLIP",
            () =>
            {
                ctx.Document.RemoveEntities(capturedAdded, true);
                ctx.Redraw();
            },
            () =>
            {
                foreach (var e in capturedAdded)
                    ctx.Document.AddEntity(e);
                ctx.Redraw();
            }));

        ctx.Redraw();
        ctx.Msg($"PASTECLIP: +{capturedAdded.Count} đối tượng.");
        return CommandResult.Completed;
    }
}
