using System.Linq;
using Xunit;

public class ShelfStyleTests {
    [Fact]
    public void CustomTagWinsOverPreset() {
        Assert.Equal("Моя метка", ShelfStyle.TagFor(new Shelf { CustomTag = "Моя метка", TagIndex = 2 }, false));
    }

    [Fact]
    public void PresetTagFollowsLanguageAndTheFirstMeansNoTag() {
        Assert.Equal("To read", ShelfStyle.TagFor(new Shelf { TagIndex = 2 }, true));
        Assert.Equal("", ShelfStyle.TagFor(new Shelf { TagIndex = 0 }, true));
    }

    [Fact]
    public void RussianBookCountAgreesWithTheNumber() {
        Assert.Equal(new[] { "1 книга", "3 книги", "5 книг", "12 книг", "22 книги" },
            new[] { 1, 3, 5, 12, 22 }.Select(count => ShelfStyle.BookCount(count, false)));
    }
}
