/*
 * Checks that Strings properties return the embedded resource text, normalising line endings
 * before comparing the multi-line entry.
 */
using OsTerm.Localization;

namespace OsTerm.Tests;

public sealed class LocalizationTests
{
    [Fact]
    public void StringsReadTheirTextFromTheEmbeddedResource()
    {
        Assert.Equal("+ Forward", Strings.AddForward);
        Assert.Equal(" (copy)", Strings.CopySuffix);
        Assert.Equal("Error detail.\nStage: {0}", Strings.ErrorDetail.ReplaceLineEndings("\n"));
    }
}
