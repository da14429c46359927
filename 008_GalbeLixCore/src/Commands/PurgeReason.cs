namespace GalbeLix.Core.Commands;

/// <summary>Lý do một mục không dọn được.</summary>
public enum PurgeReason
{
    DefaultItem,
    CurrentItem,
    ExternalReference,
    InsertedInDrawing,
    ReferencedByBlock,
    UsedByObjects,
    UsedInBlockDefinitions,
    UsedByLayers,
    UsedByLinetypes,
    GroupHasMembers,
}
