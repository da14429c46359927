/*
 * Immutable data shapes for a page-setup dialog: table rows tagged by kind, the starting choice
 * with an optional row, paper details in millimetres, and the full form state.
 */
namespace GalbeLix.Core.Commands
{
    public enum PageSetupRowKind { Named, Layout }
    public sealed record PageSetupRow(PageSetupRowKind Kind, string Key, string Display);

    public enum PageSetupStartKind { None, DefaultDevice, Existing }
    public sealed record PageSetupStart(PageSetupStartKind Kind, PageSetupRow? Row = null);

    public sealed record PageSetupDetails(string Device, double WidthMm, double HeightMm, bool Landscape);

    /// <summary>
    /// Scale and offsets are held as raw text rather than parsed numbers.
    /// </summary>
    public sealed record PageSetupForm(
        string Device, string Paper, bool Landscape, bool UpsideDown,
        bool FitToPaper, string ScaleText, bool Center,
        string OffsetXText, string OffsetYText,
        bool PlotLineweights, string StyleTable, bool PlotStyles);
}
