/*
 * Mirrors selected drawing objects across an axis given by two picked points, and can delete the
 * originals afterwards. The user picks objects (skipped when a selection already exists), then two
 * axis points, then answers the erase prompt. The _phase field decides what each input handler
 * does. OnPoint fills _a, _b and _sources, and OnText or OnEnter pass them to ApplyMirror.
 * ApplyMirror runs MirrorCore inside one undo group; MirrorCore clones and mirrors each object,
 * optionally removes the sources, and pushes one undo record. MirrorEntity picks a different path
 * for text, for block references with editable attributes, for hatches, and for all other
 * entities.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MIRROR — lấy đối xứng đối tượng qua trục 2 điểm.
///
/// Luồng (AutoCAD): chọn đối tượng → 2 điểm trục → hỏi "Erase source objects? [Yes/No]
/// &lt;N&gt;". MIRRTEXT=0: chữ/thuộc tính vẫn viết đúng chiều đọc, chỉ đổi
/// <b>vị trí</b> — khác reflect hình học toàn diện.
///
/// Hatch: phản chiếu biên; MIRRHATCH=1 thì phản chiếu cả góc mẫu.
/// </summary>
public sealed class MirrorCommand : CadCommandBase
{
    public override bool NhaTapChonSauKhiXong => true;
    public override bool ChonQuaImpliedSelect => true;

    public override string Name => "MIRROR";

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // The preview exists only while the second axis point is pending. A zero-length axis has
        // no direction, so nothing is drawn until the cursor leaves the first point.
        if (_phase != Phase.Axis2 || _a is not { } a) return Array.Empty<Entity>();
        var sources = ctx.Document.SelectedEntities().ToList();
        if (sources.Count == 0) return Array.Empty<Entity>();
        if (Vec2.Distance(a, cursor) < 1e-9) return Array.Empty<Entity>();

        var preview = new List<Entity>(sources.Count);
        foreach (var entity in sources)
        {
            var clone = entity.CloneEntity();
            // Clones are mirrored so the document stays untouched. MIRRTEXT and MIRRHATCH are
            // resolved the same way as in ApplyMirror, so the preview matches the final result.
            MirrorEntity(clone, a, cursor, ctx.Settings.MirrText, MirrhatchCommand.ResolveCount(ctx.Settings) == 1, ctx.Document);
            preview.Add(clone);
        }
        return preview;
    }

    private enum Phase
    {
        Select,
        Axis1,
        Axis2,
        ErasePrompt,
    }

    private Phase _phase = Phase.Axis1;

    public override void Start(CommandContext ctx)
    {
        // Clears axis points, window corner and sources from any earlier run so stale values
        // cannot reach this one.
        _a = _b = _boxStart = null;
        _sources = null;
        if (ImpliedSelect.HasSelection(ctx))
        {
            _phase = Phase.Axis1;
            Prompt = "Chỉ điểm 1 trên gương:";
        }
        else
        {
            _phase = Phase.Select;
            Prompt = "Chọn đối tượng:";
        }
        ctx.Msg("MIRROR");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The selection phase is handed to ImpliedSelect. It keeps the window corner in _boxStart
        // by reference and sets the rubber band through the callback.
        if (_phase == Phase.Select)
            return ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);

        switch (_phase)
        {
            case Phase.Axis1:
                _a = point;
                RubberBandFrom = point;
                _phase = Phase.Axis2;
                Prompt = "Chỉ điểm 2 trên gương:";
                return CommandResult.Continue;
            case Phase.Axis2:
                _b = point;
                // Sources are captured when the second point is picked. An empty selection cancels
                // here instead of reaching the prompt.
                _sources = ctx.Document.SelectedEntities().ToList();
                if (_sources.Count == 0)
                    return CommandResult.Cancelled;
                _phase = Phase.ErasePrompt;
                RubberBandFrom = null;
                Prompt = "Xóa đối tượng gốc? [Y/N] <N>:";
                return CommandResult.Continue;
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Typed text is ignored unless the erase prompt is active and both points and sources are
        // set.
        if (_phase != Phase.ErasePrompt || _a is null || _b is null || _sources is null)
            return CommandResult.Continue;

        var trimmed = text.Trim();
        // Empty input takes the default answer N and keeps the originals.
        if (string.IsNullOrEmpty(trimmed))
            return ApplyMirror(ctx, _sources, _a.Value, _b.Value, false);

        // Matching is case-insensitive. Any other answer prints a hint and leaves the prompt open.
        return trimmed.ToUpperInvariant() switch
        {
            "Y" or "YES" => ApplyMirror(ctx, _sources, _a.Value, _b.Value, true),
            "N" or "NO" => ApplyMirror(ctx, _sources, _a.Value, _b.Value, false),
            _ => ContinueErasePrompt(ctx),
        };
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter during selection finishes picking. The callback then moves to the first axis point
        // and clears the window corner and rubber band.
        if (_phase == Phase.Select)
            return ImpliedSelect.OnEnter(ctx, () =>
            {
                _phase = Phase.Axis1;
                _boxStart = null;
                RubberBandFrom = null;
                Prompt = "Chỉ điểm 1 trên gương:";
            });

        // Enter before both axis points exist cancels. At the prompt it means N.
        if (_phase != Phase.ErasePrompt || _a is null || _b is null || _sources is null)
            return CommandResult.Cancelled;
        return ApplyMirror(ctx, _sources, _a.Value, _b.Value, false);
    }

    private Vec2? _a, _b, _boxStart;
    private List<Entity>? _sources;

    private CommandResult ContinueErasePrompt(CommandContext ctx)
    {
        ctx.Msg("MIRROR: Y = xóa gốc, N = giữ gốc (Enter = N).");
        return CommandResult.Continue;
    }

    /// <summary>Phản chiếu điểm p qua trục axisStart→axisEnd.</summary>
    public static Vec2 MirrorPoint(Vec2 p, Vec2 axisStart, Vec2 axisEnd)
    {
        // Splits the offset from axisStart into a part along the axis and a part across it, then
        // flips the part across it. Example: axis (0,0)→(1,0), p=(2,3): proj=(2,0), perp=(0,3),
        // result (2,-3).
        var axis = (axisEnd - axisStart).Normalized();
        var v = p - axisStart;
        var proj = axis * Vec2.Dot(v, axis);
        var perp = v - proj;
        return axisStart + proj - perp;
    }

    public static void MirrorEntity(Entity entity, Vec2 axisStart, Vec2 axisEnd,
        bool mirrText = false, bool mirrHatch = false,
        ProjectDocument? doc = null)
    {
        // Text is checked first and always mirrored with the reading-direction flags enabled.
        // Block references take the attribute path only when a document is supplied and the block
        // has editable attributes.
        if (entity is CadText text)
        {
            MirrorCadText(text, axisStart, axisEnd, mirrText, true);
            return;
        }

        if (entity is CadBlockReference block &&
            doc != null &&
            ThuocTinhBanChen.CoThuocTinhSuaDuoc(doc, block))
        {
            // The pre-mirror copy is kept because attribute positions must be rebuilt from the
            // insertion as it was before the transform.
            var truoc = (CadBlockReference)block.CloneEntity();
            block.Transform(p => MirrorPoint(p, axisStart, axisEnd));
            DatLaiThuocTinhSauGuong(doc, truoc, block, axisStart, axisEnd, mirrText);
            return;
        }

        if (entity is CadHatch hatch)
        {
            hatch.Transform(p => MirrorPoint(p, axisStart, axisEnd));
            if (mirrHatch)
            {
                // A direction at θ reflected across an axis at α becomes 2α−θ. Example: axis 45°,
                // pattern 0° becomes 90°.
                var d = axisEnd - axisStart;
                var axisDeg = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;
                hatch.PatternAngleDeg = NormalizeAngleDeg(2.0 * axisDeg - hatch.PatternAngleDeg);
            }
            return;
        }

        entity.Transform(p => MirrorPoint(p, axisStart, axisEnd));
    }

    /// <summary>
    /// Reflect chữ qua trục theo MIRRTEXT: false → giữ chiều đọc, chỉ đổi vị trí (tâm hộp chữ được
    /// phản chiếu); true → phản chiếu điểm đặt và góc, kèm datCoVietNguoc thì đổi cờ TextMirror và
    /// cân lại Justify/VerticalJustify tương ứng.
    /// </summary>
    public static void MirrorCadText(CadText text, Vec2 axisStart, Vec2 axisEnd, bool mirrText,
        bool datCoVietNguoc = false)
    {
        var d = axisEnd - axisStart;
        var axisDeg = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI;
        // Example: vertical axis (90°) and rotation 0° give 180°; horizontal axis (0°) and
        // rotation 30° give 330°.
        var mirroredRot = NormalizeAngleDeg(2.0 * axisDeg - text.RotationDeg);

        if (mirrText)
        {
            text.Position = MirrorPoint(text.Position, axisStart, axisEnd);

            if (datCoVietNguoc)
            {
                // Justification goes through DoiTheoCoLat twice, once with the flags before the
                // toggle and once with the toggled flags. The stored Justify and VerticalJustify
                // are therefore recomputed for the new Mirror value.
                var (nj, nvj) = TextMirrorCanhLe.DoiTheoCoLat(text.Mirror, text.Justify, text.VerticalJustify);
                // A leftward-pointing result is turned by 180° and marked Backward. Otherwise the
                // angle is kept and the text is marked UpsideDown. Example: vertical axis,
                // rotation 0° → 180° → 0° with Backward toggled.
                if (mirroredRot > 90.0 && mirroredRot < 270.0)
                {
                    text.RotationDeg = NormalizeAngleDeg(mirroredRot + 180.0);
                    text.Mirror ^= TextMirror.Backward;
                }
                else
                {
                    text.RotationDeg = mirroredRot;
                    text.Mirror ^= TextMirror.UpsideDown;
                }
                var (moiJ, moiVj) = TextMirrorCanhLe.DoiTheoCoLat(text.Mirror, nj, nvj);
                text.Justify = moiJ;
                text.VerticalJustify = moiVj;
            }
            else
                text.RotationDeg = mirroredRot;
            return;
        }

        // Keeps the text readable: an angle in (90°,270°) is turned by 180°. Example: vertical
        // axis, rotation 0° mirrors to 180° and ends at 0°.
        var rot = mirroredRot;
        if (rot > 90.0 && rot < 270.0)
            rot = NormalizeAngleDeg(rot + 180.0);

        // Bước 1: lấy tâm hộp chữ theo góc cũ rồi phản chiếu tâm đó qua trục.
        var width = text.EstimatedWidth;
        // Size values are read before RotationDeg changes, so step 1 uses the old geometry. The
        // center is half the width along the line and half of (height − blockDepth) across it.
        var height = text.Height;
        var blockDepth = text.BlockDepth;
        var (localU0, localV0) = TrucDongChu(text.RotationDeg);
        var idealStart = text.BaselineStart;
        var mirroredCenter = MirrorPoint(idealStart + localU0 * (width / 2.0) + localV0 * ((height - blockDepth) / 2.0),
            axisStart, axisEnd);

        text.RotationDeg = rot;

        // Bước 2: dựng lại điểm đặt từ tâm đã phản chiếu theo góc mới, giữ nguyên Justify/VerticalJustify.
        var (newAxis, newPerp) = TrucDongChu(rot);
        // Reverses step 1 with the new rotation, then shifts by the horizontal anchor offset for
        // the unchanged Justify.
        var mirroredIdealOrigin = mirroredCenter
                                  - newAxis * (width / 2.0)
                                  - newPerp * ((height - blockDepth) / 2.0)
                                  + newAxis * CadText.HorizontalAnchorOffset(text.Justify, width);
        // Drops from the ideal origin to the insertion point by the baseline offset of the
        // unchanged VerticalJustify.
        text.Position = mirroredIdealOrigin - newPerp * text.VerticalJustify.BaselineOffset(height, blockDepth);
    }

    /// <summary>
    /// Sau khi gương bản chèn có thuộc tính sửa được: mỗi thuộc tính (theo định nghĩa khối, hoặc
    /// chỉ có giá trị + lệch vị trí đã lưu trên bản chèn) được dựng thành chữ rời, phản chiếu theo
    /// mirrText, rồi ghi lại lệch vị trí/góc so với khối vào AttributeOverrides của bản chèn mới.
    /// </summary>
    public static void DatLaiThuocTinhSauGuong(ProjectDocument doc, CadBlockReference truoc, CadBlockReference sau,
        Vec2 axisStart, Vec2 axisEnd, bool mirrText)
    {
        // If the block definition is missing, only tags with stored values and overrides can
        // contribute.
        doc.Blocks.TryGetValue(sau.BlockName, out var khoi);
        // Tags compare case-insensitively. Constant and blank-tag definitions are skipped, and the
        // first definition of a duplicated tag wins.
        var dinhNghia = new Dictionary<string, CadAttributeDef>(StringComparer.OrdinalIgnoreCase);
        if (khoi != null)
            foreach (var a in khoi.Entities.OfType<CadAttributeDef>())
                if (!a.Constant && !string.IsNullOrWhiteSpace(a.Tag))
                    dinhNghia.TryAdd(a.Tag, a);

        var rotTruoc = truoc.RotationRad * 180.0 / Math.PI;
        var rotSau = sau.RotationRad * 180.0 / Math.PI;
        // Definition tags come first, followed by value tags that have no definition.
        foreach (var tag in dinhNghia.Keys.Concat(truoc.AttributeValues.Keys.Where(k => !dinhNghia.ContainsKey(k))).ToList())
        {
            CadAttributeDef? khoiDef;
            CadAttributeDef tt;
            if (dinhNghia.TryGetValue(tag, out khoiDef))
            {
                tt = truoc.ThuocTinhTheoBanChen(khoiDef);
            }
            else
            {
                // Thuộc tính không có định nghĩa trong khối: dựng tạm từ giá trị và lệch đã lưu trên bản chèn.
                if (!truoc.AttributeOverrides.TryGetValue(tag, out var apDungGoc))
                    continue;
                // An undefined tag needs a stored override with a position plus a stored value.
                // Missing height, rotation and width factor fall back to 250, 0 and 1.
                if (apDungGoc.Position is not { } diemApDung)
                    continue;
                if (!truoc.AttributeValues.TryGetValue(tag, out var giaTriApDung))
                    continue;
                tt = new CadAttributeDef
                {
                    Tag = tag,
                    DefaultValue = giaTriApDung,
                    LaGiaTriBanChen = true,
                    Position = diemApDung,
                    Height = apDungGoc.Height ?? 250.0,
                    RotationDeg = apDungGoc.RotationDeg ?? 0.0,
                    Justify = apDungGoc.Justify.GetValueOrDefault(),
                    VerticalJustify = apDungGoc.VerticalJustify.GetValueOrDefault(),
                    WidthFactor = apDungGoc.WidthFactor ?? 1.0,
                };
            }

            // Builds a free text object in drawing coordinates from the pre-mirror insertion. Its
            // height is scaled by the absolute insertion scale, and the insertion rotation is
            // added to the attribute rotation.
            var clone = new CadText
            {
                Content = tt.DisplayText,
                Position = truoc.RaToaDoBanVe(tt.Position),
                Height = tt.Height * TyLeBanChen(truoc),
                RotationDeg = tt.RotationDeg + rotTruoc,
                Justify = tt.Justify,
                VerticalJustify = tt.VerticalJustify,
                WidthFactor = tt.WidthFactor > 0 ? tt.WidthFactor : 1.0,
                StyleName = tt.StyleName ?? "",
            };

            // The flag argument is false because only position and rotation are written back to
            // the attribute.
            MirrorCadText(clone, axisStart, axisEnd, mirrText, false);

            // Converts the mirrored result back into the block coordinates of the mirrored
            // insertion. Rotation is made relative to that insertion's rotation.
            var ketQuaLocal = sau.VeHeToaDoKhoi(clone.Position);
            var diemTinhDuoc = ketQuaLocal;
            var rotThemVao = NormalizeAngleDeg(clone.RotationDeg - rotSau);

            if (!sau.AttributeOverrides.TryGetValue(tag, out var apDung))
            {
                apDung = new AttributeOverride();
                sau.AttributeOverrides[tag] = apDung;
            }
            if (khoiDef != null)
            {
                // thuộc tính có định nghĩa trong khối: chỉ lưu phần lệch so với định nghĩa
                var lechViTri = Vec2.Distance(diemTinhDuoc, khoiDef.Position) > 1e-9 * Math.Max(1, diemTinhDuoc.Length);
                apDung.Position = lechViTri ? diemTinhDuoc : null;
                // Adding 180, normalizing and subtracting 180 wraps the difference into
                // [-180,180). Example: 359.9999999999 against 0 gives about -1e-10, which counts
                // as no change.
                var lechXoay = Math.Abs(NormalizeAngleDeg(rotThemVao - khoiDef.RotationDeg + 180.0) - 180.0) > 1e-9;
                apDung.RotationDeg = lechXoay ? rotThemVao : null;
                if (apDung.Trong)
                    sau.AttributeOverrides.Remove(tag);
            }
            else
            {
                // thuộc tính không có định nghĩa → luôn lưu vị trí và góc tuyệt đối trong hệ khối
                apDung.Position = diemTinhDuoc;
                apDung.RotationDeg = rotThemVao;
            }
        }
    }

    /// <summary>Hai vector đơn vị theo góc xoay rotationDeg: (hướng dòng chữ, hướng vuông góc).</summary>
    private static (Vec2 truc, Vec2 vuongGoc) TrucDongChu(double rotationDeg)
    {
        // Example: 90° gives line direction (0,1) and perpendicular (-1,0).
        var rad = rotationDeg * Math.PI / 180.0;
        double cosR = Math.Cos(rad), sinR = Math.Sin(rad);
        return (new Vec2(cosR, sinR), new Vec2(-sinR, cosR));
    }

    private static double NormalizeAngleDeg(double deg)
    {
        // C# % keeps the sign of the dividend, so negatives are shifted up. Example: -30 → 330,
        // 720 → 0. The result lies in [0,360).
        deg %= 360.0;
        if (deg < 0) deg += 360.0;
        return deg;
    }

    /// <summary>Tỷ lệ tuyệt đối của bản chèn; tỷ lệ gần 0 coi như 1.</summary>
    internal static double TyLeBanChen(CadBlockReference banChen)
    {
        // A negative scale still gives a positive text height. A near-zero scale is treated as 1
        // so heights do not collapse to zero.
        var tyLe = Math.Abs(banChen.Scale);
        return tyLe < 1e-12 ? 1.0 : tyLe;
    }

    public static CommandResult ApplyMirror(CommandContext ctx, IReadOnlyList<Entity> sources,
        Vec2 axisStart, Vec2 axisEnd, bool eraseSource)
    {
        if (sources.Count == 0)
        {
            ctx.Msg("MIRROR: không có đối tượng.");
            return CommandResult.Cancelled;
        }
        // This 1e-6 limit is stricter than the preview's 1e-9, so a visible preview can still be
        // rejected here.
        if (Vec2.Distance(axisStart, axisEnd) < 1e-6)
        {
            ctx.Msg("MIRROR: trục gương quá ngắn.");
            return CommandResult.Cancelled;
        }

        var mirrText = ctx.Settings.MirrText;
        var mirrHatch = MirrhatchCommand.ResolveCount(ctx.Settings) == 1;
        var sourceList = sources.ToList();
        // The finally block closes the undo group even when MirrorCore throws, for example when no
        // construct is active.
        ctx.Undo.BeginGroup();
        try
        {
            // Optional hooks run with the source list before and after the geometry changes.
            HostedDimFollow.TruocKhiDoiHinh?.Invoke(ctx, sourceList);
            var r = MirrorCore(ctx, sourceList, axisStart, axisEnd, mirrText, mirrHatch, eraseSource);
            HostedDimFollow.SauKhiDoiHinh?.Invoke(ctx, sourceList);
            return r;
        }
        finally
        {
            ctx.Undo.EndGroup("MIRROR");
        }
    }

    private static CommandResult MirrorCore(CommandContext ctx, List<Entity> sourceList,
        Vec2 axisStart, Vec2 axisEnd, bool mirrText, bool mirrHatch, bool eraseSource)
    {
        // Clones are made as one set from the sources. Only the clones are mirrored and added to
        // the document.
        var clones = Entity.CloneSet(sourceList);
        foreach (var e in clones)
        {
            MirrorEntity(e, axisStart, axisEnd, mirrText, mirrHatch, ctx.Document);
            ctx.Document.AddEntity(e);
        }

        var mirroredList = clones.ToList();
        // The construct is captured once, so later undo and redo act on it even if the active
        // construct changes afterwards.
        var construct = ctx.Document.ActiveConstruct
            ?? throw new InvalidOperationException("Không có construct active.");
        // Removing the sources returns a ReferenceDetach that undo later reverses. Keeping the
        // sources needs no detach.
        var nguonDetach = eraseSource
            ? ctx.Document.RemoveEntities(sourceList, true)
            : ReferenceDetach.Empty;
        // Starts empty. Undo fills it when removing the mirrored copies, and redo reverses it
        // after restoring them.
        var guongDetach = ReferenceDetach.Empty;
        ctx.Undo.Push(new LambdaUndo("MIRROR",
            undo: () =>
            {
                // Undo removes the copies first, then restores any erased sources and reverses
                // their detach.
                guongDetach = ctx.Document.RemoveEntitiesIn(construct, mirroredList, false);
                if (eraseSource)
                {
                    ctx.Document.RestoreEntities(construct, sourceList);
                    nguonDetach.Undo();
                }
                ctx.Redraw();
            },
            redo: () =>
            {
                if (eraseSource)
                    ctx.Document.RemoveEntitiesIn(construct, sourceList, false);
                ctx.Document.RestoreEntities(construct, mirroredList);
                guongDetach.Undo();
                ctx.Redraw();
            }
        ));

        // The count is the number of clones. The wording tells whether they replaced the originals
        // or were added beside them.
        ctx.Msg(eraseSource
            ? $"MIRROR: {mirroredList.Count} đối tượng (đã xóa gốc)."
            : $"MIRROR: +{mirroredList.Count} bản sao (giữ gốc).");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
