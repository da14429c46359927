namespace GalbeLix.Core.Commands;

/// <summary>CPLOTSTYLE: đặt plot style hiện hành (BYLAYER, BYBLOCK, ByColor, hoặc tên CTB).</summary>
public sealed class CPlotStyleCommand : CadCommandBase
{
    public const string ByLayerName = "BYLAYER";
    public const string ByBlockName = "BYBLOCK";
    public const string ByColorName = "ByColor";

    public override string Name => "CPLOTSTYLE";

    public override void Start(CommandContext ctx)
    {
        string hien = ctx.Settings.CPlotStyle;
        Prompt = $"CPLOTSTYLE [BYLAYER / BYBLOCK / tên plot style]:";
        ctx.Msg("CPLOTSTYLE hiện tại: " + FormatCPlotStyle(hien));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Here text is not checked for null before Trim, unlike the other commands.
        string t = text.Trim();
        if (string.IsNullOrEmpty(t))
            return CommandResult.Continue;

        // TrySetName rejects only an empty name; any other name, such as a CTB name, is kept as
        // typed.
        if (!TrySetName(t, out string ten))
        {
            ctx.Msg("CPLOTSTYLE: tên plot style không được rỗng.");
            return CommandResult.Continue;
        }

        ctx.Settings.CPlotStyle = ten;
        ctx.Msg("CPLOTSTYLE: " + FormatCPlotStyle(ten));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter đơn thuần giữ giá trị cũ — đổi qua prompt text.
        return CommandResult.Completed;
    }

    /// <summary>Hiển thị tên plot style đúng như đang lưu.</summary>
    public static string FormatCPlotStyle(string cPlotStyle) => cPlotStyle;

    /// <summary>Kiểm tra tên plot style hợp lệ: không rỗng, normalize đặc biệt.</summary>
    public static bool TrySetName(string input, out string name)
    {
        name = input.Trim();
        if (string.IsNullOrEmpty(name)) return false;

        // The three special names are matched ignoring case and stored in their fixed spelling, so
        // "bylayer" is saved as "BYLAYER"; ByColor keeps its mixed case.
        if (name.Equals(ByLayerName, System.StringComparison.OrdinalIgnoreCase))
        { name = ByLayerName; return true; }
        if (name.Equals(ByBlockName, System.StringComparison.OrdinalIgnoreCase))
        { name = ByBlockName; return true; }
        if (name.Equals(ByColorName, System.StringComparison.OrdinalIgnoreCase))
        { name = ByColorName; return true; }
        return true;
    }
}
