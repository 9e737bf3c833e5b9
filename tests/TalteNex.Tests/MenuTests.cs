using System.Windows.Forms;
using Xunit;

namespace TalteNex.Tests
{
    public class MenuTests
    {
        [Fact]
        public void SourceView_ShowsTheFirstLines_AndCtrlEndReachesTheLast()
        {
            // Over 1 MB, so the source view reads the file in more than one window.
            string path = Ui.Books("source.xml", 15000);
            using (Form1 form = Ui.Open(path))
            using (ViewSource view = new ViewSource(Form1.xmlfile))
            {
                view.Show();
                RichTextBox text = (RichTextBox)view.Controls.Find("txtSource", true)[0];
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<catalog>\n  <book id=\"bk0\">", text.Text);
                Ui.Press(text, Keys.Control | Keys.End, "OnKeyUp");
                Assert.EndsWith("    <price>99.95</price>\n  </book>\n</catalog>\n", text.Text);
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
                    Assert.Equal(Form1.storage[1, 4], form.xmlList.Items.Count.ToString());
                }
            }
            finally
            {
                Form1.OptimizeParsing = false;
            }
        }
    }
}
