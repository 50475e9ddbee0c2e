/*
 * Checks that reading a missing outer key adds an empty inner dictionary, while ContainsKey adds
 * nothing.
 */
using Xunit;

public class MultiKeyDictionaryTests
{
    [Fact]
    public void ReadOfMissingKeyAddsItButContainsKeyAddsNothing()
    {
        var dictionary = new MultiKeyDictionary<string, int, string>();
        Assert.False(dictionary.ContainsKey("a", 1));
        Assert.Empty(dictionary);
        dictionary["a"][1] = "x";
        Assert.Empty(dictionary["b"]);
        // Reading "a" and "b" added both keys.
        Assert.Equal(2, dictionary.Count);
        Assert.True(dictionary.ContainsKey("a", 1));
        Assert.False(dictionary.ContainsKey("c", 1));
        Assert.Equal(2, dictionary.Count);
    }
}
