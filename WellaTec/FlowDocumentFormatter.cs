using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;

namespace WellaTec
{
    /// <summary>
    /// Appends simple HTML to a FlowDocument: text, br, p, b/strong, i/em and a href links; other tags are ignored.
    /// </summary>
    public class FlowDocumentFormatter
    {
        private static readonly Regex TokenRegex = new Regex(@"<!--.*?-->|<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>|[^<]+|<", RegexOptions.Singleline);
        private static readonly Regex HrefRegex = new Regex(@"\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        private static readonly Regex WhitespaceRegex = new Regex(@"\s+");

        private readonly FlowDocument document;
        private Paragraph paragraph;
        private Hyperlink hyperlink;
        private Uri link;
        private int bold;
        private int italic;

        public FlowDocumentFormatter(FlowDocument document)
        {
            this.document = document;
        }

        public void Clear()
        {
            document.Blocks.Clear();
            paragraph = null;
            hyperlink = null;
            link = null;
            bold = 0;
            italic = 0;
        }

        public void AppendHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return;
            }

            foreach (Match match in TokenRegex.Matches(html))
            {
                if (!match.Groups[2].Success)
                {
                    if (!match.Value.StartsWith("<!--"))
                    {
                        AppendText(match.Value);
                    }
                    continue;
                }

                bool closing = match.Groups[1].Length > 0;
                switch (match.Groups[2].Value.ToLowerInvariant())
                {
                    case "br":
                        AppendInline(new LineBreak());
                        break;
                    case "p":
                        paragraph = null;
                        break;
                    case "b":
                    case "strong":
                        bold = closing ? Math.Max(0, bold - 1) : bold + 1;
                        break;
                    case "i":
                    case "em":
                        italic = closing ? Math.Max(0, italic - 1) : italic + 1;
                        break;
                    case "a":
                        hyperlink = null;
                        link = closing ? null : ParseHref(match.Groups[3].Value);
                        break;
                }
            }
        }

        private static Uri ParseHref(string attributes)
        {
            var match = HrefRegex.Match(attributes);
            if (!match.Success)
            {
                return null;
            }
            string href = WebUtility.HtmlDecode(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value).Trim();
            Uri uri;
            return Uri.TryCreate(href, UriKind.Absolute, out uri) ? uri : null;
        }

        private void AppendText(string html)
        {
            string text = WebUtility.HtmlDecode(WhitespaceRegex.Replace(html, " "));
            if (paragraph == null)
            {
                text = text.TrimStart();
            }
            if (text.Length == 0)
            {
                return;
            }

            var run = new Run(text);
            if (bold > 0)
            {
                run.FontWeight = FontWeights.Bold;
            }
            if (italic > 0)
            {
                run.FontStyle = FontStyles.Italic;
            }
            AppendInline(run);
        }

        private void AppendInline(Inline inline)
        {
            if (paragraph == null)
            {
                paragraph = new Paragraph();
                document.Blocks.Add(paragraph);
                hyperlink = null;
            }

            if (link == null)
            {
                paragraph.Inlines.Add(inline);
                return;
            }
            if (hyperlink == null)
            {
                hyperlink = new Hyperlink();
                hyperlink.NavigateUri = link;
                paragraph.Inlines.Add(hyperlink);
            }
            hyperlink.Inlines.Add(inline);
        }
    }
}
