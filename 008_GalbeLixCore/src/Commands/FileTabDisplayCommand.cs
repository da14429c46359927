/*
 * Shows or hides the file tab strip by writing 1 or 0 to FiletabCount as soon as the command
 * starts. One class serves both FILETABOPEN and FILETABCLOSE, selected by the constructor flag.
 */
namespace GalbeLix.Core.Commands;

/// <summary>FILETABOPEN / FILETABCLOSE: hiện hoặc ẩn dải tab tệp (FILETAB = 1 / 0), chạy ngay.</summary>
public sealed class FileTabDisplayCommand : CadCommandBase
{
    private readonly bool _hien;

    public FileTabDisplayCommand(bool hien) => _hien = hien;

    public override string Name => _hien ? "FILETABOPEN" : "FILETABCLOSE";

    public override void Start(CommandContext ctx)
    {
        ctx.Settings.FiletabCount = _hien ? 1 : 0;
        ctx.Settings.FiletabLastRun = true;
        ctx.Msg(_hien ? "Tab tệp: hiện." : "Tab tệp: ẩn.");
        ctx.Redraw();
        // Without a command manager the command stays active, and a later Enter completes it.
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
