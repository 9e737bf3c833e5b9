using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace TalteNex
{
    /// <summary>
    /// The main window: File > Open reads an XML file into a hidden list of rows, and the
    /// TreeViewEx shows a window of those rows, one TalteNexTreeNode per visible row. Its static
    /// fields are the state that TreeViewEx, ViewSource and FormOptions share.
    /// </summary>
    public class Form1 : Form
    {
        #region shared state

        internal const int Storage_Size = 11;
        internal static string[,] storage;
        internal static int segmentCount;
        internal static int totalNodeCount;
        internal static int xmlNodeCount;
        internal static int DEChildCount;
        internal static int currentSegment;
        internal static ArrayList bufferedSegments = new ArrayList();
        internal static int bufferSize = 1000;
        internal static string quoteChr = "\"";
        internal static Encoding enc;
        internal static string rootNode = string.Empty;
        internal static string dtdSubset = string.Empty;
        internal static string errorTrace = string.Empty;
        internal static bool fatalError;
        internal static XmlException fatalXmlException;
        internal static string level1ErrorTag = string.Empty;
        internal static bool sourceRead;
        internal static bool killAsync;
        internal static bool ProcessXmlPaths;
        internal static ArrayList PathList = new ArrayList();
        internal static bool OptimizeParsing;
        internal static long textSearchPosition;
        internal static string xmlfile = string.Empty;
        internal static TalteNexTreeNode docElemTreeNode;

        #endregion
        #region controls

        private const int Indent = 20;
        private MenuStrip menuStrip;
        private ToolStripMenuItem menuFile;
        private ToolStripMenuItem menuFileOpen;
        private ToolStripMenuItem menuFileExit;
        private ToolStripMenuItem menuView;
        private ToolStripMenuItem menuViewSource;
        private ToolStripMenuItem menuTools;
        private ToolStripMenuItem menuToolsOptions;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lblStatus;
        private VScrollBar vScrollBar1;
        internal TreeViewEx treeView;
        // Every row of the segment in view; it is never shown itself.
        internal ListBox xmlList = new ListBox();
        private int topRow;
        private int selectedRow;

        #endregion

        public Form1()
        {
            InitializeComponent();
            // The folder of the segment file that TreeViewEx writes.
            Directory.CreateDirectory(treeView.tempPath);
        }

        private void InitializeComponent()
        {
            this.menuStrip = new MenuStrip();
            this.menuFile = new ToolStripMenuItem("&File");
            this.menuFileOpen = new ToolStripMenuItem("&Open...", null, new EventHandler(this.menuFileOpen_Click));
            this.menuFileExit = new ToolStripMenuItem("E&xit", null, new EventHandler(this.menuFileExit_Click));
            this.menuView = new ToolStripMenuItem("&View");
            this.menuViewSource = new ToolStripMenuItem("&Source", null, new EventHandler(this.menuViewSource_Click));
            this.menuTools = new ToolStripMenuItem("&Tools");
            this.menuToolsOptions = new ToolStripMenuItem("&Options...", null, new EventHandler(this.menuToolsOptions_Click));
            this.statusStrip = new StatusStrip();
            this.lblStatus = new ToolStripStatusLabel();
            this.vScrollBar1 = new VScrollBar();
            this.SuspendLayout();

            this.menuFile.DropDownItems.AddRange(new ToolStripItem[] { this.menuFileOpen, this.menuFileExit });
            this.menuViewSource.Enabled = false;
            this.menuView.DropDownItems.Add(this.menuViewSource);
            this.menuTools.DropDownItems.Add(this.menuToolsOptions);
            this.menuStrip.Items.AddRange(new ToolStripItem[] { this.menuFile, this.menuView, this.menuTools });
            this.statusStrip.Items.Add(this.lblStatus);
            this.vScrollBar1.Dock = DockStyle.Right;
            this.vScrollBar1.Maximum = 0;
            this.vScrollBar1.Scroll += new ScrollEventHandler(this.vScrollBar1_Scroll);

            this.ClientSize = new Size(800, 600);
            this.Controls.Add(this.vScrollBar1);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.Name = "Form1";
            this.Text = "TalteNex Viewer";
            NewTree();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Puts a new TreeViewEx in the window: it keeps counts from the file it read, so each file
        /// gets its own.
        /// </summary>
        private void NewTree()
        {
            if (treeView != null)
            {
                treeView.CloseSourceFile();
                treeView.Dispose();
            }
            treeView = new TreeViewEx();
            treeView.Dock = DockStyle.Fill;
            treeView.BackColor = SystemColors.Window;
            treeView.Resize += new EventHandler(this.treeView_Resize);
            this.Controls.Add(treeView);
            treeView.BringToFront();
        }

        #region open

        /// <summary>
        /// Reads the first segment of the file into the list and indexes the rest of it, from the
        /// .mta side file when that still matches, else by scanning the file.
        /// </summary>
        internal void OpenFile(string path)
        {
            xmlfile = path;
            rootNode = string.Empty;
            dtdSubset = string.Empty;
            errorTrace = string.Empty;
            fatalError = false;
            fatalXmlException = null;
            sourceRead = false;
            killAsync = false;
            segmentCount = 0;
            xmlNodeCount = 0;
            DEChildCount = 0;
            currentSegment = 0;
            bufferedSegments.Clear();
            bufferedSegments.Add(0);
            xmlList.Items.Clear();
            NewTree();
            try
            {
                if (treeView.InitialLoadList(path, xmlList) > 0 && !sourceRead)
                {
                    if (treeView.LoadFromStub(path))
                    {
                        treeView.CloseSourceFile();
                    }
                    else
                    {
                        treeView.SegmentStartBytes(enc, path);
                    }
                }
            }
            catch (XmlException ex)
            {
                fatalXmlException = ex;
            }
            SetDocElemTreeNode();
            menuViewSource.Enabled = xmlList.Items.Count > 0;
            BuildNodes();
            MoveTo(0);
            if (fatalXmlException != null)
            {
                MessageBox.Show(fatalXmlException.Message, "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The document element's row, which CreateTempFile writes in front of every later segment.
        /// </summary>
        private void SetDocElemTreeNode()
        {
            docElemTreeNode = new TalteNexTreeNode();
            foreach (object item in xmlList.Items)
            {
                string row = item.ToString();
                if (row.Contains("&v=0&") && row.Contains("&nodetype=Element&"))
                {
                    docElemTreeNode.Text = RowText(row);
                    break;
                }
            }
        }

        /// <summary>
        /// Replaces the list with segment seg of the file.
        /// </summary>
        private void LoadSegment(int seg)
        {
            currentSegment = seg;
            bufferedSegments.Clear();
            bufferedSegments.Add(seg);
            // The rows of the segment in view stay in the list while the new one is read, so that
            // LoadBufferFromSource skips the ancestor start tags that it writes in front of the
            // segment, rather than showing them; they are removed afterwards.
            int oldRows = xmlList.Items.Count;
            long start = Convert.ToInt64(storage[seg, TreeViewEx.Storage_StartByte]);
            // The last segment is read to the end of the file.
            long stop = seg < segmentCount ? Convert.ToInt64(storage[seg + 1, TreeViewEx.Storage_StartByte]) : start;
            using (FileStream fs = new FileStream(xmlfile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                treeView.LoadBufferFromSource(enc, fs, xmlList, start, stop,
                    Convert.ToInt32(storage[seg, TreeViewEx.Storage_EndElementCount]), Convert.ToInt32(storage[seg, TreeViewEx.Storage_nodeCount]));
            }
            for (int i = 0; i < oldRows; i++)
            {
                xmlList.Items.RemoveAt(0);
            }
            BuildNodes();
        }

        #endregion
        #region tree

        private static string RowText(string row)
        {
            return row.Substring(0, row.IndexOf("&v=")).TrimStart();
        }

        /// <summary>
        /// Keeps one node for each row that fits in the tree; ShowRows fills them.
        /// </summary>
        private void BuildNodes()
        {
            int n = Math.Min(treeView.VisibleCount, xmlList.Items.Count);
            while (treeView.Controls.Count > n)
            {
                treeView.Controls[treeView.Controls.Count - 1].Dispose();
            }
            while (treeView.Controls.Count < n)
            {
                TalteNexTreeNode node = new TalteNexTreeNode();
                node.Top = treeView.Controls.Count * node.Height;
                node.MouseDown += new MouseEventHandler(this.node_MouseDown);
                node.KeyDown += new KeyEventHandler(this.node_KeyDown);
                treeView.Controls.Add(node);
            }
        }

        /// <summary>
        /// Shows the rows from top on, each indented by its level, and selects the selected row
        /// when it is in view.
        /// </summary>
        private void ShowRows(int top)
        {
            int n = treeView.Controls.Count;
            topRow = Math.Max(0, Math.Min(top, xmlList.Items.Count - n));
            for (int i = 0; i < n; i++)
            {
                TalteNexTreeNode node = (TalteNexTreeNode)treeView.Controls[i];
                string row = xmlList.Items[topRow + i].ToString();
                int v = row.IndexOf("&v=") + 3;
                node.linkedXmlKey = topRow + i;
                node.Text = RowText(row);
                node.Left = Convert.ToInt32(row.Substring(v, row.IndexOf('&', v) - v)) * Indent;
                node.Width = treeView.ClientSize.Width - node.Left;
                node.BackColor = treeView.BackColor;
                if (node.linkedXmlKey == selectedRow)
                {
                    treeView.SelectedNode = node;
                }
            }
            vScrollBar1.Maximum = Math.Max(0, xmlList.Items.Count - 1);
            vScrollBar1.LargeChange = Math.Max(1, n);
            vScrollBar1.Value = topRow;
            lblStatus.Text = xmlList.Items.Count == 0 ? string.Empty : Path.GetFileName(xmlfile) + "    segment " + (currentSegment + 1) + " of " + (segmentCount + 1)
                + (xmlNodeCount == 0 ? string.Empty : "    " + xmlNodeCount.ToString("N0") + " nodes    " + DEChildCount.ToString("N0") + " children of the document element");
        }

        /// <summary>
        /// Selects a row of the list and scrolls it into view. Past either end of the list the next
        /// or the previous segment is loaded.
        /// </summary>
        private void MoveTo(int row)
        {
            if (row >= xmlList.Items.Count && currentSegment < segmentCount)
            {
                LoadSegment(currentSegment + 1);
                row = 0;
            }
            else if (row < 0 && currentSegment > 0)
            {
                LoadSegment(currentSegment - 1);
                row = xmlList.Items.Count - 1;
            }
            selectedRow = Math.Max(0, Math.Min(row, xmlList.Items.Count - 1));
            int n = treeView.Controls.Count;
            ShowRows(selectedRow < topRow ? selectedRow : selectedRow >= topRow + n ? selectedRow - n + 1 : topRow);
        }

        private void LineDown()
        {
            RichTextBox next = treeView.SelectedNodeNextNode;
            // At the BottomNode the tree scrolls one row.
            while (next == null && topRow + treeView.Controls.Count < xmlList.Items.Count)
            {
                ShowRows(topRow + 1);
                next = treeView.SelectedNodeNextNode;
            }
            if (next != null)
            {
                MoveTo(((TalteNexTreeNode)next).linkedXmlKey);
            }
            else if (currentSegment < segmentCount)
            {
                MoveTo(xmlList.Items.Count);
            }
        }

        private void LineUp()
        {
            RichTextBox prev = treeView.SelectedNodePrevNode;
            // At the TopNode the tree scrolls one row.
            while (prev == null && topRow > 0)
            {
                ShowRows(topRow - 1);
                prev = treeView.SelectedNodePrevNode;
            }
            if (prev != null)
            {
                MoveTo(((TalteNexTreeNode)prev).linkedXmlKey);
            }
            else if (currentSegment > 0)
            {
                MoveTo(-1);
            }
        }

        private void node_KeyDown(object sender, KeyEventArgs e)
        {
            // A selected row that was scrolled out of view is brought back first.
            if (selectedRow < topRow || selectedRow >= topRow + treeView.Controls.Count)
            {
                MoveTo(selectedRow);
            }
            switch (e.KeyCode)
            {
                case Keys.Down:
                    LineDown();
                    break;
                case Keys.Up:
                    LineUp();
                    break;
                case Keys.PageDown:
                    MoveTo(selectedRow + treeView.VisibleCount);
                    break;
                case Keys.PageUp:
                    MoveTo(selectedRow - treeView.VisibleCount);
                    break;
                default:
                    return;
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
        }

        private void node_MouseDown(object sender, MouseEventArgs e)
        {
            selectedRow = ((TalteNexTreeNode)sender).linkedXmlKey;
            ShowRows(topRow);
        }

        private void vScrollBar1_Scroll(object sender, ScrollEventArgs e)
        {
            ShowRows(e.NewValue);
        }

        private void treeView_Resize(object sender, EventArgs e)
        {
            BuildNodes();
            ShowRows(topRow);
        }

        #endregion
        #region menus

        private void menuFileOpen_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog1 = new OpenFileDialog())
            {
                openFileDialog1.Filter = "xml files (*.xml)|*.xml|xsl files (*.xsl;*.xslt)|*.xsl;*.xslt|xsd files (*.xsd)|*.xsd|wsdl files (*.wsdl)|*.wsdl|All files (*.*)|*.*";
                if (openFileDialog1.ShowDialog(this) == DialogResult.OK)
                {
                    OpenFile(openFileDialog1.FileName);
                }
            }
        }

        private void menuFileExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void menuViewSource_Click(object sender, EventArgs e)
        {
            using (ViewSource viewSource = new ViewSource(xmlfile))
            {
                viewSource.ShowDialog(this);
            }
        }

        private void menuToolsOptions_Click(object sender, EventArgs e)
        {
            using (FormOptions formOptions = new FormOptions())
            {
                formOptions.ShowDialog(this);
            }
        }

        #endregion
        #region helpers for TreeViewEx

        /// <summary>
        /// Returns the index of the storage row whose start byte is startByte, or 0 when none is.
        /// </summary>
        internal static int getSegment(long startByte)
        {
            string start = startByte.ToString();
            for (int i = 0; i <= storage.GetUpperBound(0); i++)
            {
                if (storage[i, TreeViewEx.Storage_StartByte] == start)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes the five characters that XML escapes back as entity references, so a row's text
        /// is XML again and holds no "&amp;v=" of its own.
        /// </summary>
        internal static string ContractEntities(string text)
        {
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        #endregion
    }
}
