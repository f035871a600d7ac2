using Xunit;

public class ShelfStyleTests {
    [Fact]
    public void CustomTagWinsOverPresetWhichFollowsLanguage() {
        Assert.Equal("Моя метка", ShelfStyle.TagFor(new Shelf { CustomTag = "Моя метка", TagIndex = 2 }, false));
        Assert.Equal("To read", ShelfStyle.TagFor(new Shelf { TagIndex = 2 }, true));
        Assert.Equal("", ShelfStyle.TagFor(new Shelf { TagIndex = 0 }, true));
    }
}
