/*
 * Converts between HTML and the rich document model in both directions. Parse loads the markup
 * with HtmlAgilityPack, then a Walker descends the tree. It carries the inherited run style, the
 * block shape to return to, and the current list kind and depth. Text nodes become runs on the
 * open block, and block elements close it and open a new one. Css and Color turn inline style
 * declarations into the lower-case #rrggbb values the model keeps. Write rebuilds tags and list
 * nesting from each block's type and depth, while Clipboard and Fragment add and strip the Windows
 * clipboard envelope.
 */
using System.Net;
using System.Linq;
using System.Text.RegularExpressions;
namespace Solrito.Core;
/// <summary>HTML fragments to rich documents and back. Markup is limited to bold, italic, underline, strike, colours, links, headings, quotes and lists; anything from the clipboard is filtered down to the same set, and scripts, styles and similar elements are dropped with their content.</summary>
public static partial class HtmlText
{
    /// <summary>
    /// These elements are skipped together with all their descendants; Walk never recurses into
    /// them, so none of their text reaches a run.
    /// </summary>
    static HashSet<string> Dropped = new(StringComparer.Ordinal) { "script", "style", "iframe", "object", "embed", "svg", "math", "head", "template", "noscript", "video", "audio", "canvas", "form", "input", "select", "textarea", "button" };
    /// <summary>
    /// Elements here close the open block before and after themselves; any other element counts as
    /// inline and only adds styles to its children.
    /// </summary>
    static HashSet<string> Breaking = new(StringComparer.Ordinal) { "p", "div", "section", "article", "header", "footer", "main", "aside", "table", "tr", "ul", "ol", "li", "blockquote", "pre", "h1", "h2", "h3", "h4", "h5", "h6", "dl", "dt", "dd", "figure", "hr", "td", "th" };
    /// <summary>
    /// One Walker serves one Parse call: it keeps the finished blocks and the block currently
    /// taking text.
    /// </summary>
    class Walker
    {
        public List<RichBlock> Blocks = [];
        /// <summary>
        /// Replaced on every Flush, so a block is never changed after it has been added to Blocks.
        /// </summary>
        RichBlock current = new();
        /// <summary>
        /// Ends the open block and starts an empty one shaped like next. Only the outer edges of
        /// the block are trimmed, and a block whose runs all trim away is dropped, so
        /// whitespace-only divs leave nothing. Example: runs " Hi" and "\n" become "Hi" and "", the
        /// empty run is removed, and one block "Hi" is kept.
        /// </summary>
        public void Flush(RichBlock next)
        {
            if (current.Runs.Count > 0)
            {
                // leading and trailing space is an artefact of the block boundary, not of the text
                current.Runs[0].Text = current.Runs[0].Text.TrimStart(' ', '\n');
                current.Runs[^1].Text = current.Runs[^1].Text.TrimEnd(' ', '\n');
                current.Runs.RemoveAll(r => r.Text.Length == 0);
                if (current.Runs.Count > 0) Blocks.Add(current);
            }
            current = Shape(next);
        }
        /// <summary>
        /// Copies layout only, never runs, so the new block always starts empty.
        /// </summary>
        static RichBlock Shape(RichBlock from) => new() { Type = from.Type, List = from.List, Depth = from.Depth, Align = from.Align };
        /// <summary>
        /// Recursive descent. style is the run style inherited from ancestors, block is the shape
        /// that text after a nested block returns to, and list is null outside any list.
        /// </summary>
        public void Walk(HtmlAgilityPack.HtmlNode node, RichRun style, RichBlock block, int depth, string? list)
        {
            foreach (var child in node.ChildNodes)
            {
                if (child.NodeType == HtmlAgilityPack.HtmlNodeType.Text)
                {
                    // Entities are decoded and non-breaking spaces made ordinary before
                    // collapsing. Example: "a&nbsp;&nbsp; b" decodes to "a", two U+00A0, a space
                    // and "b", then reads "a b".
                    var raw = WebUtility.HtmlDecode(((HtmlAgilityPack.HtmlTextNode)child).Text).Replace('\u00A0', ' ');
                    raw = Spaces().Replace(raw, " ");
                    // no leading space at the start of a block or after a space or break
                    if (current.Runs.Count == 0 || current.Plain.EndsWith(' ') || current.Plain.EndsWith('\n')) raw = raw.TrimStart(' ');
                    // Append merges this run into the previous one when their styles match, so
                    // neighbouring text nodes under the same style end up as one run.
                    if (raw.Length > 0) current.Append(With(style, raw));
                    continue;
                }
                if (child.NodeType != HtmlAgilityPack.HtmlNodeType.Element) continue;
                var name = child.Name.ToLowerInvariant();
                if (Dropped.Contains(name)) continue;
                // A break is kept only after text in the same block, so a leading br never puts a
                // newline at the start of a block.
                if (name == "br") { if (current.Runs.Count > 0) current.Append(With(style, "\n")); continue; }
                var next = Style(child, name, style);
                // Inline elements keep writing into the same open block, with the child's styles
                // added to the inherited ones.
                if (!Breaking.Contains(name)) { Walk(child, next, block, depth, list); continue; }
                // The new shape starts from the enclosing block, so alignment, list and depth
                // carry inward unless this element overrides them.
                var nested = Shape(block);
                if (name is "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "blockquote") nested.Type = name;
                var nestedDepth = depth;
                var nestedList = list;
                // A list outside any list sits at depth 0, and one inside a list goes one deeper.
                // Example: ul > li > ul > li gives the outer item depth 0 and the inner item depth
                // 1.
                if (name is "ul" or "ol") { nestedList = name; nestedDepth = list == null ? 0 : depth + 1; }
                // An li outside any ul or ol keeps its parent's type. Item depth is capped at 5.
                if (name == "li" && nestedList != null) { nested.Type = "li"; nested.List = nestedList; nested.Depth = Math.Min(depth, 5); }
                var align = Css(child, "text-align");
                // Only these three values are kept; left or anything else leaves the inherited
                // alignment.
                if (align is "center" or "right" or "justify") nested.Align = align;
                // Flushing before and after the element splits the text around it. Example:
                // "a<p>b</p>c" gives three blocks; after the p, "c" goes into a block of the
                // parent's shape, which the last Flush in Parse saves.
                Flush(nested);
                Walk(child, next, nested, nestedDepth, nestedList);
                Flush(block);
            }
        }
        /// <summary>
        /// Copies all seven style fields onto a new run; with empty text it serves only to carry a
        /// style.
        /// </summary>
        static RichRun With(RichRun style, string text) => new(text) { Bold = style.Bold, Italic = style.Italic, Underline = style.Underline, Strike = style.Strike, Color = style.Color, Highlight = style.Highlight, Link = style.Link };
        /// <summary>
        /// Tags are applied first, then inline CSS. CSS only switches styles on, except that
        /// font-weight normal or 400 sets Bold to null. Example: weight 700 parses as at least 600
        /// and sets bold, while 500 leaves the inherited value.
        /// </summary>
        static RichRun Style(HtmlAgilityPack.HtmlNode node, string name, RichRun from)
        {
            var next = With(from, "");
            if (name is "b" or "strong") next.Bold = true;
            if (name is "i" or "em") next.Italic = true;
            if (name == "u") next.Underline = true;
            if (name is "s" or "strike" or "del") next.Strike = true;
            // The href is kept only when it is not empty and IsAllowedLink accepts it; otherwise
            // the run keeps any link from an outer anchor.
            if (name == "a") { var href = WebUtility.HtmlDecode(node.GetAttributeValue("href", "")); if (href != null && href.Length > 0 && RichDocument.IsAllowedLink(href)) next.Link = href; }
            var weight = Css(node, "font-weight");
            if (weight is "bold" or "bolder" || (int.TryParse(weight, out var w) && w >= 600)) next.Bold = true; else if (weight is "normal" or "400") next.Bold = null;
            var font = Css(node, "font-style");
            if (font is "italic" or "oblique") next.Italic = true;
            var decoration = Css(node, "text-decoration") ?? Css(node, "text-decoration-line") ?? "";
            // An underline declared on an a element itself is not recorded.
            if (decoration.Contains("underline") && name != "a") next.Underline = true;
            if (decoration.Contains("line-through")) next.Strike = true;
            var color = Color(Css(node, "color"));
            // Exact black text and exact white highlight count as no colour, so pasted default
            // colours are not stored. Both are compared after Color has normalised them, so #000
            // and rgb(0,0,0) match as well.
            if (color != null && color != "#000000") next.Color = color;
            var back = Color(Css(node, "background-color"));
            if (back != null && back != "#ffffff") next.Highlight = back;
            return next;
        }
    }
    /// <summary>
    /// The HTML whitespace set: space, tab, CR, LF and form feed; a run of any of them collapses to
    /// one space.
    /// </summary>
    [GeneratedRegex(@"[ \t\r\n\f]+")] private static partial Regex Spaces();
    /// <summary>A fragment of HTML read into blocks of runs. Inline tags and inline styles set bold, italic, underline, strike, colour, highlight and links; block tags start new blocks; dropped elements go entirely with their content. Font sizes are not read.</summary>
    public static RichDocument Parse(string html)
    {
        // The nesting limit bounds the tree the parser builds and, with it, how deep Walk
        // recurses.
        var doc = new HtmlAgilityPack.HtmlDocument { OptionMaxNestedChildNodes = 400 }; doc.LoadHtml(html);
        // The final Flush saves the last open block, which would otherwise be lost.
        var walker = new Walker(); walker.Walk(doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode, new RichRun(), new RichBlock(), 0, null); walker.Flush(new RichBlock());
        return new RichDocument(walker.Blocks);
    }
    /// <summary>
    /// Returns the trimmed, lower-cased value of the first matching declaration in the style
    /// attribute, or null when there is none. Splitting at the first colon only keeps colons inside
    /// values. Example: "Color: #FF0000 ; x" for "color" gives "#ff0000".
    /// </summary>
    static string? Css(HtmlAgilityPack.HtmlNode node, string property)
    {
        foreach (var declaration in WebUtility.HtmlDecode(node.GetAttributeValue("style", "")).Split(';'))
        {
            var parts = declaration.Split(':', 2);
            if (parts.Length == 2 && parts[0].Trim().Equals(property, StringComparison.OrdinalIgnoreCase)) return parts[1].Trim().ToLowerInvariant();
        }
        return null;
    }
    [GeneratedRegex(@"^rgba?\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})")] private static partial Regex Rgb();
    /// <summary>
    /// Gives #rrggbb or null. Values IsHexColor accepts pass unchanged, #abc becomes #aabbcc, and
    /// rgb() or rgba() are converted. Any other form gives null.
    /// </summary>
    static string? Color(string? value)
    {
        if (value == null) return null;
        if (RichDocument.IsHexColor(value)) return value;
        if (value.Length == 4 && value[0] == '#' && RichDocument.IsHexColor($"#{value[1]}{value[1]}{value[2]}{value[2]}{value[3]}{value[3]}")) return $"#{value[1]}{value[1]}{value[2]}{value[2]}{value[3]}{value[3]}";
        var rgb = Rgb().Match(value); if (!rgb.Success || (value.StartsWith("rgba", StringComparison.Ordinal) && value.Replace(" ", "").TrimEnd(')').EndsWith(",0", StringComparison.Ordinal))) return null; // alpha zero is transparency, which #rrggbb cannot say
        // Each group is one to three digits, so int.Parse cannot overflow, and any component above
        // 255 rejects the colour. Example: rgb(255, 128, 0) gives "#ff8000".
        var p = Enumerable.Range(1, 3).Select(i => int.Parse(rgb.Groups[i].Value)).ToArray();
        return p.Any(c => c > 255) ? null : "#" + string.Concat(p.Select(c => c.ToString("x2")));
    }
    /// <summary>The document as HTML. <c>&lt;b&gt;</c> for bold, <c>&lt;i&gt;</c> for italic, <c>&lt;u&gt;</c> for underline, <c>&lt;s&gt;</c> for strike, <c>&lt;a&gt;</c> for links, <c>&lt;span&gt;</c> with a style attribute for colour and highlight, plus <c>&lt;ul&gt;</c>, <c>&lt;ol&gt;</c> and <c>&lt;li&gt;</c> for lists.</summary>
    public static string Write(RichDocument document)
    {
        var body = new System.Text.StringBuilder();
        var lists = new Stack<string>();
        foreach (var block in document.Blocks)
        {
            // The number of lists that must be open: 0 outside list items, depth + 1 for an item.
            // Example: an item at depth 1 needs two open lists.
            var level = block.Type == "li" ? (block.Depth ?? 0) + 1 : 0;
            while (lists.Count > level) body.Append("</").Append(lists.Pop()).Append('>');
            // At the same level, switching between ul and ol closes the open list so that the loop
            // below reopens the other kind.
            if (level > 0 && lists.Count == level && lists.Peek() != block.List) body.Append("</").Append(lists.Pop()).Append('>');
            // Missing levels open one at a time, so an item at depth 2 after a paragraph opens
            // three nested lists; any list value other than ol is written as ul.
            while (lists.Count < level) { var list = block.List == "ol" ? "ol" : "ul"; lists.Push(list); body.Append('<').Append(list).Append('>'); }
            body.Append('<').Append(block.Type);
            if (block.Align is { } a) body.Append(" style=\"text-align:").Append(a).Append('"');
            body.Append('>');
            foreach (var run in block.Runs)
            {
                // Text is encoded before newlines become br, so the inserted tags stay markup;
                // Parse reads br back as "\n".
                var text = WebUtility.HtmlEncode(run.Text).Replace("\n", "<br>");
                var css = $"{(run.Color is { } c ? $"color:{c};" : "")}{(run.Highlight is { } h ? $"background-color:{h};" : "")}";
                if (css.Length > 0) text = $"<span style=\"{css}\">{text}</span>";
                // The span ends up innermost and the link outermost. Example: a bold struck link
                // becomes <a><s><b>text</b></s></a>.
                if (run.Bold == true) text = $"<b>{text}</b>";
                if (run.Italic == true) text = $"<i>{text}</i>";
                if (run.Underline == true) text = $"<u>{text}</u>";
                if (run.Strike == true) text = $"<s>{text}</s>";
                if (run.Link is { } link) text = $"<a href=\"{WebUtility.HtmlEncode(link)}\">{text}</a>";
                body.Append(text);
            }
            body.Append("</").Append(block.Type).Append('>');
        }
        while (lists.Count > 0) body.Append("</").Append(lists.Pop()).Append('>');
        return body.ToString();
    }
    /// <summary>The HTML clipboard format: a header of byte offsets, then the fragment between its own markers, which that header points at. The offsets are fixed-width, 10 digits, so the header's own length does not move them; the fragment is measured in UTF-8 bytes.</summary>
    public static string Clipboard(string fragment)
    {
        // D10 pads every offset to ten digits, so the header is as long with zeros as with the
        // real values.
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // The header is ASCII, so its length in characters is also its length in bytes: 105.
        int start = string.Format(header, 0, 0, 0, 0).Length;
        int startFragment = start + "<html><body><!--StartFragment-->".Length;
        // Offsets count bytes, so the fragment is measured in UTF-8, while the markers are ASCII.
        // Example: "<b>é</b>" is 9 bytes, giving StartFragment 137, EndFragment 146 and EndHTML
        // 178.
        int endFragment = startFragment + System.Text.Encoding.UTF8.GetByteCount(fragment);
        return string.Format(header, start, endFragment + "<!--EndFragment--></body></html>".Length, startFragment, endFragment) + "<html><body><!--StartFragment-->" + fragment + "<!--EndFragment--></body></html>";
    }
    /// <summary>The fragment between the StartFragment and EndFragment markers of a clipboard HTML payload; otherwise everything from the first tag on, or null when there is no markup.</summary>
    public static string? Fragment(string clipboard)
    {
        // Markers match by prefix and case-insensitively, and content begins after the first "-->"
        // following StartFragment. Without both markers in order, the result runs from the first
        // '<'. Example: "abc<p>x</p>" gives "<p>x</p>", and "plain" gives null.
        int from = clipboard.IndexOf("<!--StartFragment", StringComparison.OrdinalIgnoreCase), to = clipboard.IndexOf("<!--EndFragment", StringComparison.OrdinalIgnoreCase);
        if (from >= 0 && to > from) { int open = clipboard.IndexOf("-->", from, StringComparison.Ordinal) + 3; return clipboard[open..to]; }
        int document = clipboard.IndexOf('<');
        return document < 0 ? null : clipboard[document..];
    }
}
