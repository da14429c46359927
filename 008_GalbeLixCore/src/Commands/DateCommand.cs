using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>DATE: ngày giờ hiện tại dạng ngày Julius (chỉ đọc), như CDATE nhưng theo số ngày Julius.</summary>
public sealed class DateCommand : CadCommandBase
{
    public override string Name => "DATE";

    public override void Start(CommandContext ctx)
    {
        ctx.Settings.DateLastRun = true;
        ctx.Msg("DATE = " + JulianDate(DateTime.Now).ToString("0.########", CultureInfo.InvariantCulture) + " (chỉ đọc).");
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Số ngày Julius: ngày 2440587.5 là 1970-01-01 00:00.</summary>
    public static double JulianDate(DateTime t)
        => 2440587.5 + (DateTime.SpecifyKind(t, DateTimeKind.Utc) - DateTime.UnixEpoch).TotalDays;
}
