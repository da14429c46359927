namespace GalbeLix.Core.Script;

/// <summary>FACADE — bộ đọc + bộ chạy.</summary>
public sealed class BoThongDich
{
    private readonly BoDinhTri _boDinhTri;

    /// <summary>
    /// Tạo facade với bộ hàm đã đăng ký sẵn và môi trường toàn cục có sẵn đúng-sai.
    /// </summary>
    public BoThongDich(BangHam? bang = null, HanMuc? hanMuc = null, IDongLenh? dongLenh = null)
    {
        // Each facade owns its own evaluator, so limits and output are per facade.
        Bang = bang ?? BangHam.MacDinh();
        HanMuc = hanMuc ?? Script.HanMuc.MacDinh;
        _boDinhTri = new BoDinhTri(Bang, HanMuc, dongLenh);

        // The global environment outlives each Chay call, so definitions from one run stay visible
        // to the next.
        ToanCuc = new MoiTruong(null);
        ToanCuc.DatTaiDay("đúng", LuanLy.Dung);
        ToanCuc.DatTaiDay("sai", LuanLy.Sai);
        ToanCuc.DatTaiDay("rỗng", GiaTri.Rong);
        // Chữ Lisp quen mắt, mang sẵn nghĩa «đúng/sai».
        ToanCuc.DatTaiDay("t", LuanLy.Dung);
        ToanCuc.DatTaiDay("nil", LuanLy.Sai);
    }

    public BangHam Bang { get; }
    public HanMuc HanMuc { get; }

    /// <summary>Môi trường toàn cục, dùng chung cho mọi lần chạy của facade này.</summary>
    public MoiTruong ToanCuc { get; }

    public KetQuaChay Chay(string nguon)
    {
        // Resets the per-run state before reading, so a syntax error still reports the fresh run's
        // counters.
        _boDinhTri.BatDauLuotChay();
        try
        {
            var cac = BoDoc.Doc(nguon, HanMuc);
            // Định trị lần lượt từng giá trị gốc; kết quả là giá trị của cái cuối.
            GiaTri cuoi = GiaTri.Rong;
            // Values run in order; if one throws, the rest are skipped and globals set earlier
            // stay set.
            foreach (var gt in cac)
            {
                cuoi = _boDinhTri.DinhTri(gt, ToanCuc);
            }
            return KetQuaChay.Xong(cuoi, ChupDongRa(), _boDinhTri.SoBuocDaDung);
        }
        catch (LoiKichBanException loi)
        {
            return KetQuaChay.Hong(loi.Loi, ChupDongRa(), _boDinhTri.SoBuocDaDung);
        }
        catch (Exception e)
        {
            return KetQuaChay.Hong(
                new LoiKichBan(LoaiLoi.NoiBo, "bộ thông dịch gặp lỗi ngoài dự tính: " + e.Message, ViTri.KhongRo),
                ChupDongRa(),
                _boDinhTri.SoBuocDaDung);
        }
    }

    /// <summary>
    /// Copied so the result does not change when a later run writes more output.
    /// </summary>
    private IReadOnlyList<string> ChupDongRa() => _boDinhTri.DongRa.ToArray();
}
