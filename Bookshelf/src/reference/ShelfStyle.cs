/*
 * Holds the palette values and the shelf helpers: a swatch table picked by index, a per-channel
 * colour blend that the list and button painting build their tints on, localised tag names, and
 * book-count wording in English or Russian.
 */
using System;
using System.Drawing;

// The colours a library window can be drawn in; the light one is made from the window's own colours.
internal class AppPalette {
    /// <summary>
    /// Only one palette is defined; the setters are private, so entries are built only here, and
    /// Dark is left false.
    /// </summary>
    internal static readonly AppPalette[] Options = {
        new AppPalette { Accent = Color.FromArgb(153, 94, 61), Text = Color.FromArgb(42, 37, 33),
            Background = Color.FromArgb(250, 243, 237), Surface = Color.FromArgb(252, 246, 240),
            Input = Color.FromArgb(255, 253, 250) }
    };
    internal bool Dark { get; private set; }
    internal Color Accent { get; private set; }
    internal Color Input { get; private set; }
    internal Color Text { get; private set; }
    internal Color Surface { get; private set; }
    internal Color Background { get; private set; }
}

// Shelf colours and tags as the shelf editor offers them.
internal static class ShelfStyle {
    private static readonly Color[] Colors = {
        System.Drawing.Color.FromArgb(120, 80, 54), System.Drawing.Color.FromArgb(112, 132, 100),
        System.Drawing.Color.FromArgb(176, 94, 66), System.Drawing.Color.FromArgb(118, 74, 104),
        System.Drawing.Color.FromArgb(178, 130, 50), System.Drawing.Color.FromArgb(86, 110, 136),
        System.Drawing.Color.FromArgb(124, 120, 114)
    };

    internal static Color Color(int index) {
        // Any index outside the table falls back to the first colour.
        return Colors[index >= 0 && index < Colors.Length ? index : 0];
    }

    internal static Color Tone(Color color) {
        // Moves a swatch 12% toward the same colour as the palette's Background.
        return Mix(color, System.Drawing.Color.FromArgb(250, 243, 237), 0.12);
    }

    internal static Color Mix(Color first, Color second, double amount) {
        // Linear blend of each channel, alpha included, rounded: amount 0 returns first, 1 returns
        // second, and mixing 250 toward 0 by 0.08 gives 230.
        Func<int, int, int> blend = (a, b) => (int)Math.Round(a + (b - a) * amount);
        return System.Drawing.Color.FromArgb(blend(first.A, second.A), blend(first.R, second.R),
            blend(first.G, second.G), blend(first.B, second.B));
    }

    internal static string[] Tags(bool english) {
        return english
            ? new[] { "No tag", "Reading", "To read", "Finished", "Study", "Work", "Reference", "Fiction" }
            : new[] { "Без метки", "Читаю", "Прочитать", "Прочитано", "Учёба", "Работа", "Справочники", "Художественное" };
    }

    internal static string TagFor(Shelf shelf, bool english) {
        if (!string.IsNullOrEmpty(shelf.CustomTag)) return shelf.CustomTag;
        string[] tags = Tags(english);
        // Index 0 and any out-of-range index give an empty string; a custom tag always wins.
        return shelf.TagIndex > 0 && shelf.TagIndex < tags.Length ? tags[shelf.TagIndex] : "";
    }

    internal static string BookCount(int count, bool english) {
        if (english) return count + (count == 1 ? " book" : " books");
        // The Russian form follows the last digits, with 11 to 19 always taking книг: 21 gives
        // книга, 23 книги, 12, 112 and 25 книг.
        int tens = count % 100, units = count % 10;
        return count + (tens / 10 != 1 && units == 1 ? " книга" : tens / 10 != 1 && units >= 2 && units <= 4 ? " книги" : " книг");
    }
}
