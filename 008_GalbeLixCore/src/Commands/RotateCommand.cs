using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Rotate flow: selection (unless an implied selection exists), base point, then an angle typed or
/// picked. R inserts a reference-angle step and then a new-angle step, and C switches to copy mode
/// at any later prompt. Angles are kept in degrees while prompting and converted to radians only
/// when applied.
/// </summary>
public sealed class RotateCommand : CadCommandBase
{
    private Vec2? _base;
    private Vec2? _boxStart;
    private bool _copyMode;
    private bool _selecting;
    private double? _refAngleDeg;
    private bool _askRefFrom;
    private bool _askRefTo;
    private Vec2? _refPointA;     // reference lấy bằng hai điểm — điểm 1
    private bool _newByPoints;
    private Vec2? _newPointA;

    // Fence cũng xoay đối tượng.
    public override bool NhaTapChonSauKhiXong => true;

    public override bool ChonQuaImpliedSelect => true;

    public override string Name => "ROTATE";

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // Phần tử 6.1/6.4 — rubber-band cả sau khi đã hỏi xong góc
        // tham chiếu hay góc mới: lúc ấy pivot là điểm gốc.
        if (_selecting || _askRefFrom || _newByPoints ||
            _base is not { } goc)
            return [];
        // A cursor sitting on the pivot gives no direction, so Atan2 would return an arbitrary
        // angle; no ghost is shown until the cursor moves off the base point.
        if (Vec2.Distance(goc, cursor) < 1e-9) return [];
        var sources = ctx.Document.SelectedEntities().ToList();
        if (sources.Count == 0) return [];
        var angle = System.Math.Atan2(cursor.Y - goc.Y, cursor.X - goc.X);
        // In the new-angle step the cursor angle is taken from the pivot, so the preview turns by
        // cursor angle minus reference angle. With a reference of 30° and the cursor at 90°, the
        // ghost shows a 60° turn, which is what committing that point would apply.
        if (_askRefTo)
            // Boundary 7 — góc xoay preview trừ góc tham chiếu,
            // để điều chỉnh bằng điểm cũng phản hồi lên đỉnh phần xoay.
            angle -= (_refAngleDeg ?? 0) * System.Math.PI / 180.0;
        return sources.Select(e =>
        {
            var ghost = e.CloneEntity();
            RotateEntity(ghost, goc, angle);
            return ghost;
        }).ToList();
    }

    /// <summary>
    /// All state is reset here so that running the command again never inherits a base point,
    /// reference angle or copy flag from the previous run.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _base = null;
        _boxStart = null;
        _copyMode = false;
        _refAngleDeg = null;
        _askRefFrom = _askRefTo = false;
        _refPointA = _newPointA = null;
        _newByPoints = false;
        ExpectsNumericText = false;
        // Quy ước XY của phép xoay theo người dùng.
        ctx.Msg(
            $"Góc dương hiện hành trong UCS: ANGDIR={(ctx.Settings.AngdirCount == 0 ? "ngược chiều kim đồng hồ" : "cùng chiều kim đồng hồ")}  ANGBASE={ctx.Settings.AngbaseValue.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)}");
        if (ImpliedSelect.HasSelection(ctx))
        {
            _selecting = false;
            PromptBase();
        }
        else
        {
            _selecting = true;
            Prompt = "Chọn đối tượng:";
            ctx.Msg("ROTATE");
        }
    }

    private void PromptBase()
    {
        ExpectsNumericText = false;
        Prompt = "Chỉ điểm gốc:";
    }

    private void PromptAngle()
    {
        ExpectsNumericText = true;
        Prompt =
            "Góc xoay hoặc [C=copy/R=tham chiếu] <0>:";
    }

    // ----- R: góc tham chiếu -----

    private void PromptRefFrom()
    {
        _askRefFrom = true;
        _askRefTo = false;
        _refPointA = null;
        RubberBandFrom = null;
        ExpectsNumericText = true;
        Prompt = "Góc tham chiếu <số hoặc 2 điểm> <0>:";
    }

    private void PromptRefTo()
    {
        // Bước chọn góc mới của `R`. Cờ `_askRefFrom` phải tắt, nếu
        // không ``OnText`` / ``OnEnter`` chạy nhánh thu điểm tham
        // chiếu thay vì nhánh góc mới.
        _askRefFrom = false;
        _askRefTo = true;
        _newByPoints = false;
        _newPointA = null;
        // Rubber-band nối pivot tới hay đoạn tham chiếu (boundary
        // 6.3; AutoCAD dùng pivot — 6.1).
        RubberBandFrom = _base;
        ExpectsNumericText = true;
        Prompt = "Góc mới hoặc [P=hai điểm] <0>:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_selecting)
            return ImpliedSelect.OnPoint(ctx, point, ref _boxStart,
                p => RubberBandFrom = p);

        if (_base is null)
        {
            _base = point;
            RubberBandFrom = point;   // rubber-band pivot → góc
            PromptAngle();
            return CommandResult.Continue;
        }

        if (_askRefFrom)
        {
            // Điểm 1 và điểm 2 của đoạn tham
            // chiếu phải khác nhau, nếu không góc không xác định (NaN
            // → xoay hỏng). Lệnh chờ điểm khác.
            if (_refPointA is null)
            {
                _refPointA = point;
                RubberBandFrom = point;
                ExpectsNumericText = false;
                Prompt = "Góc tham chiếu — điểm 2:";
                return CommandResult.Continue;
            }
            if (Vec2.Distance(_refPointA.Value, point) < 1e-9)
            {
                ctx.Msg("ROTATE: hai điểm tham chiếu trùng nhau — chỉ điểm 2 khác điểm 1.");
                return CommandResult.Continue;
            }
            // The reference angle is stored in degrees. Points (0,0) → (0,1) give 90.
            _refAngleDeg = System.Math.Atan2(
                    point.Y - _refPointA.Value.Y, point.X - _refPointA.Value.X)
                *
                180.0 / System.Math.PI;
            PromptRefTo();
            return CommandResult.Continue;
        }

        // Without P, the new angle is the direction from the pivot to the picked point. With P, it
        // is the direction between two free points, and the pivot plays no part.
        if (_askRefTo)
        {
            if (_newByPoints)
            {
                if (_newPointA is null)
                {
                    _newPointA = point;
                    // Boundary 6.6 — neo đàn hồi từ điểm đã chọn sang điểm 2.
                    RubberBandFrom = point;
                    Prompt = "Điểm thứ hai:";
                    return CommandResult.Continue;
                }
                if (Vec2.Distance(_newPointA.Value, point) < 1e-9)
                {
                    // Boundary 6.5 — hai điểm trùng nhau tạo NaN, lệnh
                    // phải chờ điểm khác chứ không đi tiếp.
                    ctx.Msg("ROTATE: hai điểm trùng nhau — chỉ điểm thứ hai khác điểm thứ nhất.");
                    return CommandResult.Continue;
                }
                var byPoints =
                    System.Math.Atan2(
                            point.Y - _newPointA.Value.Y, point.X - _newPointA.Value.X)
                        *
                    180.0 / System.Math.PI;
                return ChotThamChieu(ctx, byPoints);
            }
            var deg =
                System.Math.Atan2(
                        point.Y - _base.Value.Y, point.X - _base.Value.X)
                    *
                180.0 / System.Math.PI;
            return ChotThamChieu(ctx, deg);
        }

        // With no reference step, the picked point's direction from the pivot is the absolute
        // rotation in radians. A point due east of the base gives 0, so nothing moves.
        var angle = System.Math.Atan2(point.Y - _base.Value.Y, point.X - _base.Value.X);
        return ApplyRotate(ctx, ctx.Document.SelectedEntities().ToList(), _base.Value, angle, _copyMode);
    }

    /// <summary>
    /// The applied rotation is new minus reference, converted to radians. A reference of 30° and a
    /// new angle of 90° rotate by 60°; a new angle of 0 with the same reference rotates by -30°.
    /// Both flags are cleared first, so later input is no longer routed to the reference branches.
    /// </summary>
    private CommandResult ChotThamChieu(CommandContext ctx, double newDeg)
    {
        _askRefTo = false;
        _newByPoints = false;
        var delta = (newDeg - (_refAngleDeg ?? 0)) * System.Math.PI / 180.0;
        return ApplyRotate(ctx,
            ctx.Document.SelectedEntities().ToList(), _base!.Value, delta,
            _copyMode);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_selecting)
            return ImpliedSelect.OnEnter(ctx, () =>
            {
                _selecting = false;
                _boxStart = null;
                RubberBandFrom = null;
                PromptBase();
            });
        // Enter before a base point is picked does nothing. The command keeps waiting instead of
        // rotating about an undefined point.
        if (_base is null) return CommandResult.Continue;
        if (_askRefFrom)
        {
            // Enter chỉ chọn được 0°; chưa có đủ hai điểm
            // (reference lấy bằng điểm) thì đoạn tham chiếu trùng
            // nhau → góc NaN. Lệnh chờ tiếp chứ không coi như 0.
            if (_refPointA is not null)
            {
                ctx.Msg("ROTATE: cần điểm 2 của góc tham chiếu.");
                return CommandResult.Continue;
            }
            // Enter with no points given takes a reference of 0°, so the new angle then acts as an
            // absolute rotation.
            _refAngleDeg = 0;
            PromptRefTo();
            return CommandResult.Continue;
        }

        if (_askRefTo)
        {
            // Enter chỉ dùng được cho góc số; `P` mà lại
            // bỏ trống điểm thì chưa có hiệu.
            if (_newByPoints)
            {
                ctx.Msg("ROTATE: cần hai điểm cho góc mới.");
                return CommandResult.Continue;
            }
            return ChotThamChieu(ctx, 0);
        }
        // Enter at the angle prompt applies the default of 0 radians, so the command completes
        // without moving anything.
        return ApplyRotate(ctx, ctx.Document.SelectedEntities().ToList(), _base.Value, 0, _copyMode);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_selecting) return CommandResult.Continue;
        var input = text.Trim();
        // Blank or whitespace text is handled exactly like Enter, so the Enter defaults and
        // refusals apply here too.
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);

        if (_askRefFrom)
        {
            // Trong lúc chờ điểm 2 của đoạn tham chiếu, text
            // lẫn (tọa độ, từ khóa) trước đây bị coi là góc số mà
            // không nói gì. Báo rõ thay vì im lặng.
            if (_refPointA is not null ||
                !NumberInput.TryParse(input, out var refAngle))
            {
                ctx.Msg(_refPointA is not null
                    ? "ROTATE: chỉ điểm 2 của góc tham chiếu."
                    : "ROTATE: góc tham chiếu là một số, hoặc chỉ hai điểm.");
                return CommandResult.Continue;
            }
            _refAngleDeg = refAngle;
            PromptRefTo();
            return CommandResult.Continue;
        }

        if (_askRefTo)
        {
            // Chỉ số hoặc 2-điểm ở đây. Việc ghi nhận `_newPointA` để
            // tạo góc mới phải xảy ra trong hai điểm tương ứng.
            if (!_newByPoints)
            {
                if (input.Equals("P", StringComparison.OrdinalIgnoreCase) ||
                    input.Equals("POINTS", StringComparison.OrdinalIgnoreCase))
                {
                    _newByPoints = true;
                    _newPointA = null;
                    // Chuyển sang 2-điểm: bỏ
                    // neo đàn hồi cũ (từ pivot tới góc tham chiếu).
                    RubberBandFrom = null;
                    ExpectsNumericText = false;
                    Prompt = "Điểm thứ nhất:";
                    return CommandResult.Continue;
                }
            }
            if (_newByPoints || !NumberInput.TryParse(input, out var deg))
            {
                ctx.Msg(_newByPoints
                    ? "ROTATE: chỉ hai điểm cho góc mới."
                    : "ROTATE: góc mới là một số, hoặc P để chỉ hai điểm.");
                return CommandResult.Continue;
            }
            return ChotThamChieu(ctx, deg);
        }

        // C is accepted at any prompt after selection, including before a base point. It only sets
        // the flag and leaves the current prompt unchanged.
        if (IsCopyKeyword(input))
        {
            _copyMode = true;
            ctx.Msg("ROTATE: copy — giữ gốc.");
            return CommandResult.Continue;
        }

        // R gọi sau khi đã có base, ngược lại → reject bên dưới.
        if (_base is not null &&
            (input.Equals("R", StringComparison.OrdinalIgnoreCase) ||
             input.Equals("REFERENCE", StringComparison.OrdinalIgnoreCase)))
        {
            PromptRefFrom();
            return CommandResult.Continue;
        }

        if (_base is null)
        {
            ctx.Msg("ROTATE: chỉ một điểm gốc.");
            return CommandResult.Continue;
        }
        if (!NumberInput.TryParse(input, out var deg2))
        {
            ctx.Msg("ROTATE: nhập một góc, hoặc C / R.");
            return CommandResult.Continue;
        }
        // A typed angle is in degrees and is converted to radians here. Typing 90 rotates by π/2.
        return ApplyRotate(ctx, ctx.Document.SelectedEntities().ToList(), _base.Value, deg2 * System.Math.PI / 180.0, _copyMode);
    }

    public static bool IsCopyKeyword(string input)
    {
        return input.Equals("C", StringComparison.OrdinalIgnoreCase) ||
               input.Equals("COPY", StringComparison.OrdinalIgnoreCase);
    }

    public static Vec2 RotatePoint(Vec2 p, Vec2 origin, double angle)
    {
        return origin + (p - origin).Rotate(angle);
    }

    public static void RotateEntity(Entity entity, Vec2 origin, double angle)
    {
        entity.Transform(p => RotatePoint(p, origin, angle));
    }

    /// <summary>
    /// The angle is in radians. An empty source list cancels with a message and pushes no undo
    /// step.
    /// </summary>
    public static CommandResult ApplyRotate(CommandContext ctx, IReadOnlyList<Entity> sources,
        Vec2 origin, double angle, bool copy)
    {
        if (sources.Count == 0)
        {
            ctx.Msg("ROTATE: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        // In copy mode the originals are left untouched and only clones are rotated and added. The
        // undo step removes exactly those clones and keeps what the removal returned, so redo can
        // restore both the entities and that returned state.
        if (copy)
        {
            // Undo xóa đúng các bản sao xoay.
            var rotated = Entity.CloneSet(sources);
            foreach (var e in rotated)
            {
                RotateEntity(e, origin, angle);
                ctx.Document.AddEntity(e);
            }

            var rotatedList = rotated.ToList();
            var construct = ctx.Document.ActiveConstruct
                            ?? throw new InvalidOperationException("Không có construct active.");
            // This starts empty and is replaced each time undo runs, so redo always restores the
            // state from the most recent removal.
            var goBanXoay = Undo.ReferenceDetach.Empty;
            ctx.Undo.Push(new Undo.LambdaUndo("ROTATE",
                () =>
                {
                    goBanXoay = ctx.Document.RemoveEntitiesIn(construct, rotatedList, false);
                    ctx.Redraw();
                },
                () =>
                {
                    ctx.Document.RestoreEntities(construct, rotatedList);
                    goBanXoay.Undo();
                    ctx.Redraw();
                }));
            ctx.Msg($"ROTATE: +{rotatedList.Count} bản sao (giữ gốc).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // R3.3 — ROTATE object có DimAssoc → DIMCLPROJ điều chỉnh definition
        // point (HostedDimFollow: dùng chung cho cả 3 lệnh biến đổi; undo kéo
        // theo trong entity snapshot).
        var sel = sources.ToList();
        // The in-place rotation runs inside HostedDimFollow.Apply instead of directly, so the
        // dimension handling and undo recorded there cover the move.
        HostedDimFollow.Apply(ctx, sel, () =>
        {
            foreach (var e in sel) RotateEntity(e, origin, angle);
        }, "ROTATE");
        var deg = angle * 180.0 / System.Math.PI;
        ctx.Msg($"ROTATE: {deg:0.###}°.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
