/*
 * Produces HTML fragments as strings for pages to join: tables with a styled header row,
 * paragraphs, headings, and a framed box whose opening and closing markup come from two separate
 * calls. Every method builds a fresh StringBuilder and inserts its arguments as given, so any
 * markup they contain is kept as markup.
 */
using System.Text;
using System.Collections.Generic;

namespace OBNELIN.ScanfieldCalibrator.WebInterface.Page
{
    class PageBuilder
    {
        /// <summary>
        /// Builds a one-column table: a table-top header cell holding the title, then a read-only
        /// scrollable textarea holding contents. Only the closing table tag ends with a line break.
        /// </summary>
        public static string HtmlPageAppendTextArea(string title, string contents)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<table>");
            sb.Append("<tr class=\"table-top\">");
            sb.Append("<td>");
            sb.Append(title);
            sb.Append("</td>");
            sb.Append("</tr>");
            sb.Append("<tr>");
            sb.Append("<td>");
            sb.Append("<textarea readonly class=\"scrollable\">");
            sb.Append(contents);
            sb.Append("</textarea>");
            sb.Append("</td>");
            sb.Append("</tr>");
            sb.AppendLine("</table>");

            return sb.ToString();
        }



        /// <summary>
        /// Builds a one-column table with the title in the header row and one row per list entry.
        /// An empty list yields just the header.
        /// </summary>
        public static string HtmlPageAppendTable(string title, List<string> contents)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<table>");
            sb.AppendLine("<tr class=\"table-top\">");
            sb.Append("<td>");
            sb.Append(title);
            sb.AppendLine("</td>");
            sb.AppendLine("</tr>");
            foreach (var content in contents)
            {
                sb.AppendLine("<tr>");
                sb.Append("<td>");
                sb.Append(content);
                sb.AppendLine("</td>");
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");

            return sb.ToString();
        }

        /// <summary>
        /// Header cells come from titles, one per entry. In each row the first value gets class
        /// name and the rest become plain cells. Every row needs at least one entry or content[0]
        /// throws, and rows are not padded or cut to the number of titles.
        /// </summary>
        public static string HtmlPageAppendTable(List<string> titles, List<List<string>> contents)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<table>");
            sb.AppendLine("<tr class=\"table-top\">");
            foreach (var title in titles) {
                sb.Append("<td>");
                sb.Append(title);
                sb.AppendLine("</td>");
            }
            sb.AppendLine("</tr>");
            foreach (var content in contents)
            {
                sb.AppendLine("<tr>");
		sb.Append("<td class=\"name\">");
                sb.Append(content[0]);
                sb.AppendLine("</td>");
                for (int n = 1; n < content.Count; n++)
                {
                    sb.Append("<td>");
                    sb.Append(content[n]);
                    sb.AppendLine("</td>");
                }
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");

            return sb.ToString();
        }

        /// <summary>
        /// Works like the previous overload, but each cell is a list. The first list of a row is
        /// spread over a nested table inside the name cell, while later lists give only their first
        /// string. For example the row [["A","B"],["1","x"],["2"]] gives a name cell with a nested
        /// table holding A and B, then cells 1 and 2, and x is dropped.
        /// </summary>
        public static string HtmlPageAppendTable(List<string> titles, List<List<List<string>>> contents)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<table>");
            sb.AppendLine("<tr class=\"table-top\">");
            foreach (var title in titles)
            {
                sb.Append("<td>");
                sb.Append(title);
                sb.AppendLine("</td>");
            }
            sb.AppendLine("</tr>");
            foreach (var content in contents)
            {
                sb.AppendLine("<tr>");
                sb.Append("<td class=\"name\">");
		sb.Append("<table id=\"invisibleTable\">");
		sb.Append("<tr>");
		// n counts the nested cells so that only the first one gets id invisibleFixed. It is
		// reused as the column index below, starting again at 1.
		int n = 0;
		foreach(var el in content[0])
		{
		   sb.AppendFormat("<td{0}>", (n == 0) ? " id=\"invisibleFixed\"" : "");
		   sb.Append(el);
		   sb.Append("</td>");
		   n++;
		}
		sb.AppendLine("</tr></table></td>");
                for (n = 1; n < content.Count; n++)
                {
                    sb.Append("<td>");
                    sb.Append(content[n][0]);
                    sb.AppendLine("</td>");
                }
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");

            return sb.ToString();
        }

        // Returns an HTML page string with <p> tags
        public static string HtmlPageAppendText(string text)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<p>");
            sb.AppendLine(text);
            sb.AppendLine("</p>");

            return sb.ToString();
        }

        /// <summary>
        /// Returns the text with a line break added.
        /// </summary>
        public static string HtmlPageAppend(string text)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(text);

            return sb.ToString();
        }

        // Returns an HTML page string with <hN> tags
        public static string HtmlPageAppendTitle(string title, TitleSize size)
        {
            StringBuilder sb = new StringBuilder();

            // The heading level is the numeric value of size, so a size whose value is 2 gives
            // <h2>title</h2>, with a line break after the title.
            sb.AppendFormat("<h{0}>", (int)size);
            sb.AppendLine(title);
            sb.AppendFormat("</h{0}>", (int)size);

            return sb.ToString();
        }

        /// <summary>
        /// Leaves three divs open (rbox, rboxcont, content) after an empty rboxtop block. Page
        /// content goes between this call and HtmlPageCloseTextbox, which must follow exactly once.
        /// AppendFormat with no arguments works here only because none of these strings contain
        /// braces.
        /// </summary>
        public static string HtmlPageOpenTextbox()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("<div class=\"rbox\">");
            sb.AppendFormat("<div class=\"rboxtop\">");
            sb.AppendFormat("<div>");
            sb.AppendFormat("</div>");
            sb.AppendFormat("</div>");
            sb.AppendFormat("<div class=\"rboxcont\">");
            sb.AppendFormat("<div class=\"content\">");

            return sb.ToString();
        }

        /// <summary>
        /// Closes content and rboxcont, adds the empty rboxbot block, then closes rbox, matching
        /// the three divs left open by HtmlPageOpenTextbox.
        /// </summary>
        public static string HtmlPageCloseTextbox()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("</div>");
            sb.AppendFormat("</div>");
            sb.AppendFormat("<div class=\"rboxbot\">");
            sb.AppendFormat("<div>");
            sb.AppendFormat("</div>");
            sb.AppendFormat("</div>");
            sb.AppendFormat("</div>");

            return sb.ToString();
        }
    }
}
