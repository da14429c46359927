using System.Linq;
using GalbeLix.Core.Script;
using GalbeLix.Core.ScriptCad;

namespace GalbeLix.Core.ScriptBind
{
    /// <summary>
    /// Đổi một giá trị kịch bản ra chữ để hiện: chuỗi nguyên văn, số theo dạng bất biến,
    /// luận lý thành "t"/"nil", danh sách trong ngoặc.
    /// </summary>
    public static class ChuKichBan
    {
        public static string Hien(GiaTri gt) => gt switch
        {
            null => "",
            Chuoi c => c.Gia,
            SoEvrofen n => n.Gia.ToString(System.Globalization.CultureInfo.InvariantCulture),
            SoThuc d => SoKichBan.RaChu(d.Gia),
            LuanLy b => b.Gia ? "t" : "nil",
            DanhSach ds => "(" + string.Join(" ", ds.Phan.Select(Hien)) + ")",
            _ => GiaTri.ChuoiVietRa(gt),
        };
    }

    /// <summary>
    /// Tiện ích kiểm kiểu đối số cho các hàm kịch bản.
    /// </summary>
    internal static class TienIchKichBan
    {
        /// <summary>Đòi một danh sách, ngược lại báo lỗi sai kiểu.</summary>
        public static DanhSach CanDanhSach(GiaTri gt, string ham, ViTri vi)
            => gt as DanhSach ?? throw LoiTao.SaiKieu(ham + " cần một danh sách, nhận được «" + gt.TenKieu + "».", vi);

        /// <summary>Đòi một con số, ngược lại báo lỗi sai kiểu.</summary>
        public static double CanSo(GiaTri gt, string ham, ViTri vi)
        {
            if (!GiaTri.LaSo(gt)) throw LoiTao.SaiKieu(ham + " cần một con số, nhận được «" + gt.TenKieu + "».", vi);
            return GiaTri.SoThucCua(gt);
        }
    }
}
