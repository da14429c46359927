namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh có tên nhưng không có nội dung để làm trong ZalleTia: báo rõ lý do và lối thay thế, rồi kết thúc
/// (không ghi gì, không vào undo).
/// </summary>
public sealed class ContentUnavailableCommand : CadCommandBase
{
    private readonly string _name;
    private readonly string _lyDo;
    private readonly string _thayThe;

    public ContentUnavailableCommand(string name, string lyDo, string thayThe)
    {
        _name = name;
        _lyDo = lyDo;
        _thayThe = thayThe;
    }

    public override string Name => _name;

    public override void Start(CommandContext ctx)
    {
        ctx.Msg($"{_name}: {_lyDo}. Dùng {_thayThe}.");
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
