using System.Windows;
using System.Windows.Controls;

namespace GalbeLix.App
{
    /// <summary>ToolTip chứa <see cref="RibbonTipInfo"/> — gán làm Content và
    /// áp <c>Style</c> khoá <c>RibbonTipToolTipStyle</c>.</summary>
    public sealed class RibbonTipToolTip : ToolTip
    {
        /// <summary>
        /// Kept separately from Content so OnOpened can refresh it even if Content is replaced.
        /// </summary>
        public RibbonTipInfo Info { get; }

        /// <summary>
        /// Info must not be null: OnOpened and ToString use it without a check.
        /// </summary>
        public RibbonTipToolTip(RibbonTipInfo info)
        {
            Info = info; Content = info;
            // A resource reference rather than a direct Style, so the tip looks plain until the
            // style key loads and restyles once it does.
            SetResourceReference(StyleProperty, "RibbonTipToolTipStyle");
        }

        /// <summary>Cập nhật Info cho nội dung lúc mở.</summary>
        protected override void OnOpened(RoutedEventArgs e) { Info.LamMoi(); base.OnOpened(e); }

        /// <summary>
        /// Shows the title wherever the tooltip is turned into text.
        /// </summary>
        public override string ToString() => Info.TieuDe;
    }
}
