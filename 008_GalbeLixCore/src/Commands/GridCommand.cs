/*
 * Runs a small prompt state machine over the grid settings in ctx.Settings. At the first prompt,
 * ON and OFF toggle ShowGrid, S copies the snap spacing, and A asks for horizontal and vertical
 * spacing over two more prompts. M asks for a major-line count and passes it to GridmajorCommand,
 * and a plain number sets equal spacing on both axes. _buoc records which prompt is waiting, and
 * _ngang carries the horizontal value from the first A prompt to the second. Every spacing change
 * also turns the grid on and redraws.
 */
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GRID — bật/tắt lưới trên nền và chỉnh bước lưới.
/// Bước lưới khác bước bám: lưới chỉ là hướng dẫn vẽ, không kéo con trỏ.
/// Nhập <c>0</c> ở lời nhắc bước lưới = lấy theo bước bám (GRID S).
/// </summary>
public sealed class GridCommand : CadCommandBase
{
    /// <summary>
    /// Chinh is the first prompt; the other steps are reached only through A (two steps) or M.
    /// </summary>
    private enum Buoc { Chinh, NgangCuaTiLe, DocCuaTiLe, KhoangChinh }

    private Buoc _buoc;
    /// <summary>
    /// Horizontal spacing read at the first A step; it is written to settings only after the
    /// vertical value is also valid.
    /// </summary>
    private double _ngang;

    public override string Name => "GRID";

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.Chinh;
        HoiChinh(ctx);
    }

    /// <summary>
    /// Also resets _buoc, so the first prompt always starts from the Chinh step.
    /// </summary>
    private void HoiChinh(CommandContext ctx)
    {
        _buoc = Buoc.Chinh;
        ExpectsNumericText = true;
        Prompt = "Bước lưới theo trục ngang hoặc [ON=bật/OFF=tắt/S=theo bước bám/M=lưới chính/D=tự co giãn/L=giới hạn/F=theo bám/A=tỉ lệ] <" + So(ctx.Settings.GridUnitX) + ">:";
    }

    private static string So(double v) =>
        v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Enter at any step, or empty text, ends the command without changing settings, even partway
    /// through A or M.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) =>
        CommandResult.Completed;

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string s = (text ?? "").Trim();
        if (s.Length == 0)
        {
            return OnEnter(ctx);
        }

        // Chinh has no case here and falls through to BuocChinh below.
        switch (_buoc)
        {
            case Buoc.NgangCuaTiLe:
                // An invalid or negative value keeps the same step, so the user can type it again.
                if (!DocSoKhongAm(s, ctx, out _ngang))
                {
                    return CommandResult.Continue;
                }

                _buoc = Buoc.DocCuaTiLe;
                Prompt = "Bước lưới theo trục dọc <" + So(ctx.Settings.GridUnitY) + ">:";
                return CommandResult.Continue;

            case Buoc.DocCuaTiLe:
                if (!DocSoKhongAm(s, ctx, out double doc))
                {
                    return CommandResult.Continue;
                }

                ctx.Settings.GridUnitX = _ngang;
                ctx.Settings.GridUnitY = doc;
                ctx.Settings.ShowGrid = true;
                ctx.Msg($"GRID: bước lưới {So(_ngang)} × {So(doc)}, đã bật.");
                ctx.Redraw();
                return CommandResult.Completed;

            case Buoc.KhoangChinh:
                // The count is checked before rounding, so 0.7 is rejected while 1.2 passes and
                // becomes 1; Math.Round uses banker's rounding, so 2.5 gives 2.
                if (!NumberInput.TryParse(s, out double w) || w < 1)
                {
                    ctx.Msg("GRID: số ô của lưới chính phải là số nguyên ≥ 1.");
                    return CommandResult.Continue;
                }

                GridmajorCommand.RunGridmajor((int)Math.Round(w), ctx);
                return CommandResult.Completed;
        }

        return BuocChinh(s, ctx);
    }

    private CommandResult BuocChinh(string s, CommandContext ctx)
    {
        if (KhopChu(s, "ON"))
        {
            return DatBat(ctx, true);
        }

        if (KhopChu(s, "OFF"))
        {
            return DatBat(ctx, false);
        }

        if (KhopChu(s, "A", "ASPECT"))
        {
            _buoc = Buoc.NgangCuaTiLe;
            ExpectsNumericText = true;
            Prompt = "Bước lưới theo trục ngang <" + So(ctx.Settings.GridUnitX) + ">:";
            return CommandResult.Continue;
        }

        if (KhopChu(s, "S", "SNAP"))
        {
            // Both snap spacings are copied, so the grid is non-square whenever the snap is.
            ctx.Settings.GridUnitX = ctx.Settings.SnapUnitX;
            ctx.Settings.GridUnitY = ctx.Settings.SnapUnitY;
            ctx.Settings.ShowGrid = true;
            ctx.Msg($"GRID: lấy theo bước bám {So(ctx.Settings.SnapUnitX)} × {So(ctx.Settings.SnapUnitY)}.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        if (KhopChu(s, "M", "MAJOR"))
        {
            _buoc = Buoc.KhoangChinh;
            ExpectsNumericText = true;
            Prompt = $"Số ô giữa hai đường lưới chính <{GridmajorCommand.ResolveCount(ctx.Settings)}>:";
            return CommandResult.Continue;
        }

        if (!DocSoKhongAm(s, ctx, out double a))
        {
            return CommandResult.Continue;
        }

        // 0 means take the snap spacing for both axes; any positive value sets a square grid, so
        // 10 gives 10 × 10.
        if (a == 0)
        {
            ctx.Settings.GridUnitX = ctx.Settings.SnapUnitX;
            ctx.Settings.GridUnitY = ctx.Settings.SnapUnitY;
        }
        else
        {
            ctx.Settings.GridUnitX = a;
            ctx.Settings.GridUnitY = a;
        }

        ctx.Settings.ShowGrid = true;
        ctx.Msg("GRID: bước lưới " + So(ctx.Settings.GridUnitX) + ", đã bật.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static CommandResult DatBat(CommandContext ctx, bool bat)
    {
        ctx.Settings.ShowGrid = bat;
        ctx.Msg("GRID: " + (bat ? "bật" : "tắt") + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shared validator for spacing input: accepts any value that NumberInput.TryParse reads and
    /// that is 0 or more; otherwise it posts the error and returns false.
    /// </summary>
    private static bool DocSoKhongAm(string s, CommandContext ctx, out double v)
    {
        if (NumberInput.TryParse(s, out v) && v >= 0)
        {
            return true;
        }

        ctx.Msg("GRID: bước lưới phải là số ≥ 0.");
        return false;
    }

    /// <summary>
    /// A whole-word, case-insensitive match against any of the given keywords, so "SN" matches
    /// neither S nor SNAP.
    /// </summary>
    private static bool KhopChu(string s, params string[] chu) =>
        chu.Any(c => string.Equals(s, c, StringComparison.OrdinalIgnoreCase));
}
