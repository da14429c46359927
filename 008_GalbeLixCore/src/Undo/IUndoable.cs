namespace GalbeLix.Core.Undo;

/// <summary>Thao tác có thể hoàn tác/làm lại được.</summary>
public interface IUndoable
{
    /// <summary>
    /// Label shown for this action in undo and redo lists.
    /// </summary>
    string Name { get; }
    void Undo();
    void Redo();
}

/// <summary>Phạm vi hoàn tác.</summary>
public enum MucHoanTac { Tat_ca, Khong, Mot }
