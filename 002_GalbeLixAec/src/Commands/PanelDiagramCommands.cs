/*
 * Registers the panel diagram command under three names, each bound to a factory that creates a
 * new PanelDiagramCommand.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
namespace GalbeLix.Aec.Commands;

/// <summary>Đăng ký PANELDIAGRAM.</summary>
public static class PanelDiagramCommands
{
    public static void Register(CommandEngine engine)
    {
        engine.RegisterMany(new[] { "PANELDIAGRAM", "PDIAG", "SODOTU" }, () => new PanelDiagramCommand());
    }
}
