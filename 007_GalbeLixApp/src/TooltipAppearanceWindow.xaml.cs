using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace GalbeLix.App
{
    /// <summary>
    /// Tooltip appearance dialog: background color, text color, size, transparency
    /// and which tooltips the settings apply to.
    /// </summary>
    public partial class TooltipAppearanceWindow : Window
    {
        /// <summary>
        /// Clamped incoming transparency, kept so a value above the slider's 90 maximum survives
        /// when the slider is left untouched.
        /// </summary>
        private readonly int _trongSuotGoc;
        private int _nen;
        private int _chu;

        /// <summary><c>0..6</c>.</summary>
        public int Co { get; private set; }

        /// <summary><c>0..100</c>.</summary>
        public int TrongSuot { get; private set; }

        public bool ApDungTatCa { get; private set; }

        /// <summary>AutoCAD Color Index (<c>1..255</c>) for the background color; <c>-1</c> when none is chosen.</summary>
        public int MauNenAci => _nen;

        /// <summary>AutoCAD Color Index (<c>1..255</c>) for the text color; <c>-1</c> when none is chosen.</summary>
        public int MauChuAci => _chu;

        /// <param name="mauNen">ACI <c>1..255</c> (or <c>-1</c>) of the current background color.</param>
        /// <param name="mauChu">ACI <c>1..255</c> (or <c>-1</c>) of the current text color.</param>
        /// <param name="apDungTatCa">
        /// <c>true</c> applies the settings to every drafting tooltip; <c>false</c>
        /// applies them only to Dynamic Input tooltips.
        /// </param>
        public TooltipAppearanceWindow(int co, int trongSuot, bool apDungTatCa, int mauNen, int mauChu)
        {
            InitializeComponent();
            DatChu();

            _trongSuotGoc = Math.Clamp(trongSuot, 0, 100);
            Co = Math.Clamp(co, 0, 6);
            TrongSuot = _trongSuotGoc;
            ApDungTatCa = apDungTatCa;

            CoSlider.Value = Co;
            // The slider stops at 90, so a stored 95 is shown as 90 here.
            TrongSuotSlider.Value = Math.Min(_trongSuotGoc, 90);
            ApDungTatCaRadio.IsChecked = apDungTatCa;
            ApDungDongRadio.IsChecked = !apDungTatCa;

            DatMauNen(mauNen);
            DatMauChu(mauChu);
            CapNhatSo();
        }

        private string Chuoi(string khoa, string macDinh)
            => TryFindResource(khoa) as string ?? macDinh;

        private void DatChu()
        {
            Title = Chuoi("Ds_TieuDeTooltip", "Tooltip Appearance");
            NhanMauNen.Text = Chuoi("Ds_MauNenTooltip", "Background color");
            NhanMauChu.Text = Chuoi("Ds_MauChuTooltip", "Text color");
            NhanCo.Text = Chuoi("Ds_CoTooltip", "Size");
            NhanTrongSuot.Text = Chuoi("Ds_TrongSuotTooltip", "Transparency");
            NhomApDung.Header = Chuoi("Ds_ApDungTooltip", "Apply to");
            ApDungTatCaRadio.Content = Chuoi("Ds_TooltipMoiThu", "Override OS settings for all drafting tooltips");
            ApDungDongRadio.Content = Chuoi("Ds_TooltipChiDong", "Use settings only for Dynamic Input tooltips");
            NutOK.Content = Chuoi("Opt_NutOK", "OK");
            NutHuy.Content = Chuoi("Opt_NutHuy", "Cancel");
        }

        /// <summary>Applies the ACI clicked in the background-color swatch picker.</summary>
        /// <param name="aci">ACI <c>1..255</c>, or <c>-1</c> for none.</param>
        public void DatMauNen(int aci)
        {
            _nen = ChuanHoaAci(aci);
            // With no color chosen (-1), the swatch shows a grey placeholder instead of an ACI
            // color.
            MauNenMau.Fill = new SolidColorBrush(
                _nen < 0 ? Color.FromRgb(0x98, 0x98, 0x98) : MainWindow.RgbCuaAci(_nen));
        }

        /// <summary>Applies the ACI clicked in the text-color swatch picker.</summary>
        /// <param name="aci">ACI <c>1..255</c>, or <c>-1</c> for none.</param>
        public void DatMauChu(int aci)
        {
            _chu = ChuanHoaAci(aci);
            // With no color chosen (-1), the swatch shows a near-black placeholder.
            MauChuMau.Fill = new SolidColorBrush(
                _chu < 0 ? Color.FromRgb(0x1A, 0x1A, 0x1A) : MainWindow.RgbCuaAci(_chu));
        }

        /// <summary>Keeps an ACI in <c>1..255</c>; anything else becomes <c>-1</c>.</summary>
        internal static int ChuanHoaAci(int aci)
            => aci >= 1 && aci <= 255 ? aci : -1;

        /// <summary>
        /// StaysOpen false closes the picker on an outside click without calling dat; a pick closes
        /// it first and then applies the ACI.
        /// </summary>
        private void MoBang(UIElement neo, Action<int> dat)
        {
            var popup = new Popup { PlacementTarget = neo, StaysOpen = false };
            popup.Child = MainWindow.BangChonMau(aci =>
            {
                popup.IsOpen = false;
                dat(aci);
            });
            popup.IsOpen = true;
        }

        private void MauNen_Click(object sender, RoutedEventArgs e) => MoBang(NutMauNen, DatMauNen);

        private void MauChu_Click(object sender, RoutedEventArgs e) => MoBang(NutMauChu, DatMauChu);

        // Fired while InitializeComponent wires the sliders, before the value labels exist.
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (CoSlider is null || TrongSuotSlider is null || GiaTriCo is null || GiaTriTrongSuot is null)
                return;
            CapNhatSo();
        }

        private void CapNhatSo()
        {
            // Invariant culture keeps the digits the same whatever the UI language.
            GiaTriCo.Text = ((int)Math.Round(CoSlider.Value)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            GiaTriTrongSuot.Text = ((int)Math.Round(TrongSuotSlider.Value)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window that is no longer shown throws, so a click arriving
            // after it hides is ignored.
            if (!IsVisible)
                return;

            // The public properties change only here; after Cancel or Escape the caller still
            // reads the clamped constructor values.
            Co = (int)Math.Round(CoSlider.Value);
            int moi = (int)Math.Round(TrongSuotSlider.Value);
            // Slider still at its starting position gives back the original value: original 95
            // shows 90, OK returns 95; moved to 80 returns 80.
            TrongSuot = moi == Math.Min(_trongSuotGoc, 90) ? _trongSuotGoc : moi;
            ApDungTatCa = ApDungTatCaRadio.IsChecked == true;
            DialogResult = true;
        }

        private void Huy_Click(object sender, RoutedEventArgs e)
        {
            if (!IsVisible)
                return;
            DialogResult = false;
        }

        private void Hop_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            // The Cancel button has no IsCancel, so Escape is handled here; it is swallowed even
            // when no result can be set.
            e.Handled = true;
            if (IsVisible)
                DialogResult = false;
        }
    }
}
