/*
 * Collects text through AddText and prints it in a 9-point monospace font, one line below the next
 * from the top margin. OnBeginPrint splits the text into lines once per print job, and each
 * OnPrintPage call resumes at nextLine and asks for another page while lines remain.
 */
using System.Drawing;
using System.Drawing.Printing;

namespace Talrelor.ACQUITY
{
    /// <summary>
    /// Prints its text line by line within the margins, over as many pages as it needs.
    /// </summary>
    public class AcquityPrintDocument : PrintDocument
    {
        private readonly Font font = new Font(FontFamily.GenericMonospace, 9);
        private string text = string.Empty;
        private string[] lines;
        private int nextLine;

        public AcquityPrintDocument(string title)
        {
            DocumentName = title;
        }

        public void AddText(string more)
        {
            text += more;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            // Turning \r\n into \n first keeps a stray \r off each line. Resetting nextLine lets
            // the same document print again from its first line.
            lines = text.Replace("\r\n", "\n").Split('\n');
            nextLine = 0;
            base.OnBeginPrint(e);
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            float lineHeight = font.GetHeight(e.Graphics);
            float y = e.MarginBounds.Top;
            // A line is drawn only when its whole height fits above the bottom margin; a 1000-unit
            // margin height with 16-unit lines holds 62 lines.
            while (nextLine < lines.Length && y + lineHeight <= e.MarginBounds.Bottom)
            {
                e.Graphics.DrawString(lines[nextLine++], font, Brushes.Black, e.MarginBounds.Left, y);
                y += lineHeight;
            }
            e.HasMorePages = nextLine < lines.Length;
        }
    }
}
