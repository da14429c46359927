/*
 * Names each intent with a string constant and lists template sentences in several languages that
 * EmbedInterpreter embeds and compares against user text. The intent of the nearest template wins,
 * and the same constants drive its destructive check and its canonical-command switch. Several
 * paraphrases per intent widen what counts as a close match, while the margin test compares only
 * templates of different intents.
 */
namespace GalbeLix.Assist.Embed;

/// <summary>
/// Pairs an intent constant with one example sentence; several pairs may share an intent.
/// </summary>
public readonly record struct IntentTemplate(string Intent, string Text);

/// <summary>
/// The order of All matters only for ties, where the earliest template keeps the best slot.
/// </summary>
public static class IntentTemplateBank
{
    /// <summary>
    /// These values end up after "embed:" in a reply's Source, and EmbedInterpreter matches on them
    /// exactly, so renaming one changes both.
    /// </summary>
    public const string WallLength = "wall_length";
    public const string RoomSize = "room_size";
    public const string RectSize = "rect_size";
    public const string CircleRadius = "circle_radius";
    public const string LineLength = "line_length";
    public const string LineTwoPoint = "line_two_point";
    /// <summary>
    /// Polygon templates carry a side count and a radius, the two numbers the polygon command
    /// needs.
    /// </summary>
    public const string Polygon = "polygon";
    public const string ColumnAt = "column_at";
    /// <summary>
    /// Door and window intents resolve even without coordinates.
    /// </summary>
    public const string DoorAt = "door_at";
    public const string WindowAt = "window_at";
    /// <summary>
    /// The six erase intents need a score of at least 0.93 and an erase word in the text before
    /// anything runs.
    /// </summary>
    public const string EraseWall = "erase_wall";
    public const string EraseDoor = "erase_door";
    public const string EraseWindow = "erase_window";
    public const string EraseColumn = "erase_column";
    public const string EraseAll = "erase_all";
    /// <summary>
    /// Its command needs "lop" or "layer" followed by a name in the normalised text, or no command
    /// is built.
    /// </summary>
    public const string EraseLayer = "erase_layer";
    /// <summary>
    /// Undo takes no parameters and always yields the same command.
    /// </summary>
    public const string Undo = "undo";

    /// <summary>A handful of paraphrases per intent — enough to give the corpus a feel for how each operation is asked for.</summary>
    public static IReadOnlyList<IntentTemplate> All { get; } =
    [
        new(WallLength, "vẽ tường dài 5m"),
        new(WallLength, "kẻ một bức tường dài 5 mét"),
        new(WallLength, "draw a wall 5 m long"),
        new(WallLength, "add a straight wall of length 5000"),
        new(WallLength, "5メートルの壁を描く"),
        new(WallLength, "нарисуй стену длиной 5 метров"),

        new(RoomSize, "vẽ phòng 4m x 3m"),
        new(RoomSize, "tạo một căn phòng rộng 4m dài 3m"),
        new(RoomSize, "draw a room 4 m by 3 m"),
        new(RoomSize, "create a closed room enclosed by four walls"),
        new(RoomSize, "4メートル×3メートルの部屋を描く"),

        new(RectSize, "vẽ hình chữ nhật 4m x 3m"),
        new(RectSize, "draw a rectangle 4 by 3"),
        new(RectSize, "vẽ một hình vuông cạnh 2m"),
        new(RectSize, "dibuja un rectángulo de 4m por 3m"),
        new(RectSize, "長方形を描く"),

        new(CircleRadius, "vẽ đường tròn bán kính 1m"),
        new(CircleRadius, "draw a circle with radius 500"),
        new(CircleRadius, "vẽ vòng tròn tâm 0,0 bán kính 500"),
        new(CircleRadius, "円を描く"),

        new(LineLength, "vẽ đường thẳng dài 5m"),
        new(LineLength, "kẻ một nét dài 3 mét"),
        new(LineLength, "draw a line 5 m long"),

        new(LineTwoPoint, "vẽ đường thẳng từ 0,0 đến 5000,0"),
        new(LineTwoPoint, "draw a line from 0,0 to 5000,0"),
        new(LineTwoPoint, "nối hai điểm 0,0 và 5000,0"),

        new(Polygon, "vẽ đa giác đều 6 cạnh bán kính 500"),
        new(Polygon, "draw a regular hexagon with radius 500"),

        new(ColumnAt, "đặt cột tại 2000,2000"),
        new(ColumnAt, "place a column at 2000,2000"),
        new(ColumnAt, "chèn một cây cột ở toạ độ 2000,2000"),

        new(DoorAt, "chèn cửa tại 2000,0"),
        new(DoorAt, "insert a door on the wall at 2000,0"),
        new(DoorAt, "thêm cửa đi rộng 900"),

        new(WindowAt, "chèn cửa sổ tại 2000,0"),
        new(WindowAt, "insert a window on the wall"),

        new(EraseWall, "xoá hết tường"),
        new(EraseWall, "delete all walls"),
        new(EraseWall, "すべての壁を削除する"),
        new(EraseWall, "احذف كل الجدران"),
        new(EraseWall, "удали все стены"),
        new(EraseDoor, "xoá hết cửa đi"),
        new(EraseDoor, "delete all doors"),
        new(EraseDoor, "すべてのドアを削除する"),
        new(EraseWindow, "xoá hết cửa sổ"),
        new(EraseWindow, "delete all windows"),
        new(EraseColumn, "xoá hết cột"),
        new(EraseColumn, "remove every column from the drawing"),
        new(EraseAll, "xoá sạch toàn bộ bản vẽ"),
        new(EraseAll, "delete everything in the drawing"),

        // Anchored on the word 'lớp'/'layer' and a trailing layer name.
        new(EraseLayer, "xoá mọi thứ trên lớp DIM"),
        new(EraseLayer, "delete everything on layer DIM"),

        new(Undo, "hoàn tác thao tác vừa thực hiện trên bản vẽ"),
        new(Undo, "undo the last drawing action"),
        new(Undo, "quay lại bước vẽ trước đó"),
        new(Undo, "直前の描画操作を元に戻す")
    ];
}
