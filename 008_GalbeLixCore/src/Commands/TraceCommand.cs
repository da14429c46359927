/*
 * Draws a wide strip as a chain of segments, each stored as its own closed rectangular polyline.
 * Picked points collect in _diem. PreviewAt shows the rectangle from the last point to the cursor,
 * and Enter hands the list to ChotDai, which builds all segments inside one undo group. Typing W
 * switches to a width prompt flagged by _hoiBeRong and ExpectsNumericText, and any point or Enter
 * leaves it. Before the first point, typing 0, 1, ON or OFF stores TraceEnabled through Finish
 * instead; cancelling drops all collected points.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TRACE — vẽ dải có độ rộng. Mỗi đoạn giữa hai điểm người dùng chỉ được vẽ
/// thành một polyline <b>đóng</b> hình chữ nhật xoay. Xem trước qua
/// <see cref="CadCommandBase.PreviewAt"/>; Enter chốt các đoạn trong một nhóm
/// Undo; Esc giữa chừng bỏ cả dải. <b>W</b> đổi bề rộng (mặc định 1), bề rộng
/// nguyên được nhớ qua <see cref="DraftingSettings.TracewidCount"/>.
/// <b>TRACE</b> <0 | 1 | ON | OFF> ghi <see cref="DraftingSettings.TraceEnabled"/>.
/// </summary>
public sealed class TraceCommand : CadCommandBase
{
    /// <summary>Mặc định <b>TRACE</b> (<c>TraceEnabled</c>).</summary>
    public const int DefaultEnabled = 0;

    /// <summary>Bề rộng dải mặc định: <c>1</c>.</summary>
    public const double DefaultWidth = 1.0;

    /// <summary>
    /// True while the next typed text is read as a strip width rather than as a command option.
    /// </summary>
    private bool _hoiBeRong;
    /// <summary>
    /// Strip vertices in pick order; n points yield up to n - 1 segments.
    /// </summary>
    private readonly List<Vec2> _diem = new();
    /// <summary>
    /// The width for this run only: Start reloads it from settings, and DatBeRong changes it.
    /// </summary>
    private double _beRong = DefaultWidth;

    public override string Name => "TRACE";

    public double BeRong => _beRong;

    public int SoDiem => _diem.Count;

    public override void Start(CommandContext ctx)
    {
        int enabled = ResolveEnabled(ctx.Settings);
        _diem.Clear();
        _hoiBeRong = false;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        // The width comes from TracewidCount, so a whole-number width set with W in an earlier run
        // carries over.
        _beRong = ResolveWidth(ctx.Settings);
        Prompt = $"TRACE — chỉ điểm đầu dải, hoặc [W=bề rộng/0=off/1=on] <{enabled}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // A point ends any pending width prompt and keeps the old width.
        _hoiBeRong = false;
        ExpectsNumericText = false;

        _diem.Add(point);
        RubberBandFrom = point;
        NhacVeDai();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_hoiBeRong)
        {
            _hoiBeRong = false;
            ExpectsNumericText = false;
            NhacVeDai();
            return CommandResult.Continue;
        }

        // With zero or one point there is no segment to draw, so Enter only reports status and
        // completes.
        if (_diem.Count < 2)
            return ReportCurrent(ctx);
        return ChotDai(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (_hoiBeRong)
        {
            if (t.Length == 0)
            {
                _hoiBeRong = false;
                ExpectsNumericText = false;
                NhacVeDai();
                return CommandResult.Continue;
            }
            // Zero, negative or unparseable widths are refused, and the width prompt stays open
            // for another try.
            if (!NumberInput.TryParse(t, out double w) || w <= 0)
            {
                ctx.Msg($"TRACE: bề rộng dải phải là số > 0.");
                return CommandResult.Continue;
            }
            DatBeRong(w, ctx.Settings);
            _hoiBeRong = false;
            ExpectsNumericText = false;
            NhacVeDai();
            ctx.Msg($"TRACE: bề rộng dải = {FormatWidth(_beRong)}");
            return CommandResult.Continue;
        }

        // Empty text outside the width prompt behaves exactly like Enter.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (t.Equals("W", StringComparison.OrdinalIgnoreCase)
            || t.Equals("WIDTH", StringComparison.OrdinalIgnoreCase))
        {
            _hoiBeRong = true;
            ExpectsNumericText = true;
            Prompt = $"Bề rộng dải <{FormatWidth(_beRong)}>:";
            return CommandResult.Continue;
        }

        // Once drawing has begun, option text is refused, so the 0/1/ON/OFF switch works only
        // before the first point.
        if (_diem.Count > 0)
        {
            ctx.Msg("TRACE: đang vẽ dải — chỉ một điểm, W để đổi bề rộng, Enter để chốt, Esc để bỏ.");
            return CommandResult.Continue;
        }

        if (!TryParseInput(t, out int value) || !IsValidEnabled(value))
        {
            ctx.Msg("TRACE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.TraceEnabled = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg(_diem.Count > 0
            ? $"TRACE: đã hủy — bỏ dải đang vẽ ({_diem.Count} điểm)."
            : "TRACE: đã hủy.");
        // The points are dropped without creating any entities, because nothing is added to the
        // document before ChotDai.
        _diem.Clear();
        base.OnCancel(ctx);
    }

    /// <summary>Bốn góc chữ nhật dải giữa A và B bề rộng <paramref name="beRong"/>.
    /// Trả rỗng khi A = B hoặc bề rộng không dương.</summary>
    public static IReadOnlyList<Vec2> BonGocDai(Vec2 a, Vec2 b, double beRong)
    {
        // Worked case: a=(0,0), b=(4,0) and width 2 give u of length 4 and a unit perpendicular
        // scaled to 1. The corners are offset 1 to each side, forming a 4 by 2 rectangle walked
        // around its edge in the order a+, b+, b-, a-.
        var u = b - a;
        if (u.Length < 1e-9 || beRong <= 1e-9) return Array.Empty<Vec2>();
        var half = u.Perp().Normalized() * (beRong / 2.0);
        return new[] { a + half, b + half, b - half, a - half };
    }

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        if (_diem.Count == 0) return Array.Empty<Entity>();
        // The preview segment runs from the last picked point to the cursor and vanishes when the
        // two coincide.
        var g = BonGocDai(_diem[^1], cursor, _beRong);
        if (g.Count == 0) return Array.Empty<Entity>();
        var p = new CadPolyline
        {
            Vertices = g.ToList(),
            IsClosed = true,
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId
        };
        return new[] { (Entity)p };
    }

    /// <summary>
    /// Enter is offered only once at least two points exist, which matches the threshold in
    /// OnEnter.
    /// </summary>
    private void NhacVeDai() => Prompt = _diem.Count >= 2
        ? "Chỉ điểm tiếp hoặc [W=bề rộng], Enter để chốt dải:"
        : "Chỉ điểm tiếp của dải hoặc [W=bề rộng]:";

    private void DatBeRong(double w, DraftingSettings settings)
    {
        _beRong = w;
        // Chỉ bề rộng nguyên 0..10000 được nhớ vào TracewidCount; giá trị
        // không nguyên chỉ dùng trong phiên lệnh này.
        if (w >= 0 && w <= 10000 && Math.Abs(w - Math.Round(w)) < 1e-9)
            settings.TracewidCount = (int)Math.Round(w);
    }

    private CommandResult ChotDai(CommandContext ctx)
    {
        int dem = 0;
        // EndGroup sits in finally, so the group is closed even if adding an entity throws.
        ctx.Undo.BeginGroup();
        try
        {
            for (int k = 0; k < _diem.Count - 1; k++)
            {
                var goc = BonGocDai(_diem[k], _diem[k + 1], _beRong);
                // Coincident neighbours are skipped: points A, B, B, C give three pairs but only
                // two rectangles.
                if (goc.Count == 0) continue;
                var p = new CadPolyline
                {
                    Vertices = goc.ToList(),
                    IsClosed = true,
                    LayerId = ctx.Document.CurrentLayerId,
                    LevelId = ctx.Document.ActiveLevelId
                };
                // Committed segments take the current color and linetype; the preview polyline is
                // built without them.
                ColorCommand.ApplyCurrentColor(p, ctx);
                LinetypeCommand.ApplyCurrentLinetype(p, ctx);
                ctx.AddWithUndo(p, "TRACE");
                dem++;
            }
        }
        finally
        {
            ctx.Undo.EndGroup("TRACE");
        }

        // The point list and rubber band are reset whether or not any segment was built.
        _diem.Clear();
        RubberBandFrom = null;
        // dem stays 0 only when every adjacent pair coincides; the empty undo group has still been
        // closed, and the command reports Cancelled.
        if (dem == 0)
        {
            ctx.Msg("TRACE: hai điểm trùng nhau, không dựng được dải nào.");
            return CommandResult.Cancelled;
        }
        ctx.Msg($"TRACE: đã vẽ {dem} đoạn dải rộng {FormatWidth(_beRong)}.");
        return CommandResult.Completed;
    }

    public static double ResolveWidth(DraftingSettings settings)
    {
        // TracewidCount <= 0 → bề rộng mặc định.
        return settings.TracewidCount <= 0 ? DefaultWidth : settings.TracewidCount;
    }

    /// <summary>
    /// This uses the invariant culture with up to four decimals: 0.125 prints as "0.125" and 2.0 as
    /// "2".
    /// </summary>
    public static string FormatWidth(double w)
        => w.ToString("0.####", CultureInfo.InvariantCulture);

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // An invalid stored value is rewritten to 0 before the status is shown.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.TraceLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the stored setting, read through ResolveEnabled so that an invalid value becomes
    /// 0 before it is written back.
    /// </summary>
    public static CommandResult RunTrace(CommandContext ctx)
        => RunTrace(ResolveEnabled(ctx.Settings), ctx);

    public static CommandResult RunTrace(int enabled, CommandContext ctx)
    {
        // An out-of-range value changes nothing and returns Continue, unlike the Completed result
        // of a valid run.
        if (!IsValidEnabled(enabled))
        {
            ctx.Msg("TRACE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.TraceEnabled = enabled;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.TraceEnabled))
            settings.TraceEnabled = DefaultEnabled;
    }

    public static int ResolveEnabled(DraftingSettings settings)
    {
        if (!IsValidEnabled(settings.TraceEnabled)) return DefaultEnabled;
        return settings.TraceEnabled;
    }

    /// <summary>
    /// Accepts ON or OFF in any case and the digits 0 and 1, then falls back to integer parsing in
    /// the invariant and then the current culture. So "01" reads as 1, while "2" parses but fails
    /// the range check.
    /// </summary>
    public static bool TryParseInput(string input, out int enabled)
    {
        enabled = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        if (t.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || t == "1")
        {
            enabled = 1;
            return true;
        }
        if (t.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || t == "0")
        {
            enabled = 0;
            return true;
        }
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out enabled)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out enabled))
            return false;
        return IsValidEnabled(enabled);
    }

    public static bool IsValidEnabled(int enabled) => enabled is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 print as the bare number with no label.
    /// </summary>
    public static string FormatEnabled(int enabled) => enabled switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => enabled.ToString(CultureInfo.InvariantCulture)
    };

    public static string FormatStatus(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        bool lr = settings.TraceLastRun;
        // enabled comes from ResolveEnabled, so an invalid stored value shows as 0 (off).
        return $"TRACE hiện tại: enabled={enabled} ({(enabled == 1 ? "on" : "off")}), lastRun={(lr ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int enabled = ResolveEnabled(settings);
        return $"TRACE = {enabled} (chưa mở Trace collaboration).";
    }
}
