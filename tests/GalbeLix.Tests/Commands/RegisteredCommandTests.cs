/*
 * Starts and then cancels every registered command name, each in its own new session, and collects
 * every exception so all failures are reported at once. It also requires more than 1500 registered
 * names.
 */
namespace GalbeLix.Tests.Commands;

public class RegisteredCommandTests
{
    [Fact]
    public void EveryRegisteredNameStartsAndCancels()
    {
        var names = new LenhPhien().Engine.RegisteredNames;
        Assert.True(names.Count > 1500);
        var loi = new List<string>();
        foreach (var ten in names)
        {
            var s = new LenhPhien();
            try
            {
                s.Engine.TryStart(ten, s.Ctx);
                s.Engine.Cancel(s.Ctx);
            }
            catch (Exception ex) { loi.Add($"{ten}: {ex.GetType().Name} {ex.Message}"); }
        }
        Assert.True(loi.Count == 0, string.Join("\n", loi));
    }
}
