using System.Windows.Forms;

namespace TalteNex
{
    /// <summary>
    /// One row of the tree: a read-only, one-line RichTextBox that keeps the index of its row in
    /// the list (linkedXmlKey).
    /// </summary>
    public class TalteNexTreeNode : RichTextBox
    {
        public int linkedXmlKey;

        public TalteNexTreeNode()
        {
            this.ReadOnly = true;
            this.BorderStyle = BorderStyle.None;
            this.ScrollBars = RichTextBoxScrollBars.None;
            this.WordWrap = false;
            this.Height = this.Font.Height + 2;
        }
    }
}
