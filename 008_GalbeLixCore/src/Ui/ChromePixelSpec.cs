namespace GalbeLix.Core.Ui;

using System;

public static class ChromePixelSpec
{
    // chrome band heights in pixels
    public const int TopChrome = 36;             // QAT row (chrome strip height)
    /// <summary>
    /// Tied to TopChrome so the menu band and the QAT strip always share one height.
    /// </summary>
    public const int AppMenu = TopChrome;      // branded menu band
    public const int QatButton = 26;
    public const int QatIcon = 16;
    /// <summary>
    /// This total is not computed from its parts, so changing RibbonTab or RibbonBody means
    /// updating it by hand.
    /// </summary>
    public const int Ribbon = 118;               // whole ribbon band = RibbonTab + RibbonBody (28 + 90)
    public const int RibbonTab = 28;             // tab-name strip height
    public const int RibbonBody = 90;            // group button-row height
    public const int RibbonLargeIcon = 32;
    public const int RibbonSmallIcon = 16;
    public const int RibbonGroupFooter = 18;     // group-label footer
    public const int FileTab = 26;
    public const int LayoutStrip = 22;           // Model/Layout tab strip
    public const int CommandDock = 100;          // bottom command window
    public const int CommandDockMin = 76;        // minimum while dragging the splitter
    public const int CommandDockMax = 360;
    public const int CommandInput = 20;          // single-line command bar (title + TextBox)
    public const int CommandHistoryMin = 56;     // minimum history scrollback height
    public const int Status = 26;                // status bar height
    public const int StatusIcon = 16;
    public const int ViewGizmo = 88;             // view gizmo hint overlay footprint

    // Keep a fallback const so non-Canvas chrome regions can still match the default scheme.
    public const int CanvasBgRgb = 0x1E262B;

    /// <summary>
    /// Math.Clamp throws when min exceeds max, so CommandDockMin must stay at or below
    /// CommandDockMax. With the current limits, 400 becomes 360 and 50 becomes 76.
    /// </summary>
    public static double ClampCommandDockHeight(double height) => Math.Clamp(height, CommandDockMin, CommandDockMax);
}
