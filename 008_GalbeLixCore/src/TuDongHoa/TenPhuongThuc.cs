/*
 * Holds the JSON-RPC method names of the automation port as string constants, and gathers all
 * seven into TatCa in declaration order so callers can list or check them without repeating the
 * literals.
 */
namespace GalbeLix.Core.TuDongHoa;

/// <summary>Tên các phương thức JSON-RPC của cổng tự động hoá.</summary>
public static class TenPhuongThuc
{
    public const string ListCommands = "list_commands";
    public const string RunCommands = "run_commands";
    public const string GetStatus = "get_status";
    public const string GetEntities = "get_entities";
    public const string GetViewImage = "get_view_image";
    public const string OpenDrawing = "open_drawing";
    public const string SaveDrawing = "save_drawing";

    /// <summary>
    /// A constant added above is not in this list until it is also written here.
    /// </summary>
    public static IReadOnlyList<string> TatCa { get; } =
        [ListCommands, RunCommands, GetStatus, GetEntities, GetViewImage, OpenDrawing, SaveDrawing];
}
