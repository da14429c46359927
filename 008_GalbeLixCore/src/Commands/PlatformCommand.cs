using System.Runtime.InteropServices;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PLATFORM: mô tả nền tảng đang chạy (chỉ đọc); <see cref="DraftingSettings.PlatformPath"/> ghi lại giá trị đã báo.</summary>
public sealed class PlatformCommand : CadCommandBase
{
    public override string Name => "PLATFORM";

    public override void Start(CommandContext ctx)
    {
        ctx.Settings.PlatformPath = Describe();
        ctx.Settings.PlatformLastRun = true;
        ctx.Msg("PLATFORM = " + ctx.Settings.PlatformPath + " (chỉ đọc).");
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static string Describe() =>
        $"{RuntimeInformation.OSDescription.Trim()} {RuntimeInformation.OSArchitecture}, {RuntimeInformation.FrameworkDescription}";
}
