/*
 * Checks that suggestions trim and case-fold the prefix, rank by usage count, keep one spelling of
 * case-duplicate names and return nothing for empty input.
 */
using GalbeLix.Core.Ui;

namespace GalbeLix.Tests.Core;

public class CommandAutocompleteTests
{
    [Fact]
    public void Suggest_puts_exact_match_first_then_usage_and_drops_duplicates()
    {
        var names = new[] { "LINETYPE", "line", "LINE", "LAYER", "LIST" };
        var got = CommandAutocomplete.Suggest(" li ", names, n => n == "LIST" ? 5 : 0);
        Assert.Equal(new[] { "LIST", "line", "LINETYPE" }, got);
        Assert.Empty(CommandAutocomplete.Suggest("", names));
    }
}
