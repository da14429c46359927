using System;
using System.Collections.Generic;
using GalbeLix.Core;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMCONSTRAINT — dimensional constraint: Linear/Horizontal/Vertical/Aligned,
/// ANgular, Radius, Diameter, Form, Convert. Khởi tạo prompt "Current
/// settings: Constraint form = Dynamic" + listing 9 option + default là từ khóa
/// lần cuối, chọn từ khóa rồi ủy thác sang command con
/// <see cref="DimensionalConstraintCommand"/><c>(Linear/Horizontal/Vertical/Aligned/ANgular/Radius/Diameter)</c>
/// hoặc <see cref="DcConvertCommand"/> — mỗi con tự có Prompt/PreviewAt/pick riêng. Form chưa hỗ trợ.
/// </summary>
public sealed class DimConstraintCommand : CadCommandBase
{
    /// <summary>
    /// The second value is the minimum abbreviation length. ANgular needs two letters because a
    /// single "A" must resolve to Aligned, which is listed earlier.
    /// </summary>
    private static readonly (string ten, int toiThieu)[] TuKhoa =
    {
        ("Linear", 1), ("Horizontal", 1), ("Vertical", 1), ("Aligned", 1), ("ANgular", 2),
        ("Radius", 1), ("Diameter", 1), ("Form", 1), ("Convert", 1),
    };

    private CadCommandBase? _inner;

    public override string Name => "DIMCONSTRAINT";

    public override void Start(CommandContext ctx)
    {
        _inner = null;
        ExpectsFreeText = true;
        ctx.Msg("Current settings:  Constraint form = Dynamic");
        Prompt = "Enter a dimensional constraint option [Linear/Horizontal/Vertical/Aligned/ANgular"
                 + "/Radius/Diameter/Form/Convert] <" + ctx.Settings.DimConstraintLast + ">:";
    }

    public static bool TryTuKhoa(string chu, out string ten)
    {
        ten = "";
        var c = (chu ?? "").Trim();
        if (c.Length == 0)
            return false;
        // The first match in table order wins, so a prefix shared by several options resolves to
        // the earliest one.
        foreach (var (v, min) in TuKhoa)
            if (c.Length >= min && v.StartsWith(c, StringComparison.OrdinalIgnoreCase))
            {
                ten = v;
                return true;
            }
        return false;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Đang ở sub-command (đã chọn từ khóa) → mọi input thuộc về nó.
        if (_inner != null) return Chuyen(_inner.OnText(text, ctx));

        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return ChonTuKhoa(ctx.Settings.DimConstraintLast, ctx);   // Enter không ghi chữ → option last/default
        if (TryTuKhoa(t, out var ten))
            return ChonTuKhoa(ten, ctx);
        ctx.Msg("Point or option keyword required.");
        return CommandResult.Continue;
    }

    // Enter trần: chưa có sub → xử lý như nhập rỗng (chọn từ khóa lần cuối); có sub → chuyển cho sub.
    public override CommandResult OnEnter(CommandContext ctx) =>
        _inner == null ? OnText("", ctx) : Chuyen(_inner.OnEnter(ctx));

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) =>
        _inner == null ? CommandResult.Continue : Chuyen(_inner.OnPoint(point, ctx));

    /// <summary>
    /// A cancel before any option is chosen does nothing.
    /// </summary>
    public override void OnCancel(CommandContext ctx) => _inner?.OnCancel(ctx);

    // Ủy thác lớp trình bày + hit-snap cho sub-command (mỗi sub tự định nghĩa PreviewAt /
    // RangBuocDiemChuot) — không ủy khi chưa có sub.
    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx) =>
        _inner?.PreviewAt(cursor, ctx) ?? Array.Empty<Entity>();

    public override Vec2 RangBuocDiemChuot(Vec2 p) => _inner?.RangBuocDiemChuot(p) ?? p;

    // Chính sách tập chọn: ủy thác cho sub đang chạy.
    public override bool NhaTapChonSauKhiXong => _inner?.NhaTapChonSauKhiXong ?? false;

    public override bool BoTapChonSanKhiBatDau => _inner?.BoTapChonSanKhiBatDau ?? false;

    public override bool ChonQuaImpliedSelect => _inner?.ChonQuaImpliedSelect ?? false;

    private CommandResult ChonTuKhoa(string ten, CommandContext ctx)
    {
        // The choice is stored before dispatch, so even the unsupported Form becomes the next
        // default.
        ctx.Settings.DimConstraintLast = ten;
        CadCommandBase? nhap = ten switch
        {
            "Linear" or "Horizontal" => new DimensionalConstraintCommand(DimensionalConstraintKind.Linear),
            "Vertical" => new DimensionalConstraintCommand(DimensionalConstraintKind.Vertical),
            "Aligned" => new DimensionalConstraintCommand(DimensionalConstraintKind.Aligned),
            "ANgular" => new DimensionalConstraintCommand(DimensionalConstraintKind.Angular),
            "Radius" => new DimensionalConstraintCommand(DimensionalConstraintKind.Radius),
            "Diameter" => new DimensionalConstraintCommand(DimensionalConstraintKind.Diameter),
            "Convert" => new DcConvertCommand(),
            _ => null,   // Form — chưa hỗ trợ.
        };
        if (nhap == null)
        {
            ctx.Msg($"DIMCONSTRAINT: option {ten} is not available yet.");
            // An unsupported option ends the whole command, not just the prompt.
            return CommandResult.Cancelled;
        }
        // _inner is set before Start, so input that arrives during Start already routes to the
        // sub-command.
        _inner = nhap;
        nhap.Start(ctx);
        return Chuyen(CommandResult.Continue);
    }

    private CommandResult Chuyen(CommandResult r)
    {
        // The prompt and text mode mirror the sub-command after every call forwarded to it.
        Prompt = _inner!.Prompt;
        ExpectsFreeText = _inner.ExpectsFreeText;
        return r;
    }
}
