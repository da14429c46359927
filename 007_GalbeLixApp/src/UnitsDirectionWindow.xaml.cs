using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalbeLix.Core.Drafting;

namespace GalbeLix.App
{
    /// <summary>
    /// The direction control dialog: pick a base direction (East 0, North 90,
    /// West 180, South 270) or type a custom angle. <c>Select &lt;</c> closes this
    /// dialog so the direction can be picked off the canvas.
    /// </summary>
    public partial class UnitsDirectionWindow : Window
    {
        /// <summary>The base-direction angle in degrees; <c>0</c> is east.</summary>
        public double GocDo { get; private set; }

        /// <summary>
        /// <c>true</c> when the dialog closed to let the user pick the direction off the
        /// canvas.
        /// </summary>
        public bool YeuCauChon { get; private set; }

        // Set while the constructor fills the controls, so their handlers stay quiet.
        private bool _dangNap = true;

        public UnitsDirectionWindow(double gocDo)
        {
            InitializeComponent();
            DatChu();

            GocDo = gocDo;
            // Setting Text raises TextChanged, which _dangNap keeps quiet.
            GocBox.Text = UnitsDialogEngine.FormatBaseAngle(gocDo);

            // Exact comparison: 90.0001 selects Other, not North.
            if (gocDo == 0d)
                DongRadio.IsChecked = true;
            else if (gocDo == 90d)
                BacRadio.IsChecked = true;
            else if (gocDo == 180d)
                TayRadio.IsChecked = true;
            else if (gocDo == 270d)
                NamRadio.IsChecked = true;
            else
                KhacRadio.IsChecked = true;

            CapNhatO();
            _dangNap = false;
        }

        private string Chuoi(string khoa, string macDinh)
            => TryFindResource(khoa) as string ?? macDinh;

        private void DatChu()
        {
            Title = Chuoi("UndD_TieuDe", "Điều khiển hướng");
            NhomGocCoSo.Header = Chuoi("UndD_NhomGocCoSo", "Góc cơ sở");
            DongRadio.Content = Chuoi("UndD_Dong", "Đông");
            BacRadio.Content = Chuoi("UndD_Bac", "Bắc");
            TayRadio.Content = Chuoi("UndD_Tay", "Tây");
            NamRadio.Content = Chuoi("UndD_Nam", "Nam");
            KhacRadio.Content = Chuoi("UndD_Khac", "Khác");
            NutChon.Content = Chuoi("UndD_NutChon", "Chọn <");
            NhanGoc.Text = Chuoi("UndD_NhanGoc", "Góc:");
            LoiText.Text = Chuoi("UndD_LoiGoc", "Giá trị không hợp lệ.");
            NutOK.Content = Chuoi("UndD_NutOK", "OK");
            NutHuy.Content = Chuoi("UndD_NutHuy", "Hủy");
        }

        private void Loi(bool hien)
            => LoiText.Visibility = hien ? Visibility.Visible : Visibility.Hidden;

        // The angle box edits only for a custom direction.
        private void CapNhatO()
            => GocBox.IsEnabled = KhacRadio.IsChecked == true;

        // The base-direction angle the chosen button names (east, north, west, south), or
        // the typed angle for "Other", or no angle when that box does not parse.
        private double? GocDaChon()
        {
            if (DongRadio.IsChecked == true)
                return 0d;
            if (BacRadio.IsChecked == true)
                return 90d;
            if (TayRadio.IsChecked == true)
                return 180d;
            if (NamRadio.IsChecked == true)
                return 270d;
            return UnitsDialogEngine.TryParseBaseAngle(GocBox.Text, out double goc) ? goc : null;
        }

        private void Huong_Click(object sender, RoutedEventArgs e)
        {
            if (_dangNap)
                return;
            // A preset direction copies its angle into the box, so switching to Other starts from
            // that value; Other keeps the typed text.
            if (KhacRadio.IsChecked != true && GocDaChon() is double goc)
                GocBox.Text = UnitsDialogEngine.FormatBaseAngle(goc);
            CapNhatO();
            Loi(false);
        }

        private void Goc_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_dangNap)
                Loi(false);
        }

        private void Chon_Click(object sender, RoutedEventArgs e)
        {
            // Close so the direction-picking command can read the canvas.
            YeuCauChon = true;
            // Closes with a false result like Cancel; the caller must check YeuCauChon to tell the
            // two apart. GocDo keeps its constructor value.
            DialogResult = false;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Only Other can fail, when the typed angle does not parse; the dialog stays open with
            // the text selected for retyping and GocDo unchanged.
            if (GocDaChon() is not double goc)
            {
                Loi(true);
                GocBox.Focus();
                GocBox.SelectAll();
                return;
            }

            GocDo = goc;
            DialogResult = true;
        }
    }
}
