/*
 * Edits the document's GeoLocation data (latitude, longitude, world marker and IsSet flag) through
 * a small step machine held in _step and _pendingLat. Start resets to the Option step, and OnText
 * routes each line according to the current step. HandleOption picks L, M, R or S from the first
 * word and treats any remainder as inline arguments. Latitude and longitude may arrive on one line
 * or over two prompts, with the latitude held in _pendingLat between them. A marker comes from a
 * picked point or typed x,y, and every change goes through the public static Apply, Remove and
 * Status helpers.
 */
namespace GalbeLix.Core.Commands;

using System;
using System.Globalization;

using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

/// <summary>
/// GEOLOCATION — set geographic location (lat/lon) and optional world marker.
///
/// Options:
/// <list type="bullet">
/// <item><description><c>L</c> (lat) — set latitude and longitude (or <c>lat,lon</c>)</description></item>
/// <item><description><c>M</c> (mark) — pick/type world X,Y marker position</description></item>
/// <item><description><c>R</c> (remove) — clear geo placement</description></item>
/// <item><description><c>S</c> (status) — show current latitude/longitude</description></item>
/// </list>
/// Never mutates entities or export bytes.
/// </summary>
public sealed class GeolocationCommand : CadCommandBase
{
    public override string Name => "GEOLOCATION";

    public override void Start(CommandContext ctx)
    {
        // Resetting both fields here means no step or pending latitude left on this instance
        // carries into a new run.
        _step = Step.Option;
        _pendingLat = null;
        Prompt = "GEOLOCATION [L]atlong / [M]ark / [R]emove / [S]tatus:";
        ctx.Msg("GEOLOCATION: chọn L=tọa độ địa lý, M=điểm đánh dấu, R=gỡ, S=trạng thái.");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // At the option prompt Enter acts as S. At an input step it repeats the hint and stays in
        // that step instead of finishing.
        if (_step == Step.Option)
            return Status(ctx);

        if (_step == Step.Latitude)
        {
            ctx.Msg("GEOLOCATION L: cần vĩ độ (latitude, -90..90).");
            return CommandResult.Continue;
        }

        if (_step == Step.Longitude)
        {
            ctx.Msg("GEOLOCATION L: cần kinh độ (longitude, -180..180).");
            return CommandResult.Continue;
        }

        if (_step == Step.Mark)
        {
            ctx.Msg("GEOLOCATION M: chỉ điểm đánh dấu địa lý trên bản vẽ.");
            return CommandResult.Continue;
        }

        return CommandResult.Completed;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Picked points are used only while waiting for a marker; in any other step they are
        // rejected and state is unchanged.
        if (_step != Step.Mark)
        {
            ctx.Msg("GEOLOCATION: chọn L / M / R / S trước (hoặc Enter = trạng thái).");
            return CommandResult.Continue;
        }

        return ApplyMark(point, ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Blank or null text is routed to OnEnter, so it never reaches the parsers.
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);

        // Option is handled by the default branch.
        switch (_step)
        {
            case Step.Latitude:
                return HandleLatitude(input, ctx);
            case Step.Longitude:
                return HandleLongitude(input, ctx);
            case Step.Mark:
                return HandleMarkText(input, ctx);
            default:
                return HandleOption(input, ctx);
        }
    }

    // ------------------------------------------------------------------
    // Option steps
    // ------------------------------------------------------------------

    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        // Input is already trimmed, so a space found here is never at index 0. Only a plain space
        // separates the option from its arguments; with a tab, the whole text is tried as an
        // option and rejected.
        var space = input.IndexOf(' ');
        string optionToken;
        string? rest = null;
        if (space > 0)
        {
            optionToken = input[..space].Trim();
            rest = input[(space + 1)..].Trim();
            if (rest.Length == 0) rest = null;
        }
        else
        {
            optionToken = input;
        }

        if (!TryParseOption(optionToken, out var kind))
        {
            ctx.Msg("GEOLOCATION: dùng L (latlong), M (mark), R (remove), hoặc S (status).");
            return CommandResult.Continue;
        }

        switch (kind)
        {
            case OptionKind.Latlong:
                return BeginLatlong(ctx, rest);
            case OptionKind.Mark:
                return BeginMark(ctx, rest);
            case OptionKind.Remove:
                return Remove(ctx);
            case OptionKind.Status:
                return Status(ctx);
            default:
                return CommandResult.Continue;
        }
    }

    private CommandResult BeginLatlong(CommandContext ctx, string? rest)
    {
        // With inline arguments such as "L 10.5,106.7", both values are parsed and applied at
        // once. On failure the specific message from TryParseLatLon is shown and the command stays
        // at the option step.
        if (rest is not null)
        {
            if (TryParseLatLon(rest, out var lat, out var lon, out var error))
                return ApplyLatlong(lat, lon, ctx);

            ctx.Msg(error ?? "GEOLOCATION L: nhập vĩ độ rồi kinh độ (hoặc lat,lon).");
            return CommandResult.Continue;
        }

        // Clearing _pendingLat stops a latitude from an earlier attempt being paired with the next
        // longitude.
        _step = Step.Latitude;
        _pendingLat = null;
        Prompt = "GEOLOCATION L — vĩ độ (latitude):";
        ctx.Msg("GEOLOCATION L: nhập vĩ độ (-90..90), rồi kinh độ (-180..180).");
        return CommandResult.Continue;
    }

    private CommandResult HandleLatitude(string input, CommandContext ctx)
    {
        // This handles cultures whose decimal separator is a comma: if the whole input parses as
        // one number in the current culture, it is taken as a latitude only. For example, "10,5"
        // would otherwise split into lat 10 and lon 5. Instead TryParseDouble gives 10.5 through
        // the current culture, because invariant Float parsing rejects the comma.
        var singleLocaleNumber = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator == "," &&
            double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out _);
        // Without that flag, a full pair such as "10.5 106.7" typed at the latitude prompt
        // completes the command right away.
        if (TryParseLatLon(input, out var lat, out var lon, out var error) && !singleLocaleNumber)
            return ApplyLatlong(lat, lon, ctx);

        // This overwrites the lat from the failed pair parse. If this single parse also fails, the
        // pair parser's error text is preferred when there is one.
        if (!TryParseDouble(input, out lat))
        {
            ctx.Msg(error ?? "GEOLOCATION L: nhập vĩ độ (số) hoặc lat,lon.");
            return CommandResult.Continue;
        }

        if (!IsValidLatitude(lat))
        {
            ctx.Msg("GEOLOCATION L: vĩ độ phải trong khoảng -90..90.");
            return CommandResult.Continue;
        }

        // Latitude is range-checked before the step changes, so _pendingLat always holds a value
        // in -90..90 when the Longitude step runs.
        _pendingLat = lat;
        _step = Step.Longitude;
        Prompt = "GEOLOCATION L — kinh độ (longitude):";
        return CommandResult.Continue;
    }

    private CommandResult HandleLongitude(string input, CommandContext ctx)
    {
        if (!TryParseDouble(input, out var lon))
        {
            ctx.Msg("GEOLOCATION L: nhập kinh độ (số, -180..180).");
            return CommandResult.Continue;
        }

        if (!IsValidLongitude(lon))
        {
            ctx.Msg("GEOLOCATION L: kinh độ phải trong khoảng -180..180.");
            return CommandResult.Continue;
        }

        // Only HandleLatitude moves into the Longitude step, and it sets _pendingLat first, so the
        // value is present here.
        return ApplyLatlong(_pendingLat!.Value, lon, ctx);
    }

    private CommandResult BeginMark(CommandContext ctx, string? rest)
    {
        if (rest is not null)
        {
            if (TryParsePoint(rest, out var point))
                return ApplyMark(point, ctx);

            ctx.Msg("GEOLOCATION M: nhập x,y hoặc chỉ điểm trên bản vẽ.");
            return CommandResult.Continue;
        }

        _step = Step.Mark;
        Prompt = "GEOLOCATION M — chỉ điểm đánh dấu:";
        ctx.Msg("GEOLOCATION M: chỉ điểm làm marker địa lý (world).");
        return CommandResult.Continue;
    }

    private CommandResult HandleMarkText(string input, CommandContext ctx)
    {
        if (TryParsePoint(input, out var point))
            return ApplyMark(point, ctx);

        ctx.Msg("GEOLOCATION M: nhập x,y hoặc chỉ điểm trên bản vẽ.");
        return CommandResult.Continue;
    }

    // ------------------------------------------------------------------
    // Shared helpers
    // ------------------------------------------------------------------

    public static CommandResult ApplyLatlong(double latitude, double longitude, CommandContext ctx)
    {
        // These public helpers check ranges themselves, because callers can pass values directly.
        // A rejection returns Continue and leaves the location unchanged.
        if (!IsValidLatitude(latitude))
        {
            ctx.Msg("GEOLOCATION L: vĩ độ phải trong khoảng -90..90.");
            return CommandResult.Continue;
        }

        if (!IsValidLongitude(longitude))
        {
            ctx.Msg("GEOLOCATION L: kinh độ phải trong khoảng -180..180.");
            return CommandResult.Continue;
        }

        var geo = GetGeo(ctx);
        geo.Latitude = latitude;
        geo.Longitude = longitude;
        // Setting coordinates marks the location as set and leaves any existing marker as it was.
        geo.IsSet = true;
        ctx.Msg(FormatLatlong("GEOLOCATION L", latitude, longitude));
        return CommandResult.Completed;
    }

    public static CommandResult ApplyMark(Vec2 point, CommandContext ctx)
    {
        var geo = GetGeo(ctx);
        // Placing a marker also sets IsSet, so Status then prints whatever latitude and longitude
        // are stored, even zeros that were never entered.
        geo.MarkerWorld = point;
        geo.IsSet = true;
        ctx.Msg(FormatMarker("GEOLOCATION M", point));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult Remove(CommandContext ctx)
    {
        var geo = GetGeo(ctx);
        // Nothing counts as placed when IsSet is false, there is no marker and both coordinates
        // are within 1e-12 of zero. In that case the command reports and returns Completed without
        // clearing or redrawing.
        if (!geo.IsSet && !geo.MarkerWorld.HasValue &&
            Math.Abs(geo.Latitude) < 1e-12 && Math.Abs(geo.Longitude) < 1e-12)
        {
            ctx.Msg("GEOLOCATION R: chưa có vị trí địa lý để gỡ.");
            return CommandResult.Completed;
        }

        geo.Clear();
        ctx.Msg("GEOLOCATION R: đã gỡ vị trí địa lý.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult Status(CommandContext ctx)
    {
        ctx.Msg(FormatStatus(GetGeo(ctx)));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Every helper reaches the location data only through this accessor on ctx.Document.
    /// </summary>
    public static GeoLocation GetGeo(CommandContext ctx) => ctx.Document.GeoLocation;

    public static bool TryParseOption(string input, out OptionKind kind)
    {
        // On failure kind is left as Status, so callers must check the return value rather than
        // kind.
        kind = OptionKind.Status;
        if (string.IsNullOrWhiteSpace(input)) return false;

        // Matching is case-insensitive through ToUpperInvariant, so "lat", "Lat" and "LAT" all
        // select Latlong, and "?" selects Status.
        switch (input.Trim().ToUpperInvariant())
        {
            case "LAT":
            case "LATLONG":
            case "LATLON":
            case "L":
                kind = OptionKind.Latlong;
                return true;
            case "MARKER":
            case "MARK":
            case "M":
                kind = OptionKind.Mark;
                return true;
            case "REM":
            case "REMOVE":
            case "CLEAR":
            case "R":
                kind = OptionKind.Remove;
                return true;
            case "STATUS":
            case "STAT":
            case "?":
            case "S":
                kind = OptionKind.Status;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Parses <c>lat</c> + <c>lon</c> on one line (comma or whitespace separated).</summary>
    public static bool TryParseLatLon(string input, out double lat, out double lon, out string? error)
    {
        lat = 0;
        lon = 0;
        error = null;

        if (string.IsNullOrWhiteSpace(input))
        {
            error = "GEOLOCATION L: nhập vĩ độ rồi kinh độ (hoặc lat,lon).";
            return false;
        }

        var cleaned = input.Trim();
        string latToken;
        string lonToken;
        // The first comma decides the split. "1,2,3" gives lonToken "2,3", which parses only if
        // the current culture reads it as a number.
        var comma = cleaned.IndexOf(',');
        if (comma >= 0)
        {
            latToken = cleaned[..comma].Trim();
            lonToken = cleaned[(comma + 1)..].Trim();
        }
        else
        {
            // A null separator array splits on any whitespace, and tokens after the second are
            // ignored, so "10 20 30" gives 10 and 20.
            var parts = cleaned.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                error = "GEOLOCATION L: nhập vĩ độ rồi kinh độ (hoặc lat,lon).";
                return false;
            }

            latToken = parts[0];
            lonToken = parts[1];
        }

        // Parsing stops at the first bad token with a generic message. Range checks then run
        // latitude first, so only the first violation is reported.
        if (!TryParseDouble(latToken, out lat) || !TryParseDouble(lonToken, out lon))
        {
            error = "GEOLOCATION L: lat/lon phải là số.";
            return false;
        }

        if (!IsValidLatitude(lat))
        {
            error = "GEOLOCATION L: vĩ độ phải trong khoảng -90..90.";
            return false;
        }

        if (!IsValidLongitude(lon))
        {
            error = "GEOLOCATION L: kinh độ phải trong khoảng -180..180.";
            return false;
        }

        return true;
    }

    /// <summary>Parses <c>x,y</c> on one line (comma or space separated).</summary>
    public static bool TryParsePoint(string input, out Vec2 point)
    {
        // This splits the same way as TryParseLatLon but applies no range check and returns no
        // error text; point stays Vec2.Zero on failure.
        point = Vec2.Zero;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var cleaned = input.Trim();
        string xToken;
        string yToken;
        var comma = cleaned.IndexOf(',');
        if (comma >= 0)
        {
            xToken = cleaned[..comma].Trim();
            yToken = cleaned[(comma + 1)..].Trim();
        }
        else
        {
            var parts = cleaned.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return false;

            xToken = parts[0];
            yToken = parts[1];
        }

        if (!TryParseDouble(xToken, out var x) || !TryParseDouble(yToken, out var y))
            return false;

        point = new Vec2(x, y);
        return true;
    }

    /// <summary>
    /// Invariant culture is tried first, so "1.5" reads as 1.5 everywhere. The current culture is a
    /// fallback that turns "1,5" into 1.5 only where comma is the decimal separator.
    /// NumberStyles.Float does not allow thousands separators.
    /// </summary>
    public static bool TryParseDouble(string input, out double value)
        => double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
           double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out value);

    /// <summary>
    /// Bounds are inclusive, so exactly -90 and 90 are accepted; the longitude check below accepts
    /// -180 and 180 the same way.
    /// </summary>
    public static bool IsValidLatitude(double lat) => lat >= -90 && lat <= 90;

    public static bool IsValidLongitude(double lon) => lon >= -180 && lon <= 180;

    /// <summary>
    /// "0.######" prints up to six decimals and drops trailing zeros: 10.5 shows as 10.5, and
    /// 1.23456789 shows as 1.234568.
    /// </summary>
    public static string FormatLatlong(string label, double lat, double lon)
        => $"{label}: Lat = {lat:0.######}  Lon = {lon:0.######}";

    public static string FormatMarker(string label, Vec2 point)
        => $"{label}: marker X = {point.X:0.###}  Y = {point.Y:0.###}";

    public static string FormatStatus(GeoLocation geo)
    {
        // Only IsSet decides between the not-placed message and the full report; coordinates are
        // printed even when they are zero.
        if (!geo.IsSet)
            return "GEOLOCATION S: chưa đặt vị trí địa lý.";

        var marker = geo.MarkerWorld is { } m
            ? $"  Marker = ({m.X:0.###},{m.Y:0.###})"
            : "  Marker = (chưa)";

        return $"GEOLOCATION S: đã đặt — Lat = {geo.Latitude:0.######}  Lon = {geo.Longitude:0.######}{marker}";
    }

    public enum OptionKind
    {
        Latlong,
        Mark,
        Remove,
        Status,
    }

    /// <summary>
    /// _step decides how OnText, OnEnter and OnPoint treat the next input, and _pendingLat carries
    /// the latitude from the Latitude step to the Longitude step.
    /// </summary>
    private Step _step = Step.Option;
    private double? _pendingLat;

    private enum Step
    {
        Option,
        Latitude,
        Longitude,
        Mark,
    }
}
