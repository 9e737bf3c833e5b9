/*
 * Tests for the source view window and the options dialog, opened from a Form1 that has loaded a
 * generated file. The source view takes its path from the static Form1.xmlfile, which OpenFile
 * sets. It shows a large file one window of text at a time, and the tests move between windows by
 * raising scroll and key events on its controls. They then find each window's text in the whole
 * file to prove that no bytes are lost or repeated between windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TalteNex.Tests
{
    public class MenuTests
    {
        private static RichTextBox Text(ViewSource view)
        {
            // Finds the text box by name among all nested controls; the test fails if there is
            // none.
            return (RichTextBox)view.Controls.Find("txtSource", true)[0];
        }

        [Fact]
        public void SourceView_ShowsTheFirstLines_AndCtrlEndReachesTheLast()
        {
            // Over 1 MB, so the source view reads the file in more than one window.
            string path = Ui.Books("source.xml", 15000);
            using (Form1 form = Ui.Open(path))
            using (ViewSource view = new ViewSource(Form1.xmlfile))
            {
                view.Show();
                RichTextBox text = Text(view);
                // The first window starts at the first byte of the file.
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<catalog>\n  <book id=\"bk0\">", text.Text);

                // A click on its scroll bar above the thumb pages up inside the text shown.
                text.SelectionStart = text.TextLength / 2;
                text.ScrollToCaret();
                // The index of the first character in view, before the scroll.
                int top = text.GetCharIndexFromPosition(new System.Drawing.Point(0, 0));
                Ui.Raise(view.Controls.Find("vScrollBar1", true)[0], "OnScroll", new ScrollEventArgs(ScrollEventType.LargeDecrement, 10, 9));
                // After LargeDecrement the first visible character must be earlier than before,
                // still inside the same text.
                Assert.InRange(text.GetCharIndexFromPosition(new System.Drawing.Point(0, 0)), 0, top - 1);

                // Ctrl+End is handled when the key is released, so the event raised is OnKeyUp.
                Ui.Press(text, Keys.Control | Keys.End, "OnKeyUp");
                // The window shown now ends at the end of the file.
                Assert.EndsWith("    <price>99.95</price>\n  </book>\n</catalog>\n", text.Text);
            }
        }

        [Fact]
        public void SourceView_PagesThroughAFileWithAByteOrderMark_ToItsEnd()
        {
            // Three windows of 1,000,000 bytes after a UTF-8 byte order mark.
            string path = Ui.Books("paged.xml", 24000);
            string file = File.ReadAllText(path);
            // The file is written again with a three-byte byte order mark; the string file has no
            // such mark, so the indexes compared below are character indexes.
            File.WriteAllText(path, file, new UTF8Encoding(true));
            using (Form1 form = Ui.Open(path))
            using (ViewSource view = new ViewSource(Form1.xmlfile))
            {
                view.Show();
                RichTextBox text = Text(view);
                // Each page goes on from where the one before it ended, and the last ends the file.
                int end = 0;
                // At most 40 presses, so the loop ends even if paging stops going forward.
                for (int page = 0; page < 40 && end < file.Length; page++)
                {
                    // The search starts up to 1000 characters before the end of the page before,
                    // so a window that overlaps it a little is still found.
                    int at = file.IndexOf(text.Text, Math.Max(0, end - 1000), StringComparison.Ordinal);
                    // Each page must start at or before the end of the one before it, so no text
                    // is skipped between pages.
                    Assert.InRange(at, 0, end);
                    end = at + text.TextLength;
                    // The first press at the end of a page only marks the place; the second loads.
                    text.SelectionStart = text.TextLength;
                    Ui.Press(text, Keys.Down, "OnKeyUp");
                    Ui.Press(text, Keys.Down, "OnKeyUp");
                }
                // The pages together must reach the last character of the file.
                Assert.Equal(file.Length, end);
            }
        }

        [Fact]
        public void SourceView_ScrolledToTheLastWindow_PagesUpToTheLinesJustBeforeIt()
        {
            // Three windows of 1,000,000 bytes after a byte order mark, with a long line in each book.
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\"?>\n<catalog>\n");
            for (int i = 0; i < 3300; i++)
            {
                // Each book has a summary that repeats its sentence 40 times, so the file holds
                // lines much longer than usual.
                sb.Append("  <book id=\"bk" + i + "\">\n    <summary>" + string.Concat(Enumerable.Repeat("Summary of book " + i + ". ", 40)) + "</summary>\n  </book>\n");
            }
            string file = sb.Append("</catalog>\n").ToString();
            using (Form1 form = Ui.Open(Ui.Write("summaries.xml", file, new UTF8Encoding(true))))
            using (ViewSource view = new ViewSource(Form1.xmlfile))
            {
                view.Show();
                RichTextBox text = Text(view);
                ScrollBar bar = (ScrollBar)view.Controls.Find("vScrollBar1", true)[0];
                // Dragging the thumb to three quarters of its range jumps straight to the last
                // window.
                Ui.Raise(bar, "OnScroll", new ScrollEventArgs(ScrollEventType.ThumbPosition, bar.Maximum * 3 / 4, bar.Maximum * 3 / 4));
                int start = file.IndexOf(text.Text, StringComparison.Ordinal);
                // That window starts near the 2,000,000th character, after two full windows.
                Assert.InRange(start, 1990000, 2010000);

                // The first press at the top of a page only marks the place; the second loads.
                text.SelectionStart = 0;
                text.ScrollToCaret();
                Ui.Press(text, Keys.Up, "OnKeyUp");
                Ui.Press(text, Keys.Up, "OnKeyUp");
                int at = file.IndexOf(text.Text, StringComparison.Ordinal);
                // The page before must start after the start of the file and before the last
                // window.
                Assert.InRange(at, 1, start - 1);
                // It starts just after a newline, so it begins with a whole line.
                Assert.Equal('\n', file[at - 1]);
                // Its end reaches the start of the last window or goes past it, so no lines are
                // missed between the two.
                Assert.InRange(at + text.TextLength, start, file.Length);
            }
        }

        [Fact]
        public void SourceView_ShowsAUtf16File_ThenAFileDroppedOnIt_AndKeepsThatWhenAFolderIsDropped()
        {
            string utf16 = Ui.Write("utf16.xml", "<?xml version=\"1.0\" encoding=\"utf-16\"?>\n<root>\n  <a>1</a>\n</root>\n", Encoding.Unicode);
            string utf8 = Ui.Books("dropped.xml", 10000);
            using (Form1 form = Ui.Open(utf16))
            using (ViewSource view = new ViewSource(Form1.xmlfile))
            {
                view.Show();
                RichTextBox text = Text(view);
                // The UTF-16 file is shown as text, the same as it was written.
                Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-16\"?>\n<root>\n  <a>1</a>\n</root>\n", text.Text);

                // The dropped file is read one byte a character, in pages of 200,000 characters.
                Ui.Drop(text, utf8);
                string page = text.Text;
                Assert.InRange(page.Length, 200000, 201000);
                // The file's text must begin with the whole page shown.
                Assert.StartsWith(page, File.ReadAllText(utf8));

                // Dropping a folder shows one error message and keeps the file already shown.
                List<string> messages = Ui.Messages(() => Ui.Drop(text, Path.GetDirectoryName(utf8)));
                Assert.StartsWith("Unable to open file.", Assert.Single(messages));
                Assert.Equal(page, text.Text);
                // Ctrl+End still works on the dropped file, which was not the one the view was
                // opened with.
                Ui.Press(text, Keys.Control | Keys.End, "OnKeyUp");
                Assert.EndsWith("</catalog>\n", text.Text);
            }
        }

        [Fact]
        public void SourceView_OfAFileThatCannotBeOpened_SaysSo_AndItsExitCloses()
        {
            using (Form1 form = Ui.Open(Ui.Books("shown.xml", 1)))
            {
                // As for the first source view of a run of the program.
                ViewSource.fs = null;
                using (ViewSource view = new ViewSource(Path.Combine(Path.GetTempPath(), "taltenex-tests", "missing.xml")))
                {
                    List<string> messages = Ui.Messages(view.Show);
                    Assert.StartsWith("Unable to open file.", Assert.Single(messages));
                    // The first menu of the view; its Exit item is looked up by name.
                    ToolStripMenuItem file = (ToolStripMenuItem)view.MainMenuStrip.Items[0];
                    file.DropDownItems["menuFileExit"].PerformClick();
                    // Exit hides the view even though it never showed a file.
                    Assert.False(view.Visible);
                }
            }
        }

        [Fact]
        public void IgnoreNamespacesOption_IsSetByItsCheckBox_AndTheNextFileIsReadWithIt()
        {
            try
            {
                using (FormOptions options = new FormOptions())
                {
                    options.Show();
                    ((CheckBox)options.Controls.Find("chkOptimize", true)[0]).Checked = true;
                }
                Assert.True(Form1.OptimizeParsing);
                using (Form1 form = Ui.Open(Ui.Books("optimized.xml", 3000)))
                {
                    Ui.PageDownTo(form, 1);
                    Assert.Equal("<book id=\"bk200\">", Ui.Selected(form));
                    // With the option on, the rows of segment 1 in the list must match the count
                    // kept for that segment in storage.
                    Assert.Equal(Form1.storage[1, 4], form.xmlList.Items.Count.ToString());
                }
            }
            finally
            {
                // OptimizeParsing is static, so it is cleared for the other tests.
                Form1.OptimizeParsing = false;
            }
        }
    }
}
