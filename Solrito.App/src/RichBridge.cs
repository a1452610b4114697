/*
 * Converts a RichDocument's blocks and runs into a WPF FlowDocument, reads a FlowDocument back
 * into blocks and runs, and builds the RTF, XAML and clipboard formats on those two conversions.
 * Flow builds paragraphs and nested Lists. Read walks the block tree recursively and rebuilds each
 * run's style by climbing its logical parents. Both use the same Heading sizes, quote indent and
 * Ink colour, so a round trip recognises what Flow wrote. RTF and XAML output always go through
 * Flow, RTF input goes through Read with heading detection off, and pasted data is tried as HTML,
 * then RTF, then plain text.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Solrito.Core;

namespace Solrito.App;

/// <summary>Converts shared document structure to and from WPF's rich-text surface.</summary>
internal static class RichBridge
{
    const double Body = 14;
    /// <summary>
    /// Read treats a paragraph left margin from 17 to 19 as a quote, so this value must stay inside
    /// that window.
    /// </summary>
    const double QuoteIndent = 18.0;
    /// <summary>
    /// Font sizes for h1 to h6 by index. Level matches a size within 0.3 of an entry, so entries
    /// must stay more than 0.6 apart for the match to be unique; the closest pair here is 1.0
    /// apart.
    /// </summary>
    static readonly double[] Heading = [25, 22, 19.5, 17.5, 16.25, 15.25];
    /// <summary>
    /// Default text colour. Read drops a run colour equal to this or to black, so default text
    /// never gains an explicit colour.
    /// </summary>
    static readonly Color Ink = Theme.Rgb(0x1a1a1a);

    /// <summary>
    /// Base document for Flow and for the editor's initial surface; a NaN LineHeight means
    /// automatic line height.
    /// </summary>
    public static FlowDocument Empty() => new()
    {
        FontFamily = Ui.Font,
        FontSize = Body,
        Foreground = new SolidColorBrush(Ink),
        PagePadding = new(5, 0, 5, 0),
        TextAlignment = TextAlignment.Left,
        LineHeight = double.NaN
    };

    public static FlowDocument Flow(RichDocument document)
    {
        var result = Empty();
        Fill(result.Blocks, document);
        return result;
    }

    static void Fill(BlockCollection target, RichDocument document)
    {
        // Holds the open List at each nesting depth, with index 0 as the top-level list; a
        // non-list block clears it, so the next item starts a new list.
        var lists = new List<List>();
        foreach (var block in document.Blocks)
        {
            var paragraph = new Paragraph { Margin = new(0, 0, 0, 10) };
            if (block.Type.Length == 2 && block.Type[0] == 'h')
            {
                // The digit picks the size, e.g. "h3" gives Heading[2] = 19.5.
                paragraph.FontSize = Heading[block.Type[1] - '1'];
                paragraph.FontWeight = FontWeights.SemiBold;
            }
            if (block.Type == "blockquote")
                paragraph.Margin = new(QuoteIndent, 0, 0, 10);
            paragraph.TextAlignment = block.Align switch
            {
                "center" => TextAlignment.Center,
                "right" => TextAlignment.Right,
                "justify" => TextAlignment.Justify,
                _ => TextAlignment.Left
            };
            foreach (var run in block.Runs) AddRun(paragraph.Inlines, run);
            if (block.Type != "li")
            {
                lists.Clear();
                target.Add(paragraph);
                continue;
            }
            // A null depth counts as 0, and depths are clamped to 0 through 5.
            var level = Math.Clamp(block.Depth ?? 0, 0, 5);
            var marker = block.List == "ol" ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc;
            // Closes deeper lists when going back up, e.g. lists open at depths 0, 1 and 2 with an
            // item at level 0 removes two entries and leaves only the top-level list.
            if (lists.Count > level + 1) lists.RemoveRange(level + 1, lists.Count - level - 1);
            // At the same depth, a change of marker (ul to ol) drops that list so that a new
            // sibling list is created with the right marker.
            if (lists.Count == level + 1 && lists[level].MarkerStyle != marker) lists.RemoveAt(level);
            // Creates every missing level, so a jump from level 0 to level 2 creates two lists in
            // one pass.
            while (lists.Count <= level)
            {
                var list = new List
                {
                    MarkerStyle = marker,
                    Margin = new(0, 0, 0, lists.Count == 0 ? 10 : 0),
                    Padding = new(26, 0, 0, 0)
                };
                if (lists.Count == 0)
                    target.Add(list);
                else
                {
                    // A nested list goes inside the parent list's last item. A parent list that
                    // was just created in this loop has no items yet, so an empty ListItem is
                    // added to hold it.
                    var parent = lists[^1].ListItems.LastListItem;
                    if (parent is not null) parent.Blocks.Add(list);
                    else
                    {
                        var item = new ListItem();
                        item.Blocks.Add(list);
                        lists[^1].ListItems.Add(item);
                    }
                }
                lists.Add(list);
            }
            // List paragraphs get a tighter bottom margin of 4 instead of the usual 10.
            paragraph.Margin = new(0, 0, 0, 4);
            lists[level].ListItems.Add(new ListItem(paragraph));
        }
    }

    static void AddRun(InlineCollection target, RichRun run)
    {
        // A link becomes a Hyperlink only if RichDocument.IsAllowedLink accepts it and it parses
        // as an absolute URI; otherwise the text goes into a plain Span and the link is dropped.
        Span span = run.Link is { } link && RichDocument.IsAllowedLink(link)
            && Uri.TryCreate(link, UriKind.Absolute, out var uri)
            ? new Hyperlink { NavigateUri = uri }
            : new Span();
        // "a\nb" becomes Run "a", LineBreak, Run "b"; empty segments add no Run, so "\n" alone
        // yields only a LineBreak.
        var lines = run.Text.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            if (index > 0) span.Inlines.Add(new LineBreak());
            if (lines[index].Length > 0) span.Inlines.Add(new Run(lines[index]));
        }
        if (run.Bold == true) span.FontWeight = FontWeights.Bold;
        if (run.Italic == true) span.FontStyle = FontStyles.Italic;
        if (run.Underline == true || run.Strike == true || span is Hyperlink)
        {
            var decorations = new TextDecorationCollection();
            // Hyperlinks are always underlined here, and Read clears Underline inside hyperlinks,
            // so this underline is never stored as run formatting.
            if (run.Underline == true || span is Hyperlink) decorations.Add(TextDecorations.Underline);
            if (run.Strike == true) decorations.Add(TextDecorations.Strikethrough);
            span.TextDecorations = decorations;
        }
        // Parse returns null for missing or invalid colours, so the span then inherits its
        // colours.
        if (Parse(run.Color) is { } foreground) span.Foreground = new SolidColorBrush(foreground);
        if (Parse(run.Highlight) is { } background) span.Background = new SolidColorBrush(background);

        // Keep WPF Run elements as siblings whenever no formatting needs a Span.
        // Span is the durable wrapper for hyperlinks and effective properties.
        if (span is not Hyperlink
            && span.ReadLocalValue(TextElement.FontWeightProperty) == DependencyProperty.UnsetValue
            && span.ReadLocalValue(TextElement.FontStyleProperty) == DependencyProperty.UnsetValue
            && span.TextDecorations?.Count > 0 == false
            && run.Color is null && run.Highlight is null)
        {
            // Each inline is removed from the span before it is added to target, because a WPF
            // inline can belong to only one collection.
            while (span.Inlines.FirstInline is { } inline)
            {
                span.Inlines.Remove(inline);
                target.Add(inline);
            }
            return;
        }
        target.Add(span);
    }

    /// <summary>
    /// Strips the leading character and reads the rest as base-16, e.g. "#ff8800" becomes 0xff8800
    /// before Theme.Rgb.
    /// </summary>
    static Color? Parse(string? hex) => hex is not null && RichDocument.IsHexColor(hex)
        ? Theme.Rgb(Convert.ToInt32(hex[1..], 16)) : null;

    /// <summary>
    /// Reads direct runs only. Styles are ignored on import because their names
    /// do not have a durable meaning outside the editor surface that had them.
    /// </summary>
    public static RichDocument Read(FlowDocument flow, bool headings = true)
    {
        // Filled by the local function Walk in document order.
        var blocks = new List<RichBlock>();
        Walk(flow.Blocks, null, 0);
        // Blocks that contain only whitespace are dropped. If none are left, the result is the
        // same single empty-text document the editor starts with.
        blocks.RemoveAll(b => b.Plain.Trim().Length == 0);
        return blocks.Count == 0 ? new("") : new(blocks);

        // list is null outside lists and is "ol" or "ul" inside them; depth counts how far the
        // list is nested.
        void Walk(IEnumerable<Block> source, string? list, int depth)
        {
            foreach (var block in source)
            {
                switch (block)
                {
                    case Paragraph paragraph:
                        var mapped = new RichBlock();
                        // Inside a list every paragraph becomes an item, so heading and quote
                        // detection never applies there.
                        if (list is not null)
                        {
                            mapped.Type = "li";
                            mapped.List = list;
                            mapped.Depth = Math.Min(depth, 5);
                        }
                        else if (headings && Level(paragraph) is { } level)
                            mapped.Type = "h" + level;
                        else if (headings)
                        {
                            // Quote detection runs only when headings is true, and it accepts
                            // margins around QuoteIndent (18).
                            var left = paragraph.Margin.Left;
                            if (left is >= 17 and <= 19) mapped.Type = "blockquote";
                        }
                        mapped.Align = paragraph.TextAlignment switch
                        {
                            TextAlignment.Center => "center",
                            TextAlignment.Right => "right",
                            TextAlignment.Justify => "justify",
                            _ => null
                        };
                        // Heading paragraphs pass heading = true, so their own semibold weight is
                        // not recorded as bold.
                        Inlines(paragraph.Inlines, mapped, paragraph, mapped.Type[0] == 'h');
                        blocks.Add(mapped);
                        break;
                    case List nested:
                        // Lettered and roman markers count as ordered; every other marker is read
                        // as unordered.
                        var type = nested.MarkerStyle is TextMarkerStyle.Decimal or TextMarkerStyle.LowerLatin
                            or TextMarkerStyle.UpperLatin or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman
                            ? "ol" : "ul";
                        // Items of a top-level list get depth 0, and each nested list adds 1, e.g.
                        // a list inside a list inside a list gives depth 2.
                        foreach (var item in nested.ListItems) Walk(item.Blocks, type, list is null ? 0 : depth + 1);
                        break;
                    // Sections are transparent and keep the current list context.
                    case Section section: Walk(section.Blocks, list, depth); break;
                    case Table table:
                        // Tables are flattened: the blocks of each cell are read in row order as
                        // top-level blocks outside any list.
                        foreach (var cell in table.RowGroups.SelectMany(g => g.Rows).SelectMany(r => r.Cells))
                            Walk(cell.Blocks, null, 0);
                        break;
                }
            }
        }

        void Inlines(InlineCollection source, RichBlock block, Paragraph paragraph, bool heading)
        {
            foreach (var inline in source)
            {
                switch (inline)
                {
                    // Empty runs are skipped, a LineBreak becomes a "\n" run, and nested spans are
                    // flattened; their styling is recovered by the parent walk in Styled.
                    case Run run when run.Text.Length > 0: block.Append(Styled(run, run.Text, paragraph, heading)); break;
                    case LineBreak: block.Append(Styled(inline, "\n", paragraph, heading)); break;
                    case Span span: Inlines(span.Inlines, block, paragraph, heading); break;
                }
            }
        }

        RichRun Styled(Inline inline, string text, Paragraph paragraph, bool heading)
        {
            // CRLF and lone CR become "\n", and non-breaking spaces become plain spaces.
            var result = new RichRun(text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' '));
            // SemiBold or heavier counts as bold, except in headings, whose SemiBold weight comes
            // from the heading itself.
            if (!heading && inline.FontWeight >= FontWeights.SemiBold) result.Bold = true;
            if (inline.FontStyle != FontStyles.Normal) result.Italic = true;

            Brush? foreground = null, background = null;
            var inHyperlink = false;
            // Walks from the inline up through its spans to the paragraph. Because of ??=, the
            // innermost local foreground wins, so a colour set on a Run beats its enclosing Span.
            for (DependencyObject? node = inline; node is not null and not FlowDocument; node = LogicalTreeHelper.GetParent(node))
            {
                // A hyperlink represents the whole run state. Never inherit WPF's
                // hyperlink foreground.
                if (node is Hyperlink hyperlink && hyperlink.NavigateUri?.OriginalString is { } link
                    && RichDocument.IsAllowedLink(link)) { result.Link = link; inHyperlink = true; }
                // Any hyperlink, even one whose link is rejected, marks the run so that its
                // built-in underline and colour are not captured.
                if (node is Hyperlink) inHyperlink = true;
                if (node is Inline own)
                    foreach (TextDecoration decoration in own.TextDecorations ?? [])
                    {
                        if (decoration.Location == TextDecorationLocation.Underline) result.Underline = true;
                        if (decoration.Location == TextDecorationLocation.Strikethrough) result.Strike = true;
                    }
                if (node is TextElement element)
                {
                    foreground ??= element.ReadLocalValue(TextElement.ForegroundProperty) as Brush;
                    // Backgrounds are read only from inlines, so a paragraph background never
                    // becomes a highlight.
                    if (background is null && element is Inline)
                        background = element.ReadLocalValue(TextElement.BackgroundProperty) as Brush;
                }
                // Stops at the paragraph, so list items, sections or cells above it add nothing.
                if (node == paragraph) break;
            }
            if (inHyperlink) result.Underline = null;
            // Only opaque colours other than Ink and black are kept; partly transparent brushes
            // are dropped.
            if (!inHyperlink && foreground is SolidColorBrush brush && brush.Color.A == 255
                && brush.Color != Ink && brush.Color != Colors.Black) result.Color = Hex(brush.Color);
            // Opaque white counts as no highlight.
            if (background is SolidColorBrush high && high.Color.A == 255 && high.Color != Colors.White)
                result.Highlight = Hex(high.Color);
            return result;
        }
    }

    /// <summary>
    /// Recovers the heading level from font size: 22.1 matches Heading[1] = 22 and gives level 2;
    /// sizes with no match give null.
    /// </summary>
    static int? Level(Paragraph paragraph)
    {
        var size = paragraph.FontSize;
        // Without an explicit paragraph size, the first inline's size is used, so text sized on
        // its runs can still count as a heading.
        if (paragraph.ReadLocalValue(TextElement.FontSizeProperty) == DependencyProperty.UnsetValue
            && paragraph.Inlines.FirstInline is { } first) size = first.FontSize;
        var index = Array.FindIndex(Heading, h => Math.Abs(h - size) < .3);
        return index >= 0 ? index + 1 : null;
    }

    /// <summary>
    /// Writes two lowercase hex digits per channel and drops alpha, e.g. R=255, G=136, B=0 gives
    /// "#ff8800".
    /// </summary>
    static string Hex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";

    /// <summary>Windows clipboard and file RTF both use the native rich-text format.</summary>
    public static RichDocument ReadRtf(byte[] data)
    {
        var flow = new FlowDocument();
        new TextRange(flow.ContentStart, flow.ContentEnd).Load(new MemoryStream(data), DataFormats.Rtf);
        // Heading and quote detection is off, so RTF font sizes and indents never turn into
        // headings or quotes.
        return Read(flow, headings: false);
    }

    public static byte[] Rtf(RichDocument document)
    {
        var flow = Flow(document);
        using var stream = new MemoryStream();
        new TextRange(flow.ContentStart, flow.ContentEnd).Save(stream, DataFormats.Rtf);
        return stream.ToArray();
    }

    public static string Xaml(RichDocument document)
    {
        var flow = Flow(document);
        using var stream = new MemoryStream();
        new TextRange(flow.ContentStart, flow.ContentEnd).Save(stream, DataFormats.Xaml);
        // The XAML bytes are decoded as UTF-8; RichEditor.Load encodes them back as UTF-8 before
        // loading.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    public static DataObject Package(RichDocument document)
    {
        var data = new DataObject();
        // Plain text wins in consumers that ignore formats, such as Notepad.
        data.SetText(document.Text.Replace("\n", "\r\n"), TextDataFormat.UnicodeText);
        // The clipboard gets the RTF bytes as a string.
        data.SetData(DataFormats.Rtf, System.Text.Encoding.ASCII.GetString(Rtf(document)));
        data.SetData(DataFormats.Html, HtmlText.Clipboard(HtmlText.Write(document)));
        return data;
    }

    public static void Copy(RichDocument document)
    { try { Clipboard.SetDataObject(Package(document), true); } catch (System.Runtime.InteropServices.COMException) { } }

    /// <summary>
    /// Tries HTML, then RTF, then plain text, falling through when a format is missing, empty or
    /// fails to parse; returns null when nothing usable is found.
    /// </summary>
    public static RichDocument? From(System.Windows.IDataObject data)
    {
        try
        {
            if (data.GetDataPresent(DataFormats.Html) && data.GetData(DataFormats.Html) is string html)
            {
                var fragment = HtmlText.Fragment(html);
                if (fragment is not null)
                {
                    var rich = HtmlText.Parse(fragment);
                    if (!rich.IsEmpty) return rich;
                }
            }
            if (data.GetDataPresent(DataFormats.Rtf) && data.GetData(DataFormats.Rtf) is string rtf)
            {
                // The clipboard RTF string is turned back into UTF-8 bytes for WPF's RTF loader.
                var rich = ReadRtf(System.Text.Encoding.UTF8.GetBytes(rtf));
                if (!rich.IsEmpty) return rich;
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ArgumentException
            or InvalidOperationException or System.Windows.Markup.XamlParseException or System.Xml.XmlException) { }
        // A separate try, so a failure in the rich formats still leaves the plain-text fallback.
        try
        {
            // Empty text counts as no content; non-empty text goes through DocumentFile.Normalized
            // first.
            if (data.GetData(DataFormats.UnicodeText) is string { Length: > 0 } text)
                return new RichDocument(DocumentFile.Normalized(text));
        }
        catch (System.Runtime.InteropServices.COMException) { }
        return null;
    }
}
