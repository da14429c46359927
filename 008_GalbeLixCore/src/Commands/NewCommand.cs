using System;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>NEW</c> — tao du an moi: thay document active bang du an rong roi ket thuc ngay.
/// </summary>
public sealed class NewCommand : CadCommandBase
{
    public override string Name => "NEW";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("NEW");
        ApplyNew(ctx);
        // The command finishes inside Start, so it releases itself; the null check lets Start run
        // when no command manager is present.
        ctx.Commands?.ReleaseActive(); // lenh ket thuc ngay trong Start
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Thay document active bang du an rong moi. Dung <c>MoBanVeMoi</c> khi co; neu khong thi
    /// <see cref="CommandContext.ReplaceDocument"/>.
    /// Tham so: <paramref name="factory"/> (mac dinh `TaoBanVeMoi` hoac `ProjectDocument.CreateDefault`); <paramref name="successMessage"/> tuy chon.
    /// </summary>
    public static void ApplyNew(CommandContext ctx, Func<ProjectDocument>? factory = null, string? successMessage = null)
    {
        // Precedence is the explicit factory, then the context factory, then the default project.
        var fn = factory ?? ctx.TaoBanVeMoi ?? ProjectDocument.CreateDefault;
        // When the context supplies MoBanVeMoi, the document is built here and handed over;
        // otherwise ReplaceDocument receives the factory itself.
        if (ctx.MoBanVeMoi is { } mo) mo(fn());
        else ctx.ReplaceDocument(fn);
        ctx.Msg(successMessage ?? "Dự án mới ZalleTia (2 tầng).");
    }
}
