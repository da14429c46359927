using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// ZOOM (Z): E/A = vừa mọi đối tượng, P = khung nhìn trước, W = cửa sổ hai góc, C = tâm + tỉ lệ,
/// số = hệ số phóng (2 = gấp đôi, 0.5 = thu nửa; "2X" cùng nghĩa), Enter / O / I = thu / phóng 2 lần.
/// Mọi lần đổi nhìn ghi lại vào lịch sử để ZOOM P lùi lại.
/// </summary>
public sealed class ZoomCommand : CadCommandBase
{
    private Vec2? _goc1;
    private bool _choTam;
    private Vec2? _tam;

    public override string Name => "ZOOM";

    public override void Start(CommandContext ctx)
    {
        _goc1 = null;
        _choTam = false;
        _tam = null;
        ExpectsNumericText = false;
        Prompt = "ZOOM [All/Extents/Previous/Window/Center/In/Out] hoặc hệ số <góc cửa sổ>:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_choTam)
        {
            if (_tam != null) return CommandResult.Continue;
            _tam = point;
            ExpectsNumericText = true;
            var (_, cao) = ctx.KichThuocVungVe();
            Prompt = $"Độ phóng (nX) hoặc chiều cao khung nhìn <{(ctx.Camera.Scale * cao).ToString("0.####", CultureInfo.InvariantCulture)}>:";
            return CommandResult.Continue;
        }
        if (_goc1 is not { } a)
        {
            _goc1 = point;
            RubberBandFrom = point;
            Prompt = "Góc đối diện:";
            return CommandResult.Continue;
        }
        var (w, h) = ctx.KichThuocVungVe();
        GhiNho(ctx);
        ctx.Camera.ZoomExtents(new[] { a, point }, w, h, 0.0, 1e-6);
        return Xong(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim().ToUpperInvariant();
        if (_tam is { } tam) return PhongQuanhTam(ctx, tam, t);
        switch (t)
        {
            case "": return OnEnter(ctx);
            case "E": case "EXTENTS": case "A": case "ALL":
                ZoomExtents(ctx);
                return Xong(ctx);
            case "P": case "PREVIOUS":
                ZoomPrevious(ctx);
                return CommandResult.Completed;
            case "W": case "WINDOW":
                Prompt = "Góc thứ nhất:";
                return CommandResult.Continue;
            case "C": case "CENTER":
                _choTam = true;
                Prompt = "Tâm khung nhìn:";
                return CommandResult.Continue;
            case "I": case "IN":
                return PhongTheoHeSo(ctx, 2.0);
            case "O": case "OUT":
                return PhongTheoHeSo(ctx, 0.5);
        }
        var so = t.EndsWith('X') ? t[..^1] : t;
        if (double.TryParse(so, NumberStyles.Float, CultureInfo.InvariantCulture, out var k) && k > 0 && double.IsFinite(k))
            return PhongTheoHeSo(ctx, k);
        ctx.Msg("ZOOM: tùy chọn không hợp lệ.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_tam is { } tam) return PhongQuanhTam(ctx, tam, "");
        if (_choTam || _goc1 != null) return CommandResult.Cancelled;
        ZoomExtents(ctx);
        return Xong(ctx);
    }

    /// <summary>Vừa khung mọi đối tượng đang thấy (không gian hiện hành).</summary>
    public static void ZoomExtents(CommandContext ctx)
    {
        var (w, h) = ctx.KichThuocVungVe();
        GhiNho(ctx);
        var vat = ctx.Document.DangOKhongGianGiay ? ctx.Document.PaperEntities : ctx.Document.ActiveEntities;
        ctx.Camera.ZoomExtents(DiemKhungNhin.CuaTap(ctx.Document, vat.Where(e => !e.IsHidden)), w, h);
    }

    /// <summary>Lùi về khung nhìn trước trong lịch sử.</summary>
    public static void ZoomPrevious(CommandContext ctx)
    {
        if (!ctx.Camera.History.TryRestore(ctx.Camera))
            ctx.Msg("ZOOM: không còn khung nhìn trước.");
        ctx.Redraw();
    }

    /// <summary>ZOOM C: đặt tâm, rồi "nX" phóng theo hệ số, số trần là chiều cao khung nhìn (đơn vị bản vẽ), rỗng giữ tỉ lệ.</summary>
    private static CommandResult PhongQuanhTam(CommandContext ctx, Vec2 tam, string t)
    {
        var (_, cao) = ctx.KichThuocVungVe();
        double scale = ctx.Camera.Scale;
        if (t.Length > 0)
        {
            bool heSo = t.EndsWith('X');
            if (!double.TryParse(heSo ? t[..^1] : t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !(v > 0) || !double.IsFinite(v))
            {
                ctx.Msg("ZOOM: cần độ phóng nX hoặc chiều cao > 0.");
                return CommandResult.Continue;
            }
            scale = heSo ? scale / v : v / cao;
        }
        GhiNho(ctx);
        ctx.Camera.Target = tam;
        ctx.Camera.Scale = Math.Clamp(scale, ctx.Camera.MinScale, ctx.Camera.MaxScale);
        return Xong(ctx);
    }

    private static CommandResult PhongTheoHeSo(CommandContext ctx, double k)
    {
        var (w, h) = ctx.KichThuocVungVe();
        GhiNho(ctx);
        ctx.Camera.ZoomAt(w / 2, h / 2, w, h, k);
        return Xong(ctx);
    }

    private static void GhiNho(CommandContext ctx) => ctx.Camera.History.Remember(ctx.Camera);

    private static CommandResult Xong(CommandContext ctx)
    {
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
