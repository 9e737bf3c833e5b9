/*
 * Tests for files that can't be read to the end: each one opens a file through Ui.Open, collects
 * the message boxes that opening shows, and checks both the message and what the tree still holds.
 * Form1 keeps its state in static fields such as fatalError and OptimizeParsing, so a test that
 * changes one sets it back before it ends.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TalteNex.Tests
{
    public class ErrorTests
    {
        /// <summary>
        /// The text of each node control, which is only the rows that fit in the tree, from the top
        /// row on.
        /// </summary>
        private static string[] Rows(Form1 form)
        {
            return form.treeView.Controls.Cast<TalteNexTreeNode>().Select(n => n.Text).ToArray();
        }

        [Fact]
        public void MalformedFile_ShowsTheParserMessage_AndKeepsTheRowsReadBeforeIt()
        {
            string path = Ui.Write("malformed.xml", "<?xml version=\"1.0\"?>\n<root>\n  <a>1</a>\n  <b>2</c>\n</root>\n");
            List<string> messages = new List<string>();
            using (Form1 form = Ui.Open(path, messages))
            {
                Assert.Contains("Line 4, position", Assert.Single(messages));
                Assert.Equal(new[] { "<?xml version=\"1.0\"?>", "<root>", "<a>1</a>" }, Rows(form).Take(3));
            }
        }

        [Fact]
        public void ErrorInALaterSegment_IsShown_AndTheSegmentsBeforeItStayBrowsable()
        {
            string path = Ui.Books("late-error.xml", 3000, 1500);
            List<string> messages = new List<string>();
            using (Form1 form = Ui.Open(path, messages))
            {
                Assert.Contains("'price'", Assert.Single(messages));
                // OpenFile sets fatalError back to false on each open, so the second file, which
                // reads cleanly, must show false.
                Assert.True(Form1.fatalError);
                Assert.InRange(Form1.segmentCount, 2, 8);
                Ui.PageDownTo(form, 1);
                Assert.Equal("<book id=\"bk200\">", Ui.Selected(form));
            }
            using (Form1 form = Ui.Open(Ui.Books("good.xml", 10)))
            {
                Assert.False(Form1.fatalError);
            }
        }

        [Fact]
        public void OtherEncoding_IsRefusedWithItsOwnMessage_AndNothingIsOpened()
        {
            string path = Ui.Write("ascii.xml", "<?xml version=\"1.0\" encoding=\"us-ascii\"?>\n<root><a/></root>\n");
            List<string> messages = new List<string>();
            using (Form1 form = Ui.Open(path, messages))
            {
                Assert.Equal("utf-8, utf-16 and iso-8859-1 encoding only. This file is: us-ascii", Assert.Single(messages));
                // With an empty list, BuildNodes makes no node controls at all.
                Assert.Empty(Rows(form));
            }
        }

        [Fact]
        public void IgnoringNamespaces_RefusesAPrefix_WithTheParserMessage()
        {
            string path = Ui.Write("prefix.xml", "<?xml version=\"1.0\"?>\n<root xmlns:p=\"urn:p\">\n  <p:a>1</p:a>\n</root>\n");
            List<string> messages = new List<string>();
            // OptimizeParsing is static and read on the next open; the finally block clears it so
            // that the other tests parse with prefixes resolved.
            Form1.OptimizeParsing = true;
            try
            {
                using (Form1 form = Ui.Open(path, messages))
                {
                    Assert.Contains("'p' is an undeclared prefix", Assert.Single(messages));
                }
            }
            finally
            {
                Form1.OptimizeParsing = false;
            }
            using (Form1 form = Ui.Open(path))
            {
                // Opened again without the option, the same prefix reads without an error.
                Assert.Contains("<p:a>1</p:a>", Rows(form));
            }
        }
    }
}
