using System.Text;
using System.Text.RegularExpressions;
using Solrito.Core;

namespace Solrito.Core.Tests;

// The rules the jobs rest on: signal levels, HTML and the clipboard, OCR choice, panel placement,
// selected text, and the document limits with their fallbacks.
public class RulesTests
{
    static int Level(double? score, string? label = null, int? words = 120, bool? experimental = null) =>
        SignalBand.Level(new Assessment { Score = score, Label = label, WordCount = words, Experimental = experimental });

    [Fact]
    public void SignalBandMapsScoresToLevels()
    {
        // No valid score shows nothing, even for a short text.
        Assert.Equal([0, 0, 0, 0, 0], new[] { SignalBand.Level(null), Level(null), Level(-0.1), Level(1.01), Level(double.NaN, words: 10) });
        // The band edges around the default verdict line 0.5.
        Assert.Equal([1, 2, 2, 3, 3, 4, 4, 5, 5], new[] { 0, 0.25, 0.49, 0.5, 0.74, 0.75, 0.89, 0.9, 1 }.Select(s => Level(s, "AI signal")));
        // A label other than the AI signal holds a high score at level 2; a low one stays at 1.
        Assert.Equal([2, 1, 5], new[] { Level(0.95, "Human"), Level(0.1, "Human"), Level(0.95, "") });
        // Too little text: the instrument is off or fewer than 50 words; an unknown count is not short.
        Assert.Equal([SignalBand.Short, SignalBand.Short, 5, 5], new[] { Level(0.95, words: 49), Level(0.95, experimental: true), Level(0.95, words: 50), Level(0.95, words: null) });
        // Another verdict line moves every edge; one outside the open range 0..1 falls back to 0.5.
        Assert.Equal([1, 2, 2, 3, 3, 4, 4, 5], new[] { 0.29, 0.31, 0.59, 0.61, 0.79, 0.81, 0.91, 0.93 }.Select(s => SignalBand.Band(s, null, 0.6)));
        Assert.Equal([3, 3, 0, 0, 5, 1], new[] { SignalBand.Band(0.6, null, 1), SignalBand.Band(0.6, null, 0), SignalBand.Band(null, null), SignalBand.Band(double.PositiveInfinity, null), SignalBand.Band(1.5, null), SignalBand.Band(-1, null) });
        Assert.Equal(["Too little text to judge", "Not assessed", "Human-written", "AI-generated", "Not assessed"], new[] { -1, 0, 1, 5, 6 }.Select(SignalBand.Name));
    }

    [Fact]
    public void HtmlRoundTripsThroughTheClipboard()
    {
        var document = new RichDocument([
            new RichBlock(new RichRun("Title")) { Type = "h2", Align = "center" },
            new RichBlock(new RichRun("Plain "), new RichRun("bold") { Bold = true },
                new RichRun(" all") { Bold = true, Italic = true, Underline = true, Strike = true, Color = "#112233", Highlight = "#ffee00" },
                new RichRun(" & <link>") { Link = "https://example.org/?a=1&b=2" }),
            new RichBlock(new RichRun("Привіт, café\nдругий рядок")) { Type = "blockquote" },
            new RichBlock(new RichRun("one")) { Type = "li", List = "ul", Depth = 0 },
            new RichBlock(new RichRun("two")) { Type = "li", List = "ul", Depth = 1 },
            new RichBlock(new RichRun("three")) { Type = "li", List = "ol", Depth = 1 },
            new RichBlock(new RichRun("four")) { Type = "li", List = "ol", Depth = 0 },
            new RichBlock(new RichRun("end"))]);
        var fragment = HtmlText.Write(document);
        var clipboard = HtmlText.Clipboard(fragment);

        // The header's byte offsets point at the document, the fragment and the end.
        int Offset(string name) => int.Parse(Regex.Match(clipboard, name + @":(\d{10})\r\n").Groups[1].Value);
        var bytes = Encoding.UTF8.GetBytes(clipboard);
        Assert.StartsWith("<html>", Encoding.UTF8.GetString(bytes[Offset("StartHTML")..]));
        Assert.Equal(fragment, Encoding.UTF8.GetString(bytes[Offset("StartFragment")..Offset("EndFragment")]));
        Assert.Equal(bytes.Length, Offset("EndHTML"));

        var back = HtmlText.Parse(HtmlText.Fragment(clipboard)!);
        Assert.True(document.SameAs(back), HtmlText.Write(back));
        // Without the markers the fragment starts at the first tag, and plain text has none.
        Assert.Equal("<p>x</p>", HtmlText.Fragment("abc<p>x</p>"));
        Assert.Null(HtmlText.Fragment("plain"));
    }

    [Fact]
    public void PastedHtmlIsFilteredToTheModel()
    {
        const string html = """
            <html><head><title>t</title><style>p{}</style></head><body>
            <div> </div>
            <p style="text-align:left">A&nbsp;&nbsp; b<script>bad()</script></p>
            <p><br>x<span style="font-weight:700;color:rgb(255, 128, 0);background-color:#FFF">y</span><b><span style="font-weight:normal">z</span></b></p>
            <p style="text-align:right"><a href="javascript:alert(1)">j</a><a href="https://example.org/?a=1&amp;b=2" style="text-decoration:underline">k</a><span style="Color: #ABC ;background-color:rgba(1, 2, 3, 0)">c</span><span style="color:rgb(0,0,0)">d</span></p>
            <li>loose</li>
            <ul><li>1<ul><li>2<ul><li>3<ul><li>4<ul><li>5<ul><li>6<ul><li>7</li></ul></li></ul></li></ul></li></ul></li></ul></li></ul></li></ul>
            </body></html>
            """;
        var blocks = HtmlText.Parse(html).Blocks;
        Assert.Equal(["p-:A b", "p-:xyz", "p-:jkcd", "p-:loose", "li0:1", "li1:2", "li2:3", "li3:4", "li4:5", "li5:6", "li5:7"],
            blocks.Select(b => $"{b.Type}{b.Depth?.ToString() ?? "-"}:{b.Plain}"));
        Assert.Equal([null, null, "right"], blocks.Take(3).Select(b => b.Align));
        Assert.Equal(["ul", "ul"], new[] { blocks[4].List, blocks[10].List });

        // Weight 700 and rgb() set bold and colour, white highlight is none, normal weight undoes bold.
        var (x, y, z) = (blocks[1].Runs[0], blocks[1].Runs[1], blocks[1].Runs[2]);
        Assert.Equal(("x", null, null), (x.Text, x.Bold, x.Color));
        Assert.Equal(("y", true, "#ff8000", null), (y.Text, y.Bold, y.Color, y.Highlight));
        Assert.Equal(("z", null), (z.Text, z.Bold));
        // A script link is dropped, an underline on the anchor is not kept, #abc widens,
        // transparent and black are no colour.
        var runs = blocks[2].Runs;
        Assert.Equal(["j", "k", "c", "d"], runs.Select(r => r.Text));
        Assert.Equal([null, "https://example.org/?a=1&b=2", null, null], runs.Select(r => r.Link));
        Assert.Equal([null, null, "#aabbcc", null], runs.Select(r => r.Color));
        Assert.True(runs.All(r => r.Underline == null && r.Highlight == null));
    }

    [Fact]
    public void OcrPrefersCyrillicThenLatinThenMostLetters()
    {
        // The first mostly Cyrillic reading wins, 40% of its letters being enough.
        Assert.Equal("Привіт світ", OcrChoice.Best(["Hello world", "Привіт світ", "Добрий день"]));
        Assert.Equal("abcПр", OcrChoice.Best(["abcdПр", "abcПр", "Hello"]));
        // Otherwise a reading without Cyrillic, even with fewer letters than a mixed one.
        Assert.Equal("Hello", OcrChoice.Best(["Hell\u043E w\u043Erld and m\u043Ere", "Hi", "Hello", "12345"]));
        // Only mixed readings: the one with most letters.
        Assert.Equal("abcdefgП", OcrChoice.Best(["abcdefП", "abcdefgП"]));
        Assert.Equal("", OcrChoice.Best([]));
    }

    [Fact]
    public void PanelsOpenBesideTheToolbarInsideTheSurface()
    {
        var screen = new PanelRect(0, 0, 1920, 1080);
        var bar = new PanelRect(1000, 600, 394, 43);
        // Above, right-aligned with the toolbar, one gap away.
        Assert.Equal(new PanelRect(714, 222, 680, 370), PanelPlacement.Attached(bar, 680, 370, screen));
        // Too tall for either side: above has more room, so it shrinks there to the surface gap.
        Assert.Equal(new PanelRect(714, 16, 680, 576), PanelPlacement.Attached(bar, 680, 620, screen));
        // No room above: below.
        Assert.Equal(new PanelRect(714, 151, 680, 370), PanelPlacement.Attached(bar with { Top = 100 }, 680, 370, screen));
        // Not past the right or left gap, and never wider than the surface.
        Assert.Equal(1224, PanelPlacement.Attached(bar with { Left = 1520 }, 680, 370, screen).Left);
        Assert.Equal(16, PanelPlacement.Attached(bar with { Left = 20 }, 680, 370, screen).Left);
        Assert.Equal(new PanelRect(16, 222, 1888, 370), PanelPlacement.Attached(bar, 3000, 370, screen));
        // Gaps scale with the zoom on a surface that does not start at zero.
        var right = new PanelRect(1920, 0, 1000, 800);
        var placed = PanelPlacement.Attached(new PanelRect(2320, 400, 300, 60), 200, 300, right, 2);
        Assert.Equal(new PanelRect(2420, 84, 200, 300), placed);
        Assert.True(right.Contains(placed));

        // The toolbar ends at the anchor, kept a gap inside every edge, and pinned left when too wide.
        Assert.Equal(new PanelRect(806, 657, 394, 43), PanelPlacement.Toolbar(1200, 700, 394, 43, screen));
        Assert.Equal(new PanelRect(16, 16, 394, 43), PanelPlacement.Toolbar(100, 30, 394, 43, screen));
        Assert.Equal(new PanelRect(1510, 1021, 394, 43), PanelPlacement.Toolbar(5000, 5000, 394, 43, screen));
        Assert.Equal(new PanelRect(32, 32, 394, 43), PanelPlacement.Toolbar(0, 0, 394, 43, new PanelRect(0, 0, 300, 200), 2));
    }

    [Fact]
    public void SelectedTextIsTrimmedBoundedAndMatched()
    {
        Assert.Equal("text", SelectionException.Validate("  text \n"));
        Assert.True(Assert.Throws<SelectionException>(() => SelectionException.Validate(null)).IsEmpty);
        Assert.True(Assert.Throws<SelectionException>(() => SelectionException.Validate(" \n\t")).IsEmpty);
        // The limit is a million UTF-8 bytes after trimming: 500,000 Cyrillic letters fit, one more byte does not.
        Assert.Equal(1_000_000, SelectionException.Validate(new string('a', 1_000_000) + "  ").Length);
        Assert.Equal(500_000, SelectionException.Validate(new string('я', 500_000)).Length);
        var large = Assert.Throws<SelectionException>(() => SelectionException.Validate(new string('я', 500_000) + "a"));
        Assert.Equal((SelectionException.TooLarge.Message, false), (large.Message, large.IsEmpty));

        // The source matches while the text is the same but for whitespace; an empty one never does.
        var source = new SelectionSource(1, 2, "Editor", " a\n  b\t");
        Assert.True(source.Matches("a b"));
        Assert.False(source.Matches("a  c"));
        Assert.False((source with { Text = "" }).Matches(""));
        Assert.Equal([SelectionAction.Detect, SelectionAction.Humanize, null], new[] { "detector", "humanizer", "menu" }.Select(SelectionActions.Preference));
    }

    static RichBlock Block(string text, string type = "p") => new(new RichRun(text)) { Type = type };

    [Fact]
    public void DocumentsAreValidatedAndFittedToTheLimits()
    {
        var good = new RichDocument([
            new RichBlock(new RichRun("Head")) { Type = "h6", Align = "justify", Indent = 240 },
            new RichBlock(new RichRun("item") { Color = "#A0b1c2", Highlight = "#ffffff", Link = "mailto:a@example.org" }) { Type = "li", List = "ol", Depth = 5 },
            Block(new string('x', 23_992), "blockquote")]);
        Assert.Same(good, good.Validated());
        Assert.Same(good, DocumentFile.Fitted(good));

        // Each limit on its own refuses the document.
        RichDocument Many(int blocks, int runs) => new(Enumerable.Range(0, blocks).Select(_ => new RichBlock(Enumerable.Range(0, runs).Select(_ => new RichRun("x")).ToArray())));
        var bad = new Func<RichDocument>[]
        {
            () => new RichDocument(),
            () => new RichDocument("a") { Version = 2 },
            () => Many(401, 1),
            () => Many(9, 256),
            () => Many(1, 257),
            () => new RichDocument(new string('x', 24_001)),
            () => new RichDocument([Block("a", "div")]),
            () => new RichDocument([new RichBlock(new RichRun("a")) { Depth = 6 }]),
            () => new RichDocument([new RichBlock(new RichRun("a")) { Indent = 241 }]),
            () => new RichDocument([new RichBlock(new RichRun("a")) { Align = "middle" }]),
            () => new RichDocument([Block("a"), new RichBlock(new RichRun("b")) { Type = "li", List = "dl" }]),
            () => new RichDocument([new RichBlock(new RichRun("a") { Color = "red" })]),
            () => new RichDocument([new RichBlock(new RichRun("a") { Highlight = "#fff" })]),
            () => new RichDocument([new RichBlock(new RichRun("a") { Link = "javascript:alert(1)" })]),
            () => new RichDocument([new RichBlock(new RichRun("a") { Link = "https://example.org/a b" })]),
        };
        Assert.All(bad, make => Assert.Throws<ContractException>(() => make().Validated()));

        // A structure that fails falls back to the plain text's paragraphs, then to one block.
        var colours = new RichDocument([new RichBlock(new RichRun("a") { Color = "red" }), Block("b\n\n\n\nc")]);
        var plain = DocumentFile.Fitted(colours);
        Assert.Equal(["a", "b", "c"], plain.Blocks.Select(b => b.Plain));
        Assert.All(plain.Blocks, b => Assert.Null(b.Runs[0].Color));
        var one = DocumentFile.Fitted(Many(401, 1));
        Assert.Equal(string.Join("\n", Enumerable.Repeat("x", 401)), Assert.Single(one.Blocks).Plain);

        // Nothing to read is Empty, and too much text is TooLong.
        Assert.Equal(DocumentFileException.Empty.Message, Assert.Throws<DocumentFileException>(() => DocumentFile.Fitted(new RichDocument(" \n\n "))).Message);
        Assert.Equal(DocumentFileException.TooLong.Message, Assert.Throws<DocumentFileException>(() => DocumentFile.Fitted(new RichDocument(new string('x', 24_001)))).Message);
    }
}
