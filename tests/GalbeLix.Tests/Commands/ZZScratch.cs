using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;
namespace GalbeLix.Tests.Commands;
public class ZZScratch
{
    static string D(LenhPhien s) => string.Join("\n", s.Log) + "\nENT:\n" + string.Join("\n", s.Doc.ActiveEntities.Select(e => e switch { CadLine l => $"L {l.Start}->{l.End}", CadPolyline p => $"PL {string.Join(" ", p.Vertices)} c={p.IsClosed}", _ => e.GetType().Name })) + "\nPROMPT: " + s.Engine.Active?.Prompt;
    [Fact] public void Trim() { var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("LINE", P(50, -50), P(50, 50), "").Run("TRIM", "", P(80, 0), ""); Assert.Fail(D(s)); }
    [Fact] public void Fillet() { var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("LINE", P(0, 0), P(0, 100), "").Run("FILLET", "R", "10", P(50, 0), P(0, 50)); Assert.Fail(D(s)); }
    [Fact] public void Join() { var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("LINE", P(100, 0), P(200, 0), "").Run("JOIN", "ALL", ""); Assert.Fail(D(s)); }
}
