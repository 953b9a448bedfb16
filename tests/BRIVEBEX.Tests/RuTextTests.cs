using Brivebex.Core;

namespace Brivebex.Tests;

public class RuTextTests
{
    [Theory]
    [InlineData(1, "сезон")]
    [InlineData(3, "сезона")]
    [InlineData(11, "сезонов")]
    [InlineData(21, "сезон")]
    public void PluralPicksTheRussianForm(int n, string want) =>
        Assert.Equal(want, RuText.Plural(n, "сезон", "сезона", "сезонов"));
}
