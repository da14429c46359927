/*
 * Renames named objects of a chosen category through a RenameDraft, whose changes are rolled back
 * unless the dialog closes through OK. Picking a category fills the item list from the draft, and
 * picking an item copies its name into the old-name box. The rename button passes both names to
 * the draft and shows a warning for each rejected outcome.
 */
using System;
using System.Windows;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;

namespace GalbeLix.App
{
    /// <summary>
    /// Hộp thoại Đổi tên.
    /// Phần logic nằm ở <see cref="RenameDraft"/> trong Core;
    /// còn hộp thoại lo đấu nối và hiện thông báo
    /// </summary>
    public partial class RenameWindow : Window
    {
        readonly ProjectDocument _doc;

        /// <summary>
        /// Public so the caller can still read the draft after the dialog has closed.
        /// </summary>
        public RenameDraft Draft { get; }

        /// <summary>Trình bày một thông báo ra bên ngoài — nếu chưa gán thì dùng MessageBox.</summary>
        internal static Action<string, string>? HienThongBao { get; set; }

        public RenameWindow(ProjectDocument doc)
        {
            InitializeComponent();
            DatChu();
            _doc = doc;
            Draft = new RenameDraft(doc);
            // Categories are added in enum order so LoaiDangChon can cast the list index back to
            // RenameCategory; NhanLoai's default arm labels any value it does not list as Views.
            foreach (RenameCategory c in Enum.GetValues<RenameCategory>())
                LoaiList.Items.Add(NhanLoai(c));
            // The flag is cleared before the index is set so the resulting SelectionChanged
            // reaches Loai_Changed and fills the item list.
            _dangNap = false;
            LoaiList.SelectedIndex = 3;                      // Lớp
            // Đóng mà không bấm OK — nếu có gì đang chờ thì huỷ lại
            Closing += (_, _) => { if (DialogResult != true) Draft.Rollback(); };
        }

        /// <summary>
        /// Instance lookup, so this window's resources are searched as well as the application's; a
        /// missing or non-string resource gives the default text.
        /// </summary>
        string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

        void DatChu()
        {
            Title = Chuoi("Ren_TieuDe", "Đổi tên");
            NhanDoiTuong.Text = Chuoi("Ren_NhanDoiTuong", "Đối tượng có tên");
            NhanMuc.Text = Chuoi("Ren_NhanMuc", "Mục");
            NhanTenCu.Text = Chuoi("Ren_NhanTenCu", "Tên cũ:");
            NutDoiThanh.Content = Chuoi("Ren_NutDoiThanh", "Đổi thành:");
            NutOK.Content = Chuoi("Ren_NutOK", "OK");
            NutHuy.Content = Chuoi("Ren_NutHuy", "Hủy");
        }

        // Nhãn của từng loại, theo thứ tự RenameCategory
        string NhanLoai(RenameCategory c) => c switch
        {
            RenameCategory.Blocks => Chuoi("Ren_Loai_Khoi", "Khối"),
            RenameCategory.DetailViewStyle => Chuoi("Ren_Loai_ChiTiet", "Kiểu hình chi tiết"),
            RenameCategory.DimStyles => Chuoi("Ren_Loai_KichThuoc", "Kiểu kích thước"),
            RenameCategory.Layers => Chuoi("Ren_Loai_Lop", "Lớp"),
            RenameCategory.Linetypes => Chuoi("Ren_Loai_Net", "Kiểu nét"),
            RenameCategory.Material => Chuoi("Ren_Loai_VatLieu", "Vật liệu"),
            RenameCategory.MultileaderStyles => Chuoi("Ren_Loai_MLeader", "Kiểu dẫn nhiều đoạn"),
            RenameCategory.SectionViewStyle => Chuoi("Ren_Loai_MatCat", "Kiểu mặt cắt"),
            RenameCategory.TableStyles => Chuoi("Ren_Loai_Bang", "Kiểu bảng"),
            RenameCategory.TextStyles => Chuoi("Ren_Loai_Chu", "Kiểu chữ"),
            RenameCategory.Ucs => Chuoi("Ren_Loai_Ucs", "Hệ toạ độ người dùng"),
            RenameCategory.Viewports => Chuoi("Ren_Loai_Viewport", "Cửa sổ nhìn"),
            _ => Chuoi("Ren_Loai_View", "Khung nhìn"),       // RenameCategory.Views
        };

        /// <summary>
        /// With nothing selected the index is -1, and Math.Max maps it to the first category.
        /// </summary>
        RenameCategory LoaiDangChon => (RenameCategory)Math.Max(LoaiList.SelectedIndex, 0);

        // Cờ cấm vòng lặp — việc đổi SelectedIndex trong lúc nạp lại tự bắn SelectionChanged
        bool _dangNap = true;

        void NapMuc()
        {
            MucList.Items.Clear();
            // The list is emptied first, so losing the category selection leaves it blank rather
            // than showing stale names.
            if (LoaiList.SelectedIndex < 0) return;
            foreach (string ten in Draft.Items(LoaiDangChon)) MucList.Items.Add(ten);
        }

        void Loai_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_dangNap) return;
            NapMuc();
        }

        void Muc_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignored during reloads, and also when the selection is cleared, because SelectedItem
            // is then null.
            if (_dangNap || MucList.SelectedItem is not string ten) return;
            TenCuBox.Text = ten;
        }

        void Bao(string chu)
        {
            // When the hook is set it replaces the warning box.
            if (HienThongBao != null) HienThongBao("ZalleTia", chu);
            else MessageBox.Show(this, chu, "ZalleTia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        void DoiThanh_Click(object sender, RoutedEventArgs e)
        {
            // Null box text is passed as an empty string so the draft alone decides whether a name
            // is valid.
            switch (Draft.Rename(LoaiDangChon, TenCuBox.Text ?? "", TenMoiBox.Text ?? ""))
            {
                case RenameOutcome.InvalidNew: Bao(Chuoi("Ren_LoiTenMoi", "Tên mới không hợp lệ")); break;
                case RenameOutcome.DuplicateNew: Bao(Chuoi("Ren_LoiTrung", "Tên mới bị trùng")); break;
                case RenameOutcome.InvalidOld: Bao(Chuoi("Ren_LoiTenCu", "Tên cũ không hợp lệ")); break;
                default:
                    // Đổi tên xong thì nạp lại danh sách từ Core
                    _dangNap = true;
                    // The flag is raised around the reload so clearing the list does not run
                    // Muc_Changed, and the old-name box keeps its text; this branch covers success
                    // and any other outcome.
                    NapMuc();
                    _dangNap = false;
                    break;
            }
        }

        /// <summary>
        /// The Closing handler skips Rollback only when DialogResult is true, so this is the one
        /// path that keeps the renames.
        /// </summary>
        void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
