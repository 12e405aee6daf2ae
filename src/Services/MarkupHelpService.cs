/*
 * Turns a small Markdown subset into a WPF FlowDocument, either from text passed to Parse or from
 * an embedded resource whose name ends in ".Help.Help.md". Parse walks the text one line at a time
 * and decides what each line is: a code fence toggle, a rule, a heading, a quote, a bullet, a
 * numbered item or a plain paragraph. Every kind except code and rules passes its text to
 * AddInlineMarkup, which handles bold, inline code and links. The only state kept across lines is
 * the code-block flag and its buffer, so fences are paired strictly in order. Clicked links are
 * handed to the operating system shell.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace HL7MllpTool.Services
{
    /// <summary>
    /// Lädt die integrierte Markup-Hilfe als eingebettete Ressource und wandelt sie in ein WPF-FlowDocument um.
    /// Dadurch kann die Hilfe ohne externe Datei angezeigt werden.
    /// </summary>
    public static class MarkupHelpService
    {
        /// <summary>
        /// The alternatives are tried in order at each position: bold, backtick code, then
        /// [text](target). The lazy quantifiers keep "**a** and **b**" as two tokens instead of
        /// one.
        /// </summary>
        private static readonly Regex InlineTokenRegex = new(@"(\*\*.+?\*\*|`.+?`|\[[^\]]+\]\([^\)]+\))", RegexOptions.Compiled);

        /// <summary>
        /// Lädt den Hilfetext aus der eingebetteten Markdown-Ressource Help.Help.md und erzeugt daraus ein FlowDocument.
        /// </summary>
        /// <returns>Das wiedergabefähige WPF-Hilfedokument.</returns>
        public static FlowDocument LoadEmbeddedHelp()
        {
            // The resource is matched by suffix, so the assembly's namespace prefix does not
            // matter. If several names match, the first one wins.
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(".Help.Help.md", StringComparison.OrdinalIgnoreCase));

            if (resourceName == null)
            {
                throw new InvalidOperationException("Die eingebettete Markup-Hilfe wurde nicht gefunden.");
            }

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                throw new InvalidOperationException("Die eingebettete Markup-Hilfe konnte nicht geöffnet werden.");
            }

            // Passing true lets a byte order mark in the resource override the UTF-8 default.
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            return Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// Erstellt ein einfaches Hilfedokument für den Fehlerfall.
        /// </summary>
        /// <param name="message">Die anzuzeigende Fehlermeldung.</param>
        /// <returns>Ein FlowDocument, das die Hilfe nicht verfügbar-Meldung enthält.</returns>
        public static FlowDocument CreateErrorDocument(string? message)
        {
            var document = CreateDocument();
            document.Blocks.Add(new Paragraph(new Run("Hilfe nicht verfügbar")) { FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            document.Blocks.Add(new Paragraph(new Run(message ?? string.Empty)));
            return document;
        }

        /// <summary>
        /// Parst eine kompakte Markdown-Teilmenge in ein WPF FlowDocument.
        /// </summary>
        /// <param name="markup">Der Quellinhalt als Markup oder Markdown.</param>
        /// <returns>Das erzeugte FlowDocument.</returns>
        public static FlowDocument Parse(string markup)
        {
            var document = CreateDocument();
            // CRLF and lone CR are both turned into LF first, so each split part is exactly one
            // source line.
            var lines = Normalize(markup).Split('\n');
            var inCode = false;
            var codeBuilder = new StringBuilder();

            foreach (var rawLine in lines)
            {
                // Only trailing whitespace is removed. Leading spaces still count, so "  # x" is
                // not a heading and "  > x" is not a quote, while bullets and numbered items allow
                // indentation.
                var line = rawLine.TrimEnd();

                // Any line starting with three backticks opens or closes a block. Text after the
                // fence on the same line, such as a language name, is discarded.
                if (line.StartsWith("```", StringComparison.Ordinal))
                {
                    if (!inCode)
                    {
                        inCode = true;
                        codeBuilder.Clear();
                    }
                    else
                    {
                        document.Blocks.Add(CreateCodeParagraph(codeBuilder.ToString().TrimEnd('\r', '\n')));
                        inCode = false;
                        codeBuilder.Clear();
                    }

                    continue;
                }

                if (inCode)
                {
                    // The untrimmed line is kept so trailing spaces inside code survive.
                    // AppendLine adds a newline after every line, which is why the closing step
                    // trims the final line break.
                    codeBuilder.AppendLine(rawLine);
                    continue;
                }

                // Blank lines are dropped and consecutive text lines are never joined, so each
                // non-blank line becomes its own paragraph.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                if (line == "---")
                {
                    document.Blocks.Add(new BlockUIContainer(new Border
                    {
                        Height = 1,
                        Background = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
                        Margin = new Thickness(0, 8, 0, 12)
                    }));
                    continue;
                }

                // Headings are checked before quotes and lists, so "# - x" becomes a heading. For
                // example, "## Setup" gives level 2, the text "Setup", font size 20 and a top
                // margin of 14.
                var headingLevel = CountHeadingLevel(line);
                if (headingLevel > 0)
                {
                    var text = line[headingLevel..].Trim();
                    var paragraph = new Paragraph
                    {
                        FontWeight = FontWeights.SemiBold,
                        FontSize = headingLevel == 1 ? 26 : headingLevel == 2 ? 20 : 16,
                        Margin = new Thickness(0, headingLevel == 1 ? 0 : 14, 0, 7)
                    };
                    AddInlineMarkup(paragraph, text);
                    document.Blocks.Add(paragraph);
                    continue;
                }

                if (line.StartsWith("> ", StringComparison.Ordinal))
                {
                    var paragraph = new Paragraph
                    {
                        Margin = new Thickness(14, 4, 0, 8),
                        Padding = new Thickness(10, 7, 10, 7),
                        Background = new SolidColorBrush(Color.FromArgb(14, 0, 0, 0)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(55, 0, 0, 0)),
                        BorderThickness = new Thickness(3, 0, 0, 0)
                    };
                    AddInlineMarkup(paragraph, line[2..]);
                    document.Blocks.Add(paragraph);
                    continue;
                }

                // A bullet needs "-" or "*" followed by whitespace. "**bold** text" does not match
                // because its second character is "*" rather than a space.
                var bullet = Regex.Match(line, @"^\s*[-*]\s+(.+)$");
                if (bullet.Success)
                {
                    var paragraph = new Paragraph { Margin = new Thickness(18, 2, 0, 4) };
                    paragraph.Inlines.Add(new Run("• "));
                    AddInlineMarkup(paragraph, bullet.Groups[1].Value);
                    document.Blocks.Add(paragraph);
                    continue;
                }

                var numbered = Regex.Match(line, @"^\s*(\d+)\.\s+(.+)$");
                if (numbered.Success)
                {
                    var paragraph = new Paragraph { Margin = new Thickness(18, 2, 0, 4) };
                    // The number written in the source is shown as it is, so items are never
                    // renumbered.
                    paragraph.Inlines.Add(new Run(numbered.Groups[1].Value + ". ") { FontWeight = FontWeights.SemiBold });
                    AddInlineMarkup(paragraph, numbered.Groups[2].Value);
                    document.Blocks.Add(paragraph);
                    continue;
                }

                {
                    var paragraph = new Paragraph { Margin = new Thickness(0, 2, 0, 8) };
                    AddInlineMarkup(paragraph, line);
                    document.Blocks.Add(paragraph);
                }
            }

            // An unclosed fence at the end of the text is still shown as a code block, unless
            // nothing was collected after it.
            if (inCode && codeBuilder.Length > 0)
            {
                document.Blocks.Add(CreateCodeParagraph(codeBuilder.ToString().TrimEnd('\r', '\n')));
            }

            return document;
        }

        private static FlowDocument CreateDocument()
        {
            // A column width of 1100 is wide enough that typical viewers show a single column.
            return new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                PagePadding = new Thickness(18),
                ColumnWidth = 1100,
                TextAlignment = TextAlignment.Left
            };
        }

        private static Paragraph CreateCodeParagraph(string text)
        {
            return new Paragraph(new Run(text ?? string.Empty))
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                Margin = new Thickness(0, 5, 0, 10),
                Padding = new Thickness(10, 8, 10, 8),
                Background = new SolidColorBrush(Color.FromArgb(16, 0, 0, 0))
            };
        }

        private static void AddInlineMarkup(Paragraph paragraph, string text)
        {
            var index = 0;
            // For example, "Use `x` now" yields the run "Use ", a Consolas run "x", and then the
            // tail " now" from the check after the loop.
            foreach (Match match in InlineTokenRegex.Matches(text ?? string.Empty))
            {
                if (match.Index > index)
                {
                    paragraph.Inlines.Add(new Run(text[index..match.Index]));
                }

                var value = match.Value;
                // A bold token has at least five characters ("**a**"), so the text between the
                // markers is never empty.
                if (value.StartsWith("**", StringComparison.Ordinal) && value.EndsWith("**", StringComparison.Ordinal))
                {
                    paragraph.Inlines.Add(new Run(value[2..^2]) { FontWeight = FontWeights.SemiBold });
                }
                else if (value.StartsWith("`", StringComparison.Ordinal) && value.EndsWith("`", StringComparison.Ordinal))
                {
                    paragraph.Inlines.Add(new Run(value[1..^1])
                    {
                        FontFamily = new FontFamily("Consolas"),
                        Background = new SolidColorBrush(Color.FromArgb(18, 0, 0, 0))
                    });
                }
                else
                {
                    var link = Regex.Match(value, @"^\[([^\]]+)\]\(([^\)]+)\)$");
                    // Only absolute URIs become hyperlinks. A relative target such as
                    // "(docs/a.md)" is kept as literal text, brackets included.
                    if (link.Success && Uri.TryCreate(link.Groups[2].Value, UriKind.Absolute, out var uri))
                    {
                        var hyperlink = new Hyperlink(new Run(link.Groups[1].Value))
                        {
                            NavigateUri = uri
                        };
                        // A click raises RequestNavigate, and this handler opens the target.
                        hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                        paragraph.Inlines.Add(hyperlink);
                    }
                    else
                    {
                        paragraph.Inlines.Add(new Run(value));
                    }
                }

                index = match.Index + match.Length;
            }

            if (index < (text ?? string.Empty).Length)
            {
                paragraph.Inlines.Add(new Run(text[index..]));
            }
        }

        private static void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the system's default handler open the URI. Any exception is
                // swallowed so a click never reaches the UI as an error, and Handled is set only
                // on success.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
                e.Handled = true;
            }
            catch
            {
            }
        }

        private static int CountHeadingLevel(string line)
        {
            var count = 0;
            // At most three '#' characters are counted. "#### x" stops at three, finds '#' instead
            // of whitespace and returns 0, so the line becomes a plain paragraph with its hashes.
            while (count < line.Length && count < 3 && line[count] == '#')
            {
                count++;
            }

            // A heading needs whitespace after the hashes, so a lone "#" or "#Title" gives 0.
            return count > 0 && count < line.Length && char.IsWhiteSpace(line[count]) ? count : 0;
        }

        private static string Normalize(string? value)
        {
            return (value ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
        }
    }
}
