using System;
using System.Collections.Generic;

namespace GalbeLix.Core.Script;

/// <summary>Số nguyên.</summary>
public sealed class SoEvrofen : GiaTri
{
    public SoEvrofen(long gia, ViTri vi) : base(vi)
    {
        Gia = gia;
    }

    public SoEvrofen(long gia) : this(gia, ViTri.KhongRo)
    {
    }

    /// <summary>Giá trị lưu bằng 64 bit.</summary>
    public long Gia { get; }

    public override string TenKieu => "số nguyên";
}

/// <summary>Số thực (dấu chấm động, 64 bit).</summary>
public sealed class SoThuc : GiaTri
{
    public SoThuc(double gia, ViTri vi) : base(vi)
    {
        Gia = gia;
    }

    public SoThuc(double gia) : this(gia, ViTri.KhongRo)
    {
    }

    public double Gia { get; }

    public override string TenKieu => "số thực";
}

/// <summary>Chuỗi.</summary>
/// <remarks>Bất biến.</remarks>
public sealed class Chuoi : GiaTri
{
    public Chuoi(string gia, ViTri vi) : base(vi)
    {
        Gia = gia;
    }

    public Chuoi(string gia) : this(gia, ViTri.KhongRo)
    {
    }

    public string Gia { get; }

    public override string TenKieu => "chuỗi";
}

/// <summary>Ký hiệu.</summary>
public sealed class KyHieu : GiaTri
{
    public KyHieu(string ten, ViTri vi) : base(vi)
    {
        Ten = ten;
    }

    public KyHieu(string ten) : this(ten, ViTri.KhongRo)
    {
    }

    public string Ten { get; }

    public override string TenKieu => "ký hiệu";
}

/// <summary>Danh sách các giá trị.</summary>
public sealed class DanhSach : GiaTri
{
    /// <summary>
    /// The list is held as given, not copied.
    /// </summary>
    public DanhSach(IReadOnlyList<GiaTri> phan, ViTri vi) : base(vi)
    {
        Phan = phan;
    }

    public DanhSach(IReadOnlyList<GiaTri> phan) : this(phan, ViTri.KhongRo)
    {
    }

    public IReadOnlyList<GiaTri> Phan { get; }

    public override string TenKieu => "danh sách";
}

/// <summary>
/// Từ điển: ánh xạ khoá → giá trị, giữ thứ tự thêm vào; tra theo dạng mã nguồn của khoá.
/// </summary>
public sealed class TuDien : GiaTri
{
    /// <summary>
    /// Maps key text to an index in _muc; the list keeps insertion order and the map gives
    /// constant-time lookup.
    /// </summary>
    private readonly Dictionary<string, int> _viTri = new(StringComparer.Ordinal);
    private readonly List<KeyValuePair<GiaTri, GiaTri>> _muc = new();

    public TuDien(ViTri vi) : base(vi)
    {
    }

    public TuDien() : this(ViTri.KhongRo)
    {
    }

    public override string TenKieu => "từ điển";

    public int SoKhoa => _muc.Count;

    /// <summary>Giá trị dùng làm khoá được: chuỗi, số nguyên, ký hiệu, đúng/sai, hoặc tri thức có khoá ổn định.</summary>
    public static bool LamKhoaDuoc(GiaTri gt)
    {
        // Reals are excluded as keys, so only kinds with a fixed display text can be used.
        return gt is Chuoi or SoEvrofen or KyHieu or LuanLy || gt is ITuNoi { KhoaOnDinh: true };
    }

    /// <summary>
    /// Keys are matched by display text, so symbol abc and string "abc" stay distinct because the
    /// string gets quotes.
    /// </summary>
    internal static string ChuKhoa(GiaTri khoa) => ChuoiVietRa(khoa);

    public bool ThuTra(GiaTri khoa, out GiaTri gia)
    {
        if (_viTri.TryGetValue(ChuKhoa(khoa), out var o))
        {
            gia = _muc[o].Value;
            return true;
        }

        // On a miss the output is the empty list, not null, so callers must check the return
        // value.
        gia = Rong;
        return false;
    }

    public void Dat(GiaTri khoa, GiaTri gia)
    {
        var chu = ChuKhoa(khoa);
        if (_viTri.TryGetValue(chu, out var o))
        {
            // Overwriting keeps the first key object and its position; only the value changes.
            _muc[o] = new KeyValuePair<GiaTri, GiaTri>(_muc[o].Key, gia);
            return;
        }

        // Index is taken before Add, so it equals the new entry's position.
        _viTri[chu] = _muc.Count;
        _muc.Add(new KeyValuePair<GiaTri, GiaTri>(khoa, gia));
    }

    public IReadOnlyList<GiaTri> DanhSachKhoa()
    {
        var r = new GiaTri[_muc.Count];
        for (var i = 0; i < _muc.Count; i++)
        {
            r[i] = _muc[i].Key;
        }

        return r;
    }
}

/// <summary>Đúng/sai theo Salsa; hiển thị là <c>đúng</c> hoặc <c>sai</c>.</summary>
public sealed class LuanLy : GiaTri
{
    /// <summary>
    /// Only these two instances exist, since the constructor is private; Cua returns one of them.
    /// </summary>
    public static readonly LuanLy Dung = new(true);
    public static readonly LuanLy Sai = new(false);

    /// <summary>
    /// Boolean singletons carry no source position.
    /// </summary>
    private LuanLy(bool gia) : base(ViTri.KhongRo)
    {
        Gia = gia;
    }

    public bool Gia { get; }

    public override string TenKieu => "đúng/sai";

    public static LuanLy Cua(bool b) => b ? Dung : Sai;
}

/// <summary>Hàm người dùng: tên, tham số, thân và môi trường bắt được.</summary>
public sealed class HamNguoiDung : GiaTri
{
    public HamNguoiDung(
        string ten,
        IReadOnlyList<string> thamSo,
        IReadOnlyList<GiaTri> than,
        MoiTruong moiTruongBatDuoc,
        ViTri vi) : base(vi)
    {
        Ten = ten;
        ThamSo = thamSo;
        Than = than;
        MoiTruongBatDuoc = moiTruongBatDuoc;
    }

    public string Ten { get; }

    public IReadOnlyList<string> ThamSo { get; }

    public IReadOnlyList<GiaTri> Than { get; }

    /// <summary>Môi trường bắt được lúc tạo hàm.</summary>
    public MoiTruong MoiTruongBatDuoc { get; }

    public override string TenKieu => "hàm";
}

/// <summary>Vỏ chứa một <see cref="HamDungSan" /> để truyền dưới dạng giá trị.</summary>
public sealed class HamDungSanGiaTri : GiaTri
{
    public HamDungSanGiaTri(HamDungSan ham) : base(ViTri.KhongRo)
    {
        Ham = ham;
    }

    public HamDungSan Ham { get; }

    public override string TenKieu => "hàm";
}
