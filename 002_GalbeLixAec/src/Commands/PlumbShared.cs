using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>Phần dùng chung cho các lệnh ống/thiết bị — chỉ chứa những gì các lệnh đều cần, để chúng không lệ thuộc nhau.</summary>
internal static class PlumbShared
{
    public static List<AecPipeRun> Pipes(CommandContext ctx) => ctx.Document.ActiveEntities.OfType<AecPipeRun>().ToList();

    public static AecPipeRun? FindByName(CommandContext ctx, string ten)
    {
        // A null or blank name never matches; surrounding spaces are ignored and case is not
        // significant, so "cn-1" finds "CN-1".
        var t = (ten ?? "").Trim();
        return t.Length == 0 ? null : Pipes(ctx).FirstOrDefault(p => string.Equals(p.Name, t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Đoạn đang chọn, hoặc null nếu chọn nhiều hay chọn thiết bị/đường thường.</summary>
    public static AecPipeRun? SelectedPipe(CommandContext ctx)
    {
        var chon = ctx.Document.SelectedEntities().OfType<AecPipeRun>().ToList();
        return chon.Count == 1 ? chon[0] : null;
    }

    /// <summary>Tiền tố tự đặt tên cho từng loại ống (Đ9.4.1). Ống đứng dùng tiền tố riêng (OĐ).</summary>
    public static string PipePrefix(PipeSystem he) => he switch
    {
        PipeSystem.ColdSupply => "CN",
        PipeSystem.HotSupply => "NN",
        PipeSystem.Drain => "TN",
        PipeSystem.SoilDrain => "TX",
        PipeSystem.WasteDrain => "TR",
        PipeSystem.StormDrain => "TM",
        _ => "TH"
    };

    /// <summary>Tiền tố ống đứng (OĐ + chữ hệ). Không dùng tiền tố ống nhánh vì ống đứng có quy ước riêng.</summary>
    public static string RiserPrefix(PipeSystem he) => he switch
    {
        PipeSystem.StormDrain => "OĐM",
        PipeSystem.SoilDrain => "OĐX",
        PipeSystem.WasteDrain => "OĐR",
        PipeSystem.Drain => "OĐT",
        PipeSystem.ColdSupply => "OĐC",
        PipeSystem.HotSupply => "OĐN",
        _ => "OĐH"
    };

    /// <summary>Đánh số riêng từng loại ống đứng, tách khỏi dãy ống nhánh.</summary>
    public static string NextRiserName(CommandContext ctx, PipeSystem he)
    {
        // Names are collected from every construct, not only the active entities, so a riser
        // number is never reused anywhere in the document.
        var da = new HashSet<string>(
            ctx.Document.Constructs.SelectMany(c => c.Entities).OfType<AecPipeRun>().Select(p => p.Name),
            StringComparer.OrdinalIgnoreCase);
        var tien = RiserPrefix(he);
        // The first free number wins, so gaps are refilled: with OĐT-1 and OĐT-3 taken, the next
        // riser is OĐT-2.
        for (var i = 1; ; i++)
        {
            var ung = $"{tien}-{i}";
            if (da.Add(ung)) return ung;
        }
    }

    /// <summary>Gán màu và kiểu nét mặc định theo loại hệ ống; nạp kiểu nét từ danh mục nếu bản vẽ chưa có.</summary>
    public static void ApMauHe(ProjectDocument doc, AecPipeRun ong)
    {
        ong.ColorIndex = QuyTacHeOng.MauMacDinh(ong.SystemKind);
        var net = QuyTacHeOng.KieuNetMacDinh(ong.SystemKind);
        ong.LinetypeName = net;
        // The linetype is added only when the catalog defines it; otherwise the run keeps the name
        // without a definition in the drawing.
        if (!doc.Linetypes.Contains(net) && LinetypeCatalog.TryGet(net, out var dinhNghia)) doc.Linetypes.Types[net] = dinhNghia;
    }

    /// <summary>Cỡ + vật liệu mặc định theo loại hệ, dùng cho ống đứng và ống nối lại.</summary>
    public static (double cocMm, PipeMaterial vl) MacDinhCuaHe(PipeSystem he) => he switch
    {
        PipeSystem.Drain or PipeSystem.Vent or PipeSystem.SoilDrain => (110, PipeMaterial.Upvc),
        PipeSystem.WasteDrain => (75, PipeMaterial.Upvc),
        PipeSystem.StormDrain => (90, PipeMaterial.Upvc),
        _ => (25, PipeMaterial.Ppr)
    };

    /// <summary>
    /// Unlike riser names, only active entities are checked here, so a name in use elsewhere in the
    /// document can be handed out again.
    /// </summary>
    public static string NextPipeName(CommandContext ctx, PipeSystem he)
    {
        var da = new HashSet<string>(Pipes(ctx).Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
        var tien = PipePrefix(he);
        for (var i = 1; ; i++)
        {
            var ung = $"{tien}-{i}";
            if (da.Add(ung)) return ung;
        }
    }

    public static string TagPrefix(PlumbingFixtureKind kind) => kind switch
    {
        PlumbingFixtureKind.Lavatory => "L",
        PlumbingFixtureKind.WaterCloset => "X",
        PlumbingFixtureKind.Urinal => "T",
        PlumbingFixtureKind.FloorDrain => "PT",
        PlumbingFixtureKind.WashingMachine => "MG",
        PlumbingFixtureKind.RoofDrain => "PM",
        _ => "TB"
    };

    /// <summary>Một dòng súc tích cho lệnh liệt kê và phần mô tả trên bảng thuộc tính.</summary>
    public static string Describe(AecPipeRun p, PipeRunTally s)
    {
        // A blank or whitespace name shows as a placeholder so the line never starts empty.
        var tieuDe = string.IsNullOrWhiteSpace(p.Name) ? "(chưa đặt tên)" : p.Name;
        if (p.IsRiser)
            return $"{tieuDe} — ống đứng {p.SystemLabel}, {p.MaterialLabel} D{p.DiameterMm:0}, " +
                   $"dài {p.TrueLengthMm / 1000.0:0.00} m, phục vụ {s.FixtureCount} thiết bị";
        // Slope is shown only for drain runs; risers take the earlier branch and never show slope.
        var doc = p.IsDrain ? $", {p.SlopeLabel}" : "";
        return $"{tieuDe} — ống {p.SystemLabel} {p.MaterialLabel} D{p.DiameterMm:0}, " +
               $"dài {p.TrueLengthMm / 1000.0:0.00} m{doc}, phục vụ {s.FixtureCount} thiết bị";
    }
}
