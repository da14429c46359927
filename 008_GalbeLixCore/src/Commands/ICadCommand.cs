using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands
{
    public interface ICadCommand
    {
        string Name { get; }
        void Start(CommandContext ctx);
        CommandResult OnPoint(Vec2 point, CommandContext ctx);
        CommandResult OnText(string text, CommandContext ctx);
        CommandResult OnEnter(CommandContext ctx);
        void OnCancel(CommandContext ctx);
        string Prompt { get; }
        Vec2? RubberBandFrom { get; }
        Vec2? RubberBandTo { get; }
        bool ExpectsNumericText { get; }
        bool ExpectsSelection { get; }
        /// <summary>Picking an entity while a mutating command is active implies SELECT (grips
        /// only claim a click first, then the pick falls through).</summary>
        bool ChonQuaImpliedSelect { get; }
        /// <summary>
        /// Most members have no default and must be implemented; the three below have defaults.
        /// </summary>
        bool NhaTapChonSauKhiXong { get; }
        bool WantsWidthHeightDynamicInput { get; }
        bool ExpectsFreeText { get; }

        IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx);

        public Vec2? RubberBandPrevious => null;

        /// <summary>
        /// Defaults here apply only when called through the interface; CadCommandBase declares its
        /// own overridable members.
        /// </summary>
        public bool BoTapChonSanKhiBatDau => false;

        public Vec2 RangBuocDiemChuot(Vec2 p) => p;
    }
}
