/*
 * Converts dimension and multileader data between GalbeLix's CadDimension/CadMLeader and ACadSharp
 * DWG entities, using extended data to carry what plain DWG entities cannot. GhiXDataKichThuoc and
 * GanXDataKichThuoc are a matched writer and reader for dimensions. Style overrides go under
 * AppAcad as code/value pairs after a DStyle marker. Extra dimension features go under
 * AppKichThuocRieng as tagged groups (BRK, ARC, JOG, JCT, ASC, INS), and the reader must follow
 * the writer's record layout exactly. GhiMLeader emits one MultiLeader plus an ML1 record block
 * under AppMLeaderRieng, which the importers prefer through TuXDataMLeader before falling back to
 * geometry.
 */
using System;
using System.Collections.Generic;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using GalbeLix.Core;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using LibArc = ACadSharp.Entities.Arc;
using LibCircle = ACadSharp.Entities.Circle;
using LibEllipse = ACadSharp.Entities.Ellipse;
using CSMath;
using System.Linq;
using LibMLeader = ACadSharp.Entities.MultiLeader;
using LibLeader = ACadSharp.Entities.Leader;
using MLeaderObj = ACadSharp.Objects.MultiLeaderObjectContextData;
using Entity = ACadSharp.Entities.Entity;

namespace GalbeLix.IO.Dwg;

public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    /// <summary>
    /// Writes two independent XData blocks onto the exported dimension. Either block is skipped
    /// entirely when it would be empty. If the entity already holds data for an app, the existing
    /// data is kept and the new block is dropped. GanXDataKichThuoc reads both blocks back in the
    /// same record order.
    /// </summary>
    private static void GhiXDataKichThuoc(CadDocument cad, Dimension ac, CadDimension dim)
    {
        // Bộ kiểu kích thước: chỉ kích thước có kiểu riêng mới mang XData ACAD
        // (DSTYLE + các cặp mã/giá trị trong cặp ngoặc điều khiển).
        if (dim.HasStyleOverrides)
        {
            // The override block opens with the DStyle string and an opening control string. The
            // closing control string is appended only once at least one pair has been written.
            var dsData = new List<ExtendedDataRecord>
            {
                new ExtendedDataString(DStyle),
                new ExtendedDataControlString(false)
            };
            bool coGhi = false;
            // Only keys listed in BienDeKieu are exported. Each key becomes a 16-bit code followed
            // by the value record built by GiaTriDe.
            foreach (var (key, code, distance) in BienDeKieu)
            {
                if (!dim.StyleOverrides.TryGetValue(key, out var raw)) continue;
                // Values are parsed with the invariant culture, so "2.5" is read the same on any
                // machine. Text that does not parse, or parses to NaN or infinity, is skipped
                // rather than written.
                if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double gia) || !double.IsFinite(gia)) continue;
                dsData.Add(new ExtendedDataInteger16(code));
                dsData.Add(GiaTriDe(distance, gia));
                coGhi = true;
            }
            // If no override survived parsing, nothing is attached, so no AppAcad block with only
            // the opening marker is ever written.
            if (coGhi)
            {
                dsData.Add(new ExtendedDataControlString(true));
                // DamBaoApp runs before cad.AppIds is indexed by name, so the lookup that follows
                // can find the entry.
                DamBaoApp(cad, AppAcad);
                if (!ac.ExtendedData.ContainsKey(cad.AppIds[AppAcad]))
                    ac.ExtendedData.Add(cad.AppIds[AppAcad], new ExtendedData(dsData));
            }
        }

        // Dữ liệu riêng MEP'o CAD.
        var records = new List<ExtendedDataRecord>();
        // Kích thước gãy: ngưỡng bật + các đoạn bị cắt.
        if (dim.DimBreakEnabled || dim.DimBreaks.Count > 0)
        {
            // BRK layout: tag, enabled flag (0/1), span count, then one Start/End real pair per
            // span.
            records.Add(new ExtendedDataString("BRK"));
            records.Add(new ExtendedDataInteger16((short)(dim.DimBreakEnabled ? 1 : 0)));
            // The count and the Take below share the 32767 limit, so the stored count always
            // equals the number of pairs written and still fits the Int16 record.
            records.Add(new ExtendedDataInteger16((short)Math.Min(dim.DimBreaks.Count, 32767)));
            foreach (var span in dim.DimBreaks.Take(32767))
            {
                records.Add(new ExtendedDataReal(span.Start));
                records.Add(new ExtendedDataReal(span.End));
            }
        }
        if (dim.IsArcLength)
        {
            // ARC layout: tag, mid point X and Y, a flag that is 1 when a non-blank text override
            // exists, and a 0/1 orientation flag from HaiDauNguocKim.
            records.Add(new ExtendedDataString("ARC"));
            records.Add(new ExtendedDataReal(dim.ArcMid.X));
            records.Add(new ExtendedDataReal(dim.ArcMid.Y));
            records.Add(new ExtendedDataInteger16((short)(!string.IsNullOrWhiteSpace(dim.TextOverride) ? 1 : 0)));
            // When TryArcCircle fails, for example with three collinear points, the orientation
            // flag is written as 0 without calling HaiDauNguocKim.
            bool cwArc = CadDimension.TryArcCircle(dim.Start, dim.ArcMid, dim.End, out Vec2 cArc, out _)
                      && HaiDauNguocKim(cArc, dim.Start, dim.ArcMid, dim.End).Item3;
            records.Add(new ExtendedDataInteger16((short)(cwArc ? 1 : 0)));
        }
        // A zero or negative jog offset writes no JOG group, so on import JogOffsetMm keeps
        // whatever value the new CadDimension starts with.
        if (dim.JogOffsetMm > 0)
        {
            records.Add(new ExtendedDataString("JOG"));
            records.Add(new ExtendedDataReal(dim.JogOffsetMm));
        }
        if (dim.JogCenter is { } jogC)
        {
            // Without an explicit jog location, the centre is written twice, and the trailing flag
            // 0 tells the reader to leave JogLocation unset.
            Vec2 jogT = dim.JogLocation ?? jogC;
            records.Add(new ExtendedDataString("JCT"));
            records.Add(new ExtendedDataReal(jogC.X));
            records.Add(new ExtendedDataReal(jogC.Y));
            records.Add(new ExtendedDataReal(jogT.X));
            records.Add(new ExtendedDataReal(jogT.Y));
            records.Add(new ExtendedDataInteger16((short)(dim.JogLocation is null ? 0 : 1)));
        }
        if (dim.AssocLast1 is { } aa1 && dim.AssocLast2 is { } aa2)
        {
            records.Add(new ExtendedDataString("ASC"));
            records.Add(new ExtendedDataReal(aa1.X)); records.Add(new ExtendedDataReal(aa1.Y));
            records.Add(new ExtendedDataReal(aa2.X)); records.Add(new ExtendedDataReal(aa2.Y));
            // The host segment index is clamped to 0..32767 to fit an Int16. For example, -1 is
            // stored as 0.
            records.Add(new ExtendedDataInteger16((short)Math.Clamp(dim.AssocHostSegment, 0, 32767)));
        }
        // Kiểm tra: chú giải (để trống khi không có).
        if (dim.InspectEnabled)
        {
            records.Add(new ExtendedDataString("INS"));
            // A null label is written as an empty string, and the reader turns an empty string
            // back into null.
            records.Add(new ExtendedDataString(dim.InspectLabel ?? ""));
        }
        if (records.Count > 0)
        {
            DamBaoApp(cad, AppKichThuocRieng);
            if (!ac.ExtendedData.ContainsKey(cad.AppIds[AppKichThuocRieng]))
                ac.ExtendedData.Add(cad.AppIds[AppKichThuocRieng], new ExtendedData(records));
        }
    }

    /// <summary>
    /// Fills cd from the entity's XData and returns the same instance. With no XData at all, cd is
    /// returned unchanged.
    /// </summary>
    private static CadDimension GanXDataKichThuoc(CadDimension cd, Dimension ac)
    {
        var ext = ac.ExtendedData;
        if (ext is null) return cd;
        if (ext.TryGet(AppAcad, out var axd))  // dieu chinh theo kieu kích thuoc
        {
            var rs = axd.Records;
            bool dong = false;
            // Scanning starts only after the DStyle marker has been seen. From then on, each Int16
            // is taken as a code and the record after it as its value.
            for (int i = 0; i < rs.Count; i++)
            {
                if (rs[i] is ExtendedDataString s && s.Value == DStyle) { dong = true; continue; }
                if (!dong || rs[i] is not ExtendedDataInteger16 cm || i + 1 >= rs.Count) continue;
                // A value may come back as a real, Int16 or Int32 record. Any other type makes the
                // pair unusable.
                double? gia = rs[i + 1] switch
                {
                    ExtendedDataReal r => r.Value,
                    ExtendedDataInteger16 g16 => g16.Value,
                    ExtendedDataInteger32 g => g.Value,
                    _ => null
                };
                if (gia is not { } v || !double.IsFinite(v)) continue;
                var bien = BienDeKieu.FirstOrDefault(b => b.Code == cm.Value);
                // A code missing from BienDeKieu gives the default tuple with a null Key, so
                // nothing is stored and the scan moves on by one record only.
                if (bien.Key is null) continue;
                // The "R" round-trip format keeps the full double precision in the string, so
                // parsing it again on export gives the same value.
                cd.StyleOverrides[bien.Key] = v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                // Skips the value record, so a matched pair consumes two records.
                i++;
            }
        }
        if (ext.TryGet(AppKichThuocRieng, out var x))
        {
            var rs = x.Records;
            // Reads a real at idx. It returns 0 when idx is past the end or the record is not a
            // real, which keeps short or odd groups from throwing.
            double Re(int idx) => idx < rs.Count && rs[idx] is ExtendedDataReal r ? r.Value : 0;
            // Every string record is treated as a possible group tag. Each case moves i to the
            // last record of its group, and the loop's own increment then reaches the next tag.
            for (int i = 0; i < rs.Count; i++)
            {
                if (rs[i] is not ExtendedDataString s) continue;
                switch (s.Value)
                {
                    case "BRK":
                        if (i + 2 >= rs.Count || rs[i + 1] is not ExtendedDataInteger16 cm || rs[i + 2] is not ExtendedDataInteger16 sl) break;
                        cd.DimBreakEnabled = cm.Value != 0;
                        var spans = new List<DimBreakSpan>();
                        int j = i + 3; int dem = 0;
                        // At most sl pairs are read, and reading stops early when fewer than two
                        // records remain. For example, with a count of 3 but only 4 records after
                        // it, just 2 spans are rebuilt.
                        while (dem < sl.Value && j + 1 < rs.Count)
                        {
                            spans.Add(new DimBreakSpan(Re(j), Re(j + 1))); dem++; j += 2;
                        }
                        cd.DimBreaks = spans;
                        // Sets i to the index before j, so the for-loop increment resumes exactly
                        // at the first record after the last pair read.
                        i = j - 1;
                        break;
                    case "ARC":
                        if (i + 3 >= rs.Count) break;
                        cd.IsArcLength = true;
                        cd.ArcMid = new Vec2(Re(i + 1), Re(i + 2));
                        // Flag 0 means no text override was present at export, so any override
                        // text on cd is cleared.
                        if (rs[i + 3] is ExtendedDataInteger16 viTri && viTri.Value == 0) cd.TextOverride = null;
                        i += 3;
                        // The orientation flag is optional here. When present and equal to 1,
                        // Start and End are swapped.
                        if (i + 1 >= rs.Count || rs[i + 1] is not ExtendedDataInteger16 nguocCu) break;
                        if (nguocCu.Value == 1) (cd.Start, cd.End) = (cd.End, cd.Start);
                        i++;
                        break;
                    case "JOG":
                        if (i + 1 >= rs.Count) break;
                        cd.JogOffsetMm = Re(i + 1);
                        i++;
                        break;
                    case "JCT":
                        if (i + 5 >= rs.Count) break;
                        cd.JogCenter = new Vec2(Re(i + 1), Re(i + 2));
                        // JogLocation is restored only when the flag is nonzero, matching the
                        // writer's use of the centre as a placeholder.
                        if (rs[i + 5] is ExtendedDataInteger16 jt && jt.Value != 0)
                            cd.JogLocation = new Vec2(Re(i + 3), Re(i + 4));
                        i += 5;
                        break;
                    case "ASC":
                        if (i + 5 >= rs.Count) break;
                        cd.AssocLast1 = new Vec2(Re(i + 1), Re(i + 2));
                        cd.AssocLast2 = new Vec2(Re(i + 3), Re(i + 4));
                        cd.AssocHostSegment = rs[i + 5] is ExtendedDataInteger16 hoSoDoan ? hoSoDoan.Value : 0;
                        i += 5;
                        break;
                    case "INS":
                        if (i + 1 >= rs.Count || rs[i + 1] is not ExtendedDataString ins) break;
                        cd.InspectEnabled = true;
                        cd.InspectLabel = string.IsNullOrEmpty(ins.Value) ? null : ins.Value;
                        i++; break;
                }
            }
        }
        return cd;
    }

    /// <summary>
    /// Builds one MultiLeader for the whole CadMLeader, however many arrows it has, and yields it
    /// as the single item of the sequence.
    /// </summary>
    private static IEnumerable<Entity> GhiMLeader(CadDocument cad, CadMLeader ml)
    {
        // Đa chỉ-dẫn nhiều mũi tên -> nhiều nhánh trong CÙNG một đối tượng.
        DamBaoApp(cad, AppMLeaderRieng);
        var appId = cad.AppIds[AppMLeaderRieng];

        // A text height of zero or less falls back to CaoChuKetCau.
        double chu = ml.TextHeight > 0 ? ml.TextHeight : CaoChuKetCau;
        double muiTen = 100;

        // The property override flags mark landing, dogleg, gap, distance, arrow size, content
        // type and text height as set on the entity itself.
        var mld = new LibMLeader
        {
            ContentType = string.IsNullOrEmpty(ml.Text)
                ? ACadSharp.Objects.LeaderContentType.None
                : ACadSharp.Objects.LeaderContentType.MText,
            // Đặt đoạn nằm ngang & cờ ghi đè tường minh, KHÔNG dựa vào giá trị mặc định của ACadSharp.
            EnableLanding = ml.HasLanding,
            EnableDogleg = ml.HasLanding,
            LandingDistance = ml.LandingLength,
            ArrowheadSize = muiTen,
            ScaleFactor = 1.0,
            PropertyOverrideFlags = MultiLeaderPropertyOverrideFlags.EnableLanding
                | MultiLeaderPropertyOverrideFlags.LandingGap
                | MultiLeaderPropertyOverrideFlags.EnableDogleg
                | MultiLeaderPropertyOverrideFlags.LandingDistance
                | MultiLeaderPropertyOverrideFlags.ArrowheadSize
                | MultiLeaderPropertyOverrideFlags.ContentType
                | MultiLeaderPropertyOverrideFlags.TextHeight,
        };

        // Scale, arrow size, text height and the three anchor points are also copied into the
        // context data, with all anchors placed at the landing point.
        var ctx = mld.ContextData;
        ctx.ScaleFactor = 1.0;
        ctx.ArrowheadSize = muiTen;
        ctx.TextHeight = chu;
        ctx.LandingGap = 0;
        ctx.HasTextContents = !string.IsNullOrEmpty(ml.Text);
        ctx.TextLabel = string.IsNullOrEmpty(ml.Text) ? "" : MTextFormat.ToExchange(ml.Text);
        ctx.TextLocation = new XYZ(ml.LandingPoint.X, ml.LandingPoint.Y, 0);
        ctx.ContentBasePoint = new XYZ(ml.LandingPoint.X, ml.LandingPoint.Y, 0);
        ctx.BasePoint = new XYZ(ml.LandingPoint.X, ml.LandingPoint.Y, 0);
        // A text style is assigned only when the document has one named "Standard". Otherwise the
        // context keeps its existing style.
        if (cad.TextStyles.TryGetValue("Standard", out var style)) ctx.TextStyle = style;

        // Mọi mũi tên ở một phía đi chung MỘT nhánh, khác phía thì nhánh khác.
        // Đoạn ngang xuất một lần trên đầu nhánh dùng chung.
        int chiSo = 0;
        // Arrows are grouped by side: key 1 when the landing point lies at or to the right of the
        // arrow, and -1 otherwise. The key also becomes the root's X direction. For example, with
        // landing X 10 and arrows at X 0, 5 and 20, the arrows at 0 and 5 share root 1 and the
        // arrow at 20 gets root -1.
        foreach (var nhom in ml.ArrowPoints.GroupBy(a => ml.LandingPoint.X >= a.X ? 1 : -1))
        {
            // Each root's connection point comes from LandingStartFor, called with the first arrow
            // of its group.
            var layDiem = nhom.First();
            var batDau = ml.LandingStartFor(layDiem);
            var nguon = new MLeaderObj.LeaderRoot
            {
                ConnectionPoint = new XYZ(batDau.X, batDau.Y, 0),
                Direction = new XYZ(nhom.Key, 0, 0),
                LandingDistance = ml.HasLanding ? ml.LandingLength : 0,
                ContentValid = true,
                LeaderIndex = chiSo,
            };
            foreach (var mt in nhom)
            {
                var doan = new MLeaderObj.LeaderLine { Index = chiSo++ };
                doan.Points.Add(new XYZ(mt.X, mt.Y, 0));
                nguon.Lines.Add(doan);
            }
            ctx.LeaderRoots.Add(nguon);
        }

        // ZALLETIA_MLEADER: mũi tên chủ + điểm neo, + các mũi tên phụ với chữ dài đa đoạn.
        var data = new List<ExtendedDataRecord>
        {
            new ExtendedDataString("ML1"),
            new ExtendedDataReal(ml.ArrowPoint.X), new ExtendedDataReal(ml.ArrowPoint.Y),
            new ExtendedDataReal(ml.LandingPoint.X), new ExtendedDataReal(ml.LandingPoint.Y),
            new ExtendedDataReal(ml.LandingLength),
            new ExtendedDataReal(ml.TextHeight),
            new ExtendedDataInteger16((short)ml.ExtraArrowPoints.Count),
        };
        // Each extra arrow adds an X,Y real pair after its count, in list order.
        foreach (var p in ml.ExtraArrowPoints) { data.Add(new ExtendedDataReal(p.X)); data.Add(new ExtendedDataReal(p.Y)); }
        var noiDung = ml.Text ?? "";
        // This is a ceiling division: a text of n characters is split into ceil(n /
        // DoDaiMotMangXData) string records. For example, 600 characters at a chunk length of 250
        // give 3 chunks of 250, 250 and 100. Empty or null text gives 0 chunks.
        int soMang = (noiDung.Length + DoDaiMotMangXData - 1) / DoDaiMotMangXData;
        data.Add(new ExtendedDataInteger16((short)soMang));
        for (int i = 0; i < soMang; i++)
            data.Add(new ExtendedDataString(noiDung.Substring(i * DoDaiMotMangXData,
                Math.Min(DoDaiMotMangXData, noiDung.Length - i * DoDaiMotMangXData))));
        mld.ExtendedData.Add(appId, new ExtendedData(data));

        yield return mld;
    }

    /// <summary>Dựng lại chỉ-dẫn từ MultiLeader để bản mở trong GalbeLix vẫn là một đối tượng chỉ-dẫn.</summary>
    private static CadMLeader? DocMultiLeader(LibMLeader mld, Guid layerId, Guid levelId)
    {
        // The XData copy wins when TuXDataMLeader can rebuild a leader from it. Otherwise the
        // leader is rebuilt from the MultiLeader's own geometry.
        if (mld.ExtendedData != null
            && mld.ExtendedData.TryGet(AppMLeaderRieng, out var x)
            && TuXDataMLeader(x.Records, layerId, levelId) is { } ml0)
            return ml0;
        var ctx = mld.ContextData;
        if (ctx is null) return null;
        // The main root is the first one with a line that has at least one point. The arrow list
        // takes the first point of every such line across all roots.
        var goc = ctx.LeaderRoots.FirstOrDefault(r => r.Lines.Any(l => l.Points.Count > 0));
        // Gồm mọi nhánh của mọi phía.
        var mstren = ctx.LeaderRoots.SelectMany(r => r.Lines).Where(l => l.Points.Count > 0)
            .Select(l => new Vec2(l.Points[0].X, l.Points[0].Y)).ToList();
        if (goc is null || mstren.Count == 0) return null;
        var dd = new Vec2(goc.ConnectionPoint.X, goc.ConnectionPoint.Y);
        var huong = new Vec2(goc.Direction.X, goc.Direction.Y);
        // The landing is used only when it is enabled and both the distance and the direction are
        // non-negligible. The landing point is then the connection point moved along the
        // normalized direction. For example, connection (10,0), direction (1,0) and distance 50
        // give (60,0).
        bool coSuot = mld.EnableLanding && goc.LandingDistance > 1e-9 && huong.Length > 1e-9;
        var bhmc = coSuot ? dd + huong.Normalized() * goc.LandingDistance : dd;
        double chu = ctx.TextHeight > 0 ? ctx.TextHeight : CaoChuKetCau;
        string noi = "";
        if (!string.IsNullOrEmpty(ctx.TextLabel))
            noi = MapMText(new MText(ctx.TextLabel) { Height = chu }, layerId, levelId).Content;
        var ml = new CadMLeader
        {
            ArrowPoint = mstren[0],
            LandingPoint = bhmc,
            LandingLength = coSuot ? goc.LandingDistance : 0,
            TextHeight = chu,
            Text = noi,
            LayerId = layerId,
            LevelId = levelId,
        };
        // The first arrow becomes ArrowPoint and each remaining one is added through AddLeader.
        foreach (var md in mstren.Skip(1)) ml.AddLeader(md);
        return ml;
    }

    // Nhãn đầu tiên trong XData ZALLETIA_MLEADER của đối tượng (null nếu không có).
    private static string? NhanMLeaderRieng(Entity ac)
    {
        if (ac.ExtendedData is null || !ac.ExtendedData.TryGet(AppMLeaderRieng, out var x)) return null;
        // Returns the value of the first string record in the block. For a block written by
        // GhiMLeader, that is "ML1".
        return x.Records.OfType<ExtendedDataString>().FirstOrDefault()?.Value;
    }

    private static bool LaThanhPhanPhuMLeader(Entity ac)
    {
        var nhan = NhanMLeaderRieng(ac);
        // True only for entities whose first tag is "EXT" or "TXT". A missing block or any other
        // tag gives false.
        return nhan == "EXT" || nhan == "TXT";
    }

    /// <summary>Dựng lại chỉ-dẫn từ Leader mang XData ZALLETIA_MLEADER.</summary>
    private static CadMLeader? DocMLeader(LibLeader leader, Guid layerId, Guid levelId)
    {
        // Unlike DocMultiLeader, a Leader has no geometry fallback here: without the block, null
        // is returned.
        if (leader.ExtendedData is null || !leader.ExtendedData.TryGet(AppMLeaderRieng, out var x))
            return null;
        return TuXDataMLeader(x.Records, layerId, levelId);
    }
}
