/*
 * Opens generated XML files in Form1 through Ui and checks the rows shown in treeView and held in
 * xmlList. It also checks the status text and how keys move the selection. For large files it
 * checks the segment table in Form1.storage, one row per segment, and its ".mta" side file. Tests
 * run one at a time because each reads Form1's static fields after opening.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TalteNex.Tests
{
    public class TreeTests
    {
        [Fact]
        public void OpenFile_ShowsEachNodeAsARowIndentedByLevel_WithItsTextEscaped()
        {
            // The text holds entity-escaped attribute values and content, and an empty item
            // written with no space before "/>".
            string path = Ui.Write("small.xml", "<?xml version=\"1.0\"?>\n<shop name=\"A &amp; B\">\n  <item id=\"&lt;1&gt;\">\n"
                + "    <title>Tom &amp; Jerry &lt;3</title>\n  </item>\n  <item id=\"2\"/>\n</shop>\n");
            using (Form1 form = Ui.Open(path))
            {
                TalteNexTreeNode[] nodes = form.treeView.Controls.Cast<TalteNexTreeNode>().ToArray();
                // Row text keeps the entities escaped as in the file. The empty element is
                // rewritten as "<item id=\"2\" />", with a space before "/>".
                Assert.Equal(new[] { "<?xml version=\"1.0\"?>", "<shop name=\"A &amp; B\">", "<item id=\"&lt;1&gt;\">",
                    "<title>Tom &amp; Jerry &lt;3</title>", "</item>", "<item id=\"2\" />", "</shop>" }, nodes.Select(n => n.Text));
                // Rows are indented by 20 per level, and an end tag sits at its start tag's level.
                // For example, title is two levels under shop, so 2 × 20 = 40.
                Assert.Equal(new[] { 0, 0, 20, 40, 20, 20, 0 }, nodes.Select(n => n.Left));
                // Each row is linked to the next key in file order, counting from 0 and including
                // the declaration and end-tag rows.
                Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6 }, nodes.Select(n => n.linkedXmlKey));
                Assert.Equal("<shop name=\"A &amp; B\">", Form1.docElemTreeNode.Text);
                Assert.StartsWith("small.xml    segment 1 of 1", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);

                // Down moves the selection and passes over end-tag rows.
                Ui.Press(form, Keys.Down);
                Ui.Press(form, Keys.Down);
                Ui.Press(form, Keys.Down);
                Assert.Equal("<title>Tom &amp; Jerry &lt;3</title>", Ui.Selected(form));
                // The next Down passes over the "</item>" row to the empty item, and Up passes
                // back over it.
                Ui.Press(form, Keys.Down);
                Assert.Equal("<item id=\"2\" />", Ui.Selected(form));
                Ui.Press(form, Keys.Up);
                Assert.Equal("<title>Tom &amp; Jerry &lt;3</title>", Ui.Selected(form));
            }
        }

        [Fact]
        public void FileEndingSoonAfterTheFirstSegment_IsReadWhole_AtItsLevels()
        {
            // 210 books give 1,050 book rows, only a little past the 1,000 rows the first segment
            // would hold.
            using (Form1 form = Ui.Open(Ui.Books("tail.xml", 210)))
            {
                string[] rows = form.xmlList.Items.Cast<object>().Select(r => r.ToString().TrimStart()).ToArray();
                // A segmentCount of 0 shows the file was read whole rather than split.
                Assert.Equal(0, Form1.segmentCount);
                // xmlList rows keep an "&v=" suffix after their text. A book row carries 1 and the
                // closing document element carries 0.
                Assert.Contains(rows, r => r.StartsWith("<book id=\"bk209\">&v=1&"));
                Assert.StartsWith("</catalog>&v=0&", rows.Last());
                Assert.EndsWith("210 children of the document element", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
            }
        }

        [Fact]
        public void LargeFile_IsBrowsedSegmentBySegment_AndArrowKeysCrossTheirBoundary()
        {
            string path = Ui.Books("books.xml", 3000);
            using (Form1 form = Ui.Open(path))
            {
                Assert.True(Form1.segmentCount > 1);
                // Splitting the file writes the segment table to a side file next to it.
                Assert.True(File.Exists(path + ".mta"));
                Ui.PageDownTo(form, 1);
                // At five rows per book, segment 0 ends after bk199, so segment 1 opens on bk200
                // at level 1 (Left 20).
                Assert.Equal("<book id=\"bk200\">", Ui.Selected(form));
                Assert.Equal(20, form.treeView.SelectedNode.Left);
                // Column 4 of a segment's table row is compared with the number of rows loaded
                // into xmlList for that segment.
                Assert.Equal(Form1.storage[1, 4], form.xmlList.Items.Count.ToString());

                // Up from the first row of segment 1 loads segment 0 and selects its last row, the
                // closing book tag.
                Ui.Press(form, Keys.Up);
                Assert.Equal(0, Form1.currentSegment);
                Assert.Equal("</book>", Ui.Selected(form));
                Ui.Press(form, Keys.Up);
                Assert.Equal("<price>99.95</price>", Ui.Selected(form));
                // Down from the end of segment 0 loads segment 1 again at the same first book.
                Ui.Press(form, Keys.Down);
                Assert.Equal(1, Form1.currentSegment);
                Assert.Equal("<book id=\"bk200\">", Ui.Selected(form));

                // Every segment holds the rows the table gives it; the last ends the document.
                for (int seg = 2; seg <= Form1.segmentCount; seg++)
                {
                    Ui.PageDownTo(form, seg);
                    Assert.Equal(Form1.storage[seg, 4], form.xmlList.Items.Count.ToString());
                }
                Assert.StartsWith("</catalog>&v=0&", form.xmlList.Items[form.xmlList.Items.Count - 1].ToString().TrimStart());
            }
        }

        [Fact]
        public void SegmentsSplitInsideElements_ShowOnlyTheFilesOwnRows_AtTheirLevels()
        {
            // Nesting the books inside group puts them at level 2 and authors at level 3. With
            // three rows per book, segment boundaries can fall inside a book.
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\"?>\n<catalog>\n <group>\n");
            for (int i = 0; i < 3000; i++)
            {
                sb.Append("  <book id=\"bk" + i + "\">\n    <author>Author " + i + "</author>\n  </book>\n");
            }
            string path = Ui.Write("nested.xml", sb.Append(" </group>\n</catalog>\n").ToString());
            using (Form1 form = Ui.Open(path))
            {
                for (int seg = 1; seg <= Form1.segmentCount; seg++)
                {
                    Ui.PageDownTo(form, seg);
                    Assert.Equal(Form1.storage[seg, 4], form.xmlList.Items.Count.ToString());
                    TalteNexTreeNode[] nodes = form.treeView.Controls.Cast<TalteNexTreeNode>().ToArray();
                    Assert.Equal("</book>", nodes[0].Text);
                    Assert.StartsWith("<book id=", nodes[1].Text);
                    // Book rows are at level 2 (Left 40) and author rows at level 3 (Left 60) in
                    // every segment.
                    Assert.Equal(new[] { 40, 40, 60 }, nodes.Take(3).Select(n => n.Left));
                }
                Assert.StartsWith("</catalog>&v=0&", form.xmlList.Items[form.xmlList.Items.Count - 1].ToString().TrimStart());

                // Read into an empty list, a segment keeps none of the start tags added in front of it.
                ListBox empty = new ListBox();
                using (FileStream fs = File.OpenRead(path))
                {
                    // Column 1 of segments 1 and 2 is passed as the two long arguments, column 2
                    // of segment 1 as an int, and then 2.
                    form.treeView.LoadBufferFromSource(Form1.enc, fs, empty, Convert.ToInt64(Form1.storage[1, 1]), Convert.ToInt64(Form1.storage[2, 1]),
                        Convert.ToInt32(Form1.storage[1, 2]), 2);
                }
                // The row count must equal column 4 of the table for the list to hold only the
                // segment's own rows.
                Assert.Equal(Form1.storage[1, 4], empty.Items.Count.ToString());
                Assert.StartsWith("</book>", empty.Items[0].ToString().TrimStart());
            }
        }

        [Fact]
        public void Utf16FileWithListsInCData_IsSplitIntoSegments_ToTheEnd()
        {
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-16\"?>\n<catalog>\n");
            for (int i = 0; i < 3000; i++)
            {
                sb.Append("  <book id=\"bk" + i + "\">\n    <author>Author " + i + "</author>\n  </book>\n");
                if (i == 1500)
                {
                    // After book 1500, a CDATA section holds 20,000 lines of nested brackets. Its
                    // text ends in "]]" just before the "]]>" that closes it.
                    sb.Append("  <code><![CDATA[" + string.Concat(Enumerable.Repeat("[[1, 2], [3, 4]]\n", 20000)) + "[[5, 6]]]]></code>\n");
                }
            }
            // Encoding.Unicode writes the file as little-endian UTF-16 with a byte-order mark.
            string path = Ui.Write("cdata16.xml", sb.Append("</catalog>\n").ToString(), Encoding.Unicode);
            using (Form1 form = Ui.Open(path))
            {
                int last = Form1.segmentCount;
                // The CDATA block adds many bytes but few rows, and the split still has to reach
                // the end with between 2 and 10 segments.
                Assert.InRange(last, 2, 10);
                ListBox rows = new ListBox();
                using (FileStream fs = File.OpenRead(path))
                {
                    long start = Convert.ToInt64(Form1.storage[last, 1]);
                    // Here the same column 1 value is passed as both long arguments, 0 as the int,
                    // and column 3 of the last segment last.
                    form.treeView.LoadBufferFromSource(Form1.enc, fs, rows, start, start, 0, Convert.ToInt32(Form1.storage[last, 3]));
                }
                Assert.Equal(Form1.storage[last, 4], rows.Items.Count.ToString());
                Assert.StartsWith("</catalog>&v=0&", rows.Items[rows.Items.Count - 1].ToString().TrimStart());
            }
        }

        [Fact]
        public void Reopening_ReadsTheTableFromTheSideFile_UnlessTheFileChanged()
        {
            string path = Ui.Books("reopen.xml", 3000);
            int segments;
            using (Form1 form = Ui.Open(path))
            {
                segments = Form1.segmentCount;
                // 3,000 books of four elements each give 12,000 of the 12,002 nodes counted.
                Assert.EndsWith("12,002 nodes    3,000 children of the document element", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
            }
            string table = File.ReadAllText(path + ".mta");
            using (Form1 form = Ui.Open(path))
            {
                // Reopening an unchanged file leaves the side file's text as it was.
                Assert.Equal(table, File.ReadAllText(path + ".mta"));
                Assert.Equal(segments, Form1.segmentCount);
                // The node count is missing from the status when the table is read from the side
                // file.
                Assert.DoesNotContain("nodes", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
                Ui.PageDownTo(form, 1);
                Assert.Equal("<book id=\"bk200\">", Ui.Selected(form));
            }
            // Appending a comment changes the file, so the table is written again. The comment
            // adds no segment.
            File.AppendAllText(path, "<!-- changed -->");
            using (Form1 form = Ui.Open(path))
            {
                Assert.NotEqual(table, File.ReadAllText(path + ".mta"));
                Assert.Equal(segments, Form1.segmentCount);
            }
        }
    }
}
