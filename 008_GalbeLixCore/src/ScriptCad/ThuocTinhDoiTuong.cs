using System.Globalization;
using System.Reflection;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.ScriptCad
{
    /// <summary>
    /// Đọc thuộc tính một vật theo tên bằng phản chiếu, kèm bảng bí danh:
    /// BEDAY → Thickness, BERONG → Width, CHIEUCAO → HeightMm,
    /// TEN → Name; ngoài ra đọc được trường tự đặt (<see cref="Entity.Properties"/>).
    /// Không giữ danh sách khoá cứng: thuộc tính mới của vật mới lộ ra cho kịch bản
    /// mà không phải sửa lõi.
    /// </summary>
    public static class ThuocTinhDoiTuong
    {
        /// <summary>
        /// Guards BiDanh for both registration and lookup, so DangKyBiDanh can run while scripts
        /// are reading properties.
        /// </summary>
        private static readonly object Khoa = new();

        /// <summary>
        /// Alias keys ignore case. Each maps to real property names that are tried in array order,
        /// and the first readable one wins.
        /// </summary>
        private static readonly Dictionary<string, string[]> BiDanh =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["BEDAY"] = ["Thickness", "ThicknessMm"],
                ["BEDAYTUONG"] = ["Thickness", "ThicknessMm"],
                ["BERONG"] = ["Width", "WidthMm"],
                ["CHIEUCAO"] = ["HeightMm", "Height"],
                ["CAODO"] = ["ElevationMm", "Elevation"],
                ["BANKINH"] = ["Radius"],
                ["NOIDUNG"] = ["Content"],
                ["DIENTICH"] = ["AreaMm2"],
                ["NHAN"] = ["Tag", "SpaceName", "StyleName", "BlockName", "Name"],
                ["TEN"] = ["Name", "SpaceName", "StyleName", "BlockName"],
            };

        /// <summary>Đăng ký thêm một bí danh (lần sau ghi đè). Dùng để mở rộng mà không sửa bảng.</summary>
        public static void DangKyBiDanh(string biDanh, params string[] tenThat)
        {
            if (string.IsNullOrWhiteSpace(biDanh) || tenThat.Length == 0) return;
            // The name is trimmed before storing, so that TryDoc, which also trims, finds it.
            // Registering the same alias again replaces the whole list.
            lock (Khoa) BiDanh[biDanh.Trim()] = tenThat;
        }

        /// <summary>
        /// Đọc thuộc tính. <c>true</c> + <paramref name="giaTri"/> là giá trị kiểu đơn
        /// (số/chuỗi/luận lý/vec); <c>false</c> nếu không có thuộc tính tên đó.
        /// </summary>
        public static bool TryDoc(Entity vat, string ten, out object? giaTri)
        {
            giaTri = "";
            if (vat == null || string.IsNullOrWhiteSpace(ten)) return false;
            string gon = ten.Trim();

            // A real property of the entity shadows an alias of the same name, and a custom field
            // is consulted only after both fail.
            if (TryDocPhanChieu(vat, gon, out giaTri)) return true;
            string[]? the;
            // Only the lookup is locked. The array is read outside the lock, since a later
            // registration swaps in a new array rather than changing it.
            lock (Khoa) BiDanh.TryGetValue(gon, out the);
            if (the != null)
                foreach (string t in the)
                    if (TryDocPhanChieu(vat, t, out giaTri)) return true;

            // Custom fields are matched by the trimmed name as given and never through aliases.
            // The comparer of Properties decides whether case matters.
            if (vat.Properties.TryGetValue(gon, out string? tu)) { giaTri = tu; return true; }
            return false;
        }

        /// <summary>Trường tự đặt theo tên (không bí danh, không phản chiếu).</summary>
        public static bool DocTuiTuDo(Entity vat, string ten, out string? giaTri)
        {
            giaTri = "";
            if (vat == null || string.IsNullOrWhiteSpace(ten)) return false;
            // Unlike TryDoc, this skips reflection entirely, so a custom field hidden by a
            // same-named property can still be read here.
            return vat.Properties.TryGetValue(ten.Trim(), out giaTri);
        }

        /// <summary>
        /// Tên các thuộc tính kiểu đơn và các trường tự đặt của một vật — để chẩn đoán
        /// khi một vật bị loại vì thiếu thuộc tính. Dùng cùng thước với TryDoc.
        /// </summary>
        public static IReadOnlyList<string> LietKe(Entity vat)
        {
            if (vat == null) return [];
            var tap = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            System.Type t = vat.GetType();
            PropertyInfo[] thuocTinh = t.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < thuocTinh.Length; i++)
            {
                PropertyInfo p = thuocTinh[i];
                // Indexers and non-simple types are excluded, which mirrors the filter in
                // TryDocPhanChieu, so every listed property name is one TryDoc can read.
                if (p.GetIndexParameters().Length == 0 && LaKieuDon(p.PropertyType)) tap.Add(p.Name);
            }
            // A custom field that shares a name with a property differing only in case collapses
            // into one entry, because the set ignores case.
            foreach (string tu in vat.Properties.Keys) tap.Add(tu);
            var ds = new string[tap.Count];
            int k = 0;
            foreach (string a in tap) ds[k++] = a;
            return ds;
        }

        /// <summary>
        /// Đổi một giá trị .NET ra chuỗi: số theo <see cref="SoKichBan"/>, luận lý thành
        /// "1"/"0", véc tơ thành "x,y", null thành chuỗi rỗng.
        /// </summary>
        public static string RaChu(object? giaTri) => giaTri switch
        {
            double d => SoKichBan.RaChu(d),
            float f => SoKichBan.RaChu(f),
            int i => SoKichBan.RaChu(i),
            long l => l.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "1" : "0",
            Vec2 v => SoKichBan.RaChu(v.X) + "," + SoKichBan.RaChu(v.Y),
            null => "",
            var khac => khac.ToString() ?? "",
        };

        /// <summary>
        /// Kiểu đơn: enum, chuỗi, số, luận lý, Guid, Vec2 (kể cả dạng Nullable).
        /// </summary>
        private static bool LaKieuDon(System.Type t)
        {
            // A Nullable<double> is judged by double, so nullable numeric properties are still
            // readable. Their null value is rejected later in TryDocPhanChieu.
            System.Type goc = System.Nullable.GetUnderlyingType(t) ?? t;
            return goc.IsEnum || goc == typeof(string)
                || goc == typeof(double) || goc == typeof(float) || goc == typeof(int)
                || goc == typeof(long) || goc == typeof(bool) || goc == typeof(System.Guid)
                || goc == typeof(Vec2);
        }

        private static bool TryDocPhanChieu(Entity vat, string ten, out object? giaTri)
        {
            giaTri = "";
            PropertyInfo? p = vat.GetType()
                .GetProperty(ten, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanRead || p.GetIndexParameters().Length != 0) return false;
            if (!LaKieuDon(p.PropertyType)) return false;
            try
            {
                object? v = p.GetValue(vat);
                // A null value counts as "not present", which lets TryDoc fall through to the next
                // alias or to the custom fields.
                if (v == null) return false;
                giaTri = v;
                return true;
            }
            catch (TargetInvocationException) { return false; }
            catch (System.Exception) { return false; }
        }
    }
}
