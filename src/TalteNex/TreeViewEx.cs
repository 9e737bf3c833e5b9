/*
 * Turns a large XML file into display rows for a panel-based tree view, reading the file in
 * segments so only part of it has to be in a list at a time. InitialLoadList parses the first
 * segment with a shared XmlReader into ListBox rows. Each row is the node text followed by &v=
 * level, &nodetype=, &t= and &l= markers, and the method then counts end tags in the raw bytes to
 * find where the next segment starts. SegmentStartBytes must follow on the same instance: it keeps
 * reading with that reader and file stream and fills Form1.storage with each segment's start byte,
 * counts, starting level and the tags left open across its edges. CreateStub then saves that table
 * beside the file, and LoadFromStub restores it while the file's write time and length still
 * match. LoadBufferFromSource later rebuilds one segment as a standalone temporary XML file,
 * wrapping its bytes in the tags recorded in storage, and parses it into rows of the same format.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace TalteNex
{
    /// <summary>
    /// Panel whose child controls are the visible nodes. Besides navigation, it holds the parser
    /// state (reader, locfs, counters and scanner positions) that InitialLoadList,
    /// segmentPartition, SegmentStartBytes and the end-tag scanners share, so each of those calls
    /// depends on the values the previous one left in the fields.
    /// </summary>
    public class TreeViewEx : Panel
    {
        #region Data

        //Data Structure: columns of Form1.storage
        const int Storage_bufferCount = 0;
        /// <summary>
        /// Byte offset in the XML file where the segment's bytes begin, as a decimal string. Row 0
        /// is "0" and each later row is the offset the end-tag scanners returned for the row before
        /// it.
        /// </summary>
        internal const int Storage_StartByte = 1;
        /// <summary>
        /// End tags plus self-closing elements read in the segment. The byte scanners count both
        /// '&lt;/...&gt;' and '/&gt;' as ends, so this is the number they step over to get from
        /// this segment's start byte to the next one's.
        /// </summary>
        internal const int Storage_EndElementCount = 2;
        /// <summary>
        /// Holds the reader depth at which the segment's first node sits: SegmentStartBytes writes
        /// nextLevel for segment 1 and the depth of the last node read for each later segment, and
        /// LoadFromStub restores it.
        /// </summary>
        internal const int Storage_nodeCount = 3;
        /// <summary>
        /// Rows the segment contributes to the list; CurrentSegment adds these up in buffered order
        /// to find which segment holds a node key.
        /// </summary>
        const int Storage_totalNodes = 4;
        /// <summary>
        /// Source line number of the last node read in the segment, taken from the reader's line
        /// info.
        /// </summary>
        const int Storage_lineNbr = 5;
        /// <summary>
        /// Start tags, each written as &lt;name xx='missing'&gt;, that reopen elements whose end
        /// tags lie in this segment but whose start tags came earlier. CreateTempFile puts them
        /// ahead of the segment bytes so the temporary file parses.
        /// </summary>
        const int Storage_begsw = 6;
        /// <summary>
        /// End tags for elements still open when the segment stops, innermost first; CreateTempFile
        /// appends them after the segment bytes.
        /// </summary>
        const int Storage_endsw = 7;
        /// <summary>
        /// Elements read in the segment; for row 0 this counts only those below the root.
        /// </summary>
        const int Storage_nodeChildCount = 8;
        /// <summary>
        /// Set to "," on each row written; LoadFromStub sets it again for each row it restores.
        /// </summary>
        const int Storage_Separator = 9;
        /// <summary>
        /// Copy of sbSegmentAttributes taken when the segment's row is written.
        /// </summary>
        const int Storage_SegmentAtts = 10;
        const int Storage_Size = 11;

        // Xml Member variables
        TreeViewEx TViewEx;
        /// <summary>
        /// Line-number view of reader; each row's &amp;l= marker and currentLineNumber come from
        /// it.
        /// </summary>
        IXmlLineInfo linfo;
        /// <summary>
        /// True when the node just read was a self-closing element. Once five times bufferSize rows
        /// are loaded, InitialLoadList's split test accepts such a node as a break point.
        /// </summary>
        bool IsEmptyElement;
        /// <summary>
        /// Set when InitialLoadList starts a second pass with a smaller bufferSize. It is never
        /// cleared, so an instance makes that second pass only once.
        /// </summary>
        bool secondPassRun;
        /// <summary>
        /// True after a non-empty start tag until the next end tag; only then does the row level
        /// rise by one for the children.
        /// </summary>
        bool elementIsOpen;
        /// <summary>
        /// XmlReader over the whole file, created by InitialLoadList. segmentPartition and
        /// GetSegmentxmlNodeData continue reading from wherever it stopped, so segment boundaries
        /// follow its position.
        /// </summary>
        XmlReader reader;
        /// <summary>
        /// Net rows added in the current load. It rises when a row is added and falls when the last
        /// row is taken out to be rebuilt with merged text, so a rebuilt row is not counted twice.
        /// </summary>
        int loadBufferCount;
        /// <summary>
        /// Running node total that carries across segments; SegmentStartBytes stores the growth
        /// during each segment, and InitialLoadList finally sets it to the row count.
        /// </summary>
        int nodeCount;
        /// <summary>
        /// Elements at level 1, the root's children, across all segments; published as
        /// Form1.DEChildCount.
        /// </summary>
        int nodeChildCount;
        /// <summary>
        /// Running total of elements, standalone text, entity references and other rows read,
        /// published as Form1.xmlNodeCount.
        /// </summary>
        int totalElementCount;
        /// <summary>
        /// nextElementCount through nextLevel carry what InitialLoadList found about the first
        /// segment to SegmentStartBytes: its element count, end-tag count, rows, last line, the
        /// byte where segment 1 starts and the level there. SegmentStartBytes writes them to
        /// storage rows 0 and 1.
        /// </summary>
        int nextElementCount;
        int nextEndTagCount;
        int nextNodeCount;
        int nextLineCount;
        long nextEndst;
        int nextLevel;
        /// <summary>
        /// End tags read in the current segment, the root's included; GetSegmentxmlNodeData resets
        /// it for each segment.
        /// </summary>
        int endTagCount;
        int elementCount;
        /// <summary>
        /// Self-closing elements in the current segment. Wherever a scanner count is needed this is
        /// added to endTagCount, because '/&gt;' ends an element in the byte scan.
        /// </summary>
        int endTagWithinElementCount;
        /// <summary>
        /// FileStream over the same file, opened for shared reading; the end-tag scanners read it
        /// to turn end-tag counts into byte offsets.
        /// </summary>
        FileStream locfs;
        /// <summary>
        /// Index in the current scanner block where the next search for '&lt;' begins.
        /// </summary>
        int scanPos;
        /// <summary>
        /// Index from which the scanner seeks the '&gt;' that closes an end tag; it returns to 0
        /// when that '&gt;' lies in the next block.
        /// </summary>
        int readPos;
        /// <summary>
        /// Set by IndexOfGT when an '=' occurs before the '&gt;' it found, meaning the tag has
        /// attributes whose quoted values may hold '&gt;'.
        /// </summary>
        bool equalsBeforeGT;
        RichTextBox selectedRichTextBox;
        /// <summary>
        /// Line of the last non-whitespace node read; stored as a segment's lineNbr.
        /// </summary>
        int currentLineNumber;
        /// <summary>
        /// level1OpenCount, level1CloseCount, level1ErrorEndTagCount and level1ErrorTag are reset
        /// on each InitialLoadList pass. The XmlException handlers read them to choose which
        /// EndElementCount to store for row 0.
        /// </summary>
        int level1OpenCount;
        int level1CloseCount;
        int level1ErrorEndTagCount;
        /// <summary>
        /// Rows per segment that the split rules aim for. It starts at Form1.bufferSize, and
        /// InitialLoadList may lower it once for a large first segment.
        /// </summary>
        int bufferSize = Form1.bufferSize;
        List<string> entityList = new List<string>();
        /// <summary>
        /// Folder under the local application data directory where CreateTempFile writes
        /// taltenex.tmp.
        /// </summary>
        internal string tempPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Garnolor\\Xponenttemp";
        string quoteChar = string.Empty;
        string elementText = string.Empty;
        /// <summary>
        /// Scanner state kept between blocks and between loop turns. arroffset is the index of a
        /// '&lt;' whose tag is not finished, arrended is the index of the '&gt;' found, and
        /// arrdashend is the '/' that makes the tag an end; -1 means none. Each FindEndElement call
        /// resets them.
        /// </summary>
        int arroffset = -1;
        int arrended = -1;
        int arrdashend = -1;
        string level1ErrorTag = string.Empty;
        /// <summary>
        /// Segment attribute text, restarted as ";" for each segment and copied into the
        /// SegmentAtts column.
        /// </summary>
        StringBuilder sbSegmentAttributes = new StringBuilder();
        Stack<string> levelStack = new Stack<string>();
        /// <summary>
        /// Node type compared against to detect end tags in the split rules; it stays EndElement.
        /// </summary>
        XmlNodeType endTagNodeType = XmlNodeType.EndElement;

        #endregion
        #region error node handling

        /// <summary>
        /// Set by the parse error handlers when the message mentions the end tag of the root
        /// element.
        /// </summary>
        internal static bool IsRootEndtagInMsg = false;
        /// <summary>
        /// errorByteOffset: the file offset of the last complete element read when an error occurred
        /// </summary>
        internal static long errorByteOffset = 0L;
        /// <summary>
        /// errorSegment: the segment being read when the error occurred
        /// </summary>
        internal static int errorSegment = 0;
        /// <summary>
        /// Most recent element, kept for error reports: the start tag text during the first
        /// segment, only the name during segment scanning.
        /// </summary>
        internal static string lastElementRead = string.Empty;

        #endregion
        #region public

        public TreeViewEx() : base()
        {
            Init();
        }
        /// <summary>
        /// Opens the file for shared reading into locfs, which LoadBufferFromSource uses when it is
        /// passed no stream, and takes the quote character from Form1.
        /// </summary>
        public TreeViewEx(string xmlfile) : base()
        {
            Init();
            locfs = new FileStream(xmlfile, FileMode.Open, FileAccess.Read, FileShare.Read);
            quoteChar = Form1.quoteChr;
            TViewEx = new TreeViewEx();
        }
        private void Init()
        {
        }

        /// <summary>
        /// Index of the first TalteNexTreeNode child whose linkedXmlKey equals key. When none
        /// matches the result is also 0, the same as a match on the first child.
        /// </summary>
        public int ControlWithKey(int key)
        {
            int ix = 0;
            for (int i = 0; i < this.Controls.Count; i++)
            {
                // Matches the runtime type name exactly, so a subclass with another name is not
                // treated as a node.
                if (this.Controls[i].GetType().Name == "TalteNexTreeNode")
                {
                    if (((TalteNexTreeNode)this.Controls[i]).linkedXmlKey == key)
                    {
                        ix = i;
                        break;
                    }
                }
            }
            return ix;
        }
        /// <summary>
        /// Returns the first focused child, or the first child when none has focus; on an empty
        /// panel the Controls indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public Control FocusedControl()
        {
            int ix = 0;
            for (int i = 0; i < this.Controls.Count; i++)
            {
                if (this.Controls[i].Focused)
                {
                    ix = i;
                    break;
                }
            }
            return this.Controls[ix];
        }

        #endregion
        #region Properties

        /// <summary>
        /// The SelectedNode is a RichTextBox object that can be any node in the treeview
        /// </summary>
        public RichTextBox SelectedNode
        {
            get { return selectedRichTextBox; }
            // A null value is ignored and the previous selection stays. The box is highlighted and
            // focused, then stored before CurrentSegment runs, because that getter reads
            // SelectedNode and casts it to TalteNexTreeNode.
            set
            {
                if (value != null)
                {
                    value.BackColor = Color.LightSkyBlue;
                    value.Focus();
                    selectedRichTextBox = value;
                    value.SelectionLength = 0;      // scrolls text right
                    // Copies the new selection's segment to Form1.currentSegment; CreateTempFile
                    // reads that field to decide whether to write a big-endian byte-order mark.
                    Form1.currentSegment = CurrentSegment;
                }
            }
        }
        /// <summary>
        /// returns the current segment of the selected node in the treeview
        /// </summary>
        public int CurrentSegment
        {
            // Returns 0 when the file is one segment (segmentCount 0). Otherwise the selected
            // node's linkedXmlKey, taken as a row index across the buffered segments, is placed by
            // adding their totalNodes in Form1.bufferedSegments order until the sum passes the
            // key.
            get
            {
                if (Form1.segmentCount == 0)
                {
                    return 0;
                }

                int i = -1;
                // Requires SelectedNode to be an TalteNexTreeNode. A cast error is thrown for any
                // other RichTextBox.
                int linkedKey = ((TalteNexTreeNode)this.SelectedNode).linkedXmlKey;
                int kCount = 0;

                // Example: bufferedSegments 3 then 4, with 500 and 400 rows. For key 650 the sum
                // is 500 after segment 3, not above 650, then 900, so 4 is returned. Key 500 also
                // lands in segment 4, since the test is strictly greater; keys 0 to 499 give 3.
                for (int n = 0; n < Form1.bufferedSegments.Count; n++)
                {
                    i = ((int)Form1.bufferedSegments[n]);
                    kCount += Convert.ToInt32(Form1.storage[i, Storage_totalNodes]);
                    if (kCount > linkedKey)
                    {
                        break;
                    }
                }
                // With no buffered segments the loop never assigns i, so the last segment index is
                // returned. A key past all buffered rows returns the last segment examined.
                if (i == -1)
                {
                    i = Form1.segmentCount;
                }
                return i;
            }
        }
        /// <summary>
        /// Index of the first focused child, or -1 when no child has focus.
        /// </summary>
        public int SelectedNodeIndex
        {
            get
            {
                int ix=-1;
                for (int i = 0; i < this.Controls.Count; i++)
                {
                    if (this.Controls[i].Focused)
                    {
                        ix = i;
                        break;
                    }
                }
                return ix;
            }
        }
        /// <summary>
        /// Index of the first child whose background is Cornsilk, or -1.
        /// </summary>
        public int LastSelectedNodeIndex
        {
            get
            {
                int ix=-1;
                for (int i = 0; i < this.Controls.Count; i++)
                {
                    if (this.Controls[i].BackColor == Color.Cornsilk)
                    {
                        ix = i;
                        break;
                    }
                }
                return ix;
            }
        }

        public RichTextBox SelectedNodeNextNode
        {
            get {
                // Returns null at the last node. Otherwise it searches forward from the focused
                // child, from index 0 when nothing is focused, for the next TalteNexTreeNode whose
                // trimmed text does not begin with "</", so end-tag rows are skipped.
                if (this.SelectedNode == BottomNode)
                {
                    return null;
                }
                for (int i = this.SelectedNodeIndex + 1; i < this.Controls.Count; i++)
                {
                    if (this.Controls[i].GetType().Name == "TalteNexTreeNode" &&
                        !((RichTextBox)this.Controls[i]).Text.Trim().StartsWith("</"))
                    {
                        return ((RichTextBox)this.Controls[i]);
                    }
                }
                return null;
            }
        }
        public RichTextBox SelectedNodePrevNode
        {
            get
            {
                // Backward counterpart of SelectedNodeNextNode. With no focused child
                // SelectedNodeIndex is -1, so the loop starts at -2, does not run, and the result
                // is null.
                if (this.SelectedNode == TopNode)
                {
                    return null;
                }
                for (int i = this.SelectedNodeIndex-1; i >= 0 ; i--)
                {
                    if (this.Controls[i].GetType().Name == "TalteNexTreeNode" &&
                        !((RichTextBox)this.Controls[i]).Text.Trim().StartsWith("</"))
                    {
                        return ((RichTextBox)this.Controls[i]);
                    }
                }
                return null;
            }
        }
        public int VisibleCount       // the display window displays this many nodes
        {
            get
            {
                // Integer division by the height of a freshly built TalteNexTreeNode, so a partly
                // visible row is not counted; a 400-pixel panel with 22-pixel nodes gives 18. Each
                // call creates a new node just to read its height.
                return this.Height / new TalteNexTreeNode().Height;
            }
        }
        public RichTextBox TopNode
        {
            get
            {
                // The first child of any type, or null when the panel is empty.
                if (this.Controls.Count > 0)
                {
                    return (RichTextBox)this.Controls[0];
                }
                return null;
            }
        }
        public RichTextBox BottomNode
        {
            get
            {
                // Scans from the last child back to the first TalteNexTreeNode, passing other
                // controls; null when there is none.
                for (int i = this.Controls.Count - 1; i >= 0; i--)
                {
                    if (this.Controls[i].GetType().Name == "TalteNexTreeNode")
                    {
                        return ((RichTextBox)this.Controls[i]);
                    }
                }
                return null;
            }
        }

        #endregion Properties

        #region LoadBufferFromSource

        /// <summary>
        /// Parses a segment's bytes from startByte to stopByte into rows added to localList. It
        /// stops after stopCount end tags and self-closing elements, with levels counted on from
        /// level, and returns the list's row count, or 0 after a reported failure.
        /// </summary>
        public int LoadBufferFromSource(Encoding enc, FileStream localfs, ListBox localList, long startByte, long stopByte, int stopCount, int level)
        {
            return LoadBufferFromSource_Body(enc, localfs, localList, startByte, stopByte, stopCount, level);
        }
        private int LoadBufferFromSource_Body(Encoding enc, FileStream localfs, ListBox localList, long startByte, long stopByte, int stopCount,
            int level)
        {
            // Without a stream, the one opened by the file-name constructor is used.
            if (localfs == null)
            {
                localfs = locfs;
            }
            int endTagCounter = 0;
            int localEndTagCount = 0;
            string dataStr = string.Empty;
            bool processedWithinElement = false;
            string nodetype = string.Empty;
            string transitionStr = string.Empty;        // whitespace preceding the node
            StringBuilder sbatts = new StringBuilder();
            string endtagstring = string.Empty;
            string textStr = string.Empty;
            string tempFile = string.Empty;
            // Form1.getSegment gives the storage row for this start byte; that row's begsw and
            // endsw columns decide which added tags are skipped or removed below.
            int segment = Form1.getSegment(startByte);
            int lineNbr = 0;
            StreamReader tmpStreamR = null;
            XmlTextReader xmlReader = null;
            string segmentAttributes = string.Empty;
            string[] splitArray = null;
            string istr;
            int xd;
            // An empty list means the added ancestor start tags are parsed into rows and removed
            // afterwards. When the list already has rows, those tags are read past at the reader
            // instead, before any row is made.
            bool foundSegmentAttributes = localList.Items.Count == 0;
            // Equal start and stop bytes mean read to the end of the file, with a stop count too
            // large to reach.
            if (stopByte == startByte)
            {
                stopByte = localfs.Length;
                stopCount = 2000000000;
            }
            // For big-endian UTF-16, the file is read one byte earlier so the copied bytes keep
            // the same pairing as CreateTempFile expects.
            if (startByte > 0 && enc.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
            {
                startByte--;
            }
            // CreateTempFile reads the segment from the stream's current position, so the seek has
            // to come first.
            localfs.Seek(startByte, SeekOrigin.Begin);
            try
            {
                tempFile = CreateTempFile(startByte, stopByte, localfs, segment);
            }
            catch (Exception)
            {
                // Any failure while building the temporary file is reported as a missing write
                // permission on the temp folder.
                throw new System.Exception("Permission is required to write to this path: " + System.Environment.NewLine + tempPath + "\\taltenex.tmp" + System.Environment.NewLine + "Please enable appropriate permission.");
            }
            // A single StreamReader decodes the temporary file with the document's encoding and
            // feeds the XmlTextReader created below.
            tmpStreamR = new StreamReader(tempFile, enc);
            while (endTagCounter + localEndTagCount < stopCount)
            {
                dataStr = string.Empty;
                sbatts.Length = 0;
                try
                {
                    xmlReader = new XmlTextReader(tempFile);
                    // OptimizeParsing uses NoOpNameTable and turns namespace handling off; either
                    // way the reader reads from the StreamReader opened above.
                    if (Form1.OptimizeParsing)
                    {
                        xmlReader = new XmlTextReader(tmpStreamR, new NoOpNameTable());
                        xmlReader.Namespaces = false;
                    }
                    else
                    {
                        xmlReader = new XmlTextReader(tmpStreamR);
                    }
                    // A null resolver keeps the reader from fetching external DTDs or entities.
                    xmlReader.XmlResolver = null;
                }
                catch (System.Text.DecoderFallbackException df)
                {
                    // Errors while creating the reader close both readers, show the message and
                    // return 0 rows.
                    MessageBox.Show(df.Message, "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (xmlReader != null)
                    {
                        xmlReader.Close();
                    }
                    if (tmpStreamR != null)
                    {
                        tmpStreamR.Close();
                    }
                    return 0;
                }
                catch (XmlException xe)
                {
                    MessageBox.Show(xe.Message, "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (xmlReader != null)
                    {
                        xmlReader.Close();
                    }
                    if (tmpStreamR != null)
                    {
                        tmpStreamR.Close();
                    }
                    return 0;
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (xmlReader != null)
                    {
                        xmlReader.Close();
                    }
                    if (tmpStreamR != null)
                    {
                        tmpStreamR.Close();
                    }
                    return 0;
                }
                Form1.errorTrace = "LoadBufferFromSource: tempFile written.";

                // skip the start tags that were added for the missing segment ancestors
                if (!foundSegmentAttributes && !string.IsNullOrEmpty(Form1.storage[segment, Storage_begsw]))
                {
                    segmentAttributes = Form1.storage[segment, Storage_begsw];
                    splitArray = segmentAttributes.Split(">".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    // The first Read takes the first node of the temp file, which is the document
                    // element text CreateTempFile writes for any segment after the first. Then one
                    // Read is made per '>'-separated piece of begsw. Example: "<a xx='missing'><b
                    // xx='missing'>" splits into two pieces, so three Reads in all.
                    xmlReader.Read();
                    for (int ndx = 0; ndx < splitArray.Length; ndx++)
                    {
                        xmlReader.Read();
                    }
                }

                // Reads nodes until the file ends or stopCount end tags, self-closing elements
                // included, have been read.
                while (!xmlReader.EOF && endTagCounter + localEndTagCount < stopCount)
                {
                    try
                    {
                        xmlReader.Read();
                        if (xmlReader.NodeType == XmlNodeType.Whitespace)
                        {
                            // Whitespace is not a row. Its line breaks are normalised to \n and it
                            // is kept in transitionStr to prefix the next row, which preserves the
                            // indentation.
                            transitionStr += xmlReader.Value.Replace("\r\n", "\n").Replace("\r", "\n");
                            continue;
                        }
                        // The root element's start tag is shown only in the first segment and its
                        // end tag only in the last. In other segments they are the wrapper tags
                        // added by CreateTempFile.
                        if (xmlReader.Name == Form1.rootNode)
                        {
                            // Because & binds tighter than ||, this reads as (start tag in any
                            // segment after the first) or (end tag in any segment before the
                            // last).
                            if (xmlReader.NodeType == XmlNodeType.Element & segment > 0 || xmlReader.NodeType == endTagNodeType & segment < Form1.segmentCount)
                            { continue; }
                        }
                        Form1.errorTrace = "LoadBufferFromSource " + xmlReader.NodeType.ToString() + ", " + xmlReader.Depth.ToString();
                        dataStr = string.Empty;
                        sbatts.Length = 0;
                        // Default quote for attributes; each attribute below replaces it with its
                        // own quote character.
                        istr = "\'";
                        switch (xmlReader.NodeType)
                        {
                            // Process the node for display
                            case XmlNodeType.Element:
                                nodetype = xmlReader.NodeType.ToString();
                                // A self-closing element counts toward stopCount like an end tag,
                                // matching the byte scanners, which also count '/>'.
                                if (xmlReader.IsEmptyElement)
                                {
                                    elementIsOpen = false;
                                    endtagstring = " />";
                                    localEndTagCount++;
                                }
                                else
                                {
                                    endtagstring = ">";
                                    elementIsOpen = true;
                                }
                                // With attributes, the name is followed by a space and the
                                // attribute text in sbatts ends the tag; without them, the tag is
                                // closed here.
                                dataStr = "<" + xmlReader.Name + (xmlReader.HasAttributes ? " " : endtagstring);
                                if (xmlReader.HasAttributes)
                                {
                                    xmlReader.MoveToFirstAttribute();
                                    do
                                    {
                                        // Attributes keep their original quote character. Text
                                        // parts pass through Form1.ContractEntities, and entity
                                        // references are written back as &name;.
                                        istr = xmlReader.QuoteChar.ToString();
                                        sbatts.Append(xmlReader.Name + "=" + istr);
                                        while (xmlReader.ReadAttributeValue())
                                        {
                                            switch (xmlReader.NodeType)
                                            {
                                                case XmlNodeType.Text:
                                                    sbatts.Append(Form1.ContractEntities(xmlReader.Value));
                                                    break;
                                                case XmlNodeType.EntityReference:
                                                    sbatts.Append("&" + xmlReader.Name + ";");
                                                    break;
                                            }
                                        }
                                        sbatts.Append(istr + " ");
                                    } while (xmlReader.MoveToNextAttribute());
                                }
                                if (sbatts.Length > 0)
                                {
                                    // Drops the space after the last attribute before the tag end
                                    // is added. Example: a="1" b='2' becomes a="1" b='2'> for an
                                    // open element or a="1" b='2' /> for an empty one.
                                    sbatts.Remove(sbatts.Length - 1, 1);
                                }
                                if (sbatts.Length > 0)
                                {
                                    sbatts.Append(endtagstring);
                                }
                                // Markers that every row carries: v is the level, e is true in
                                // every row built here, nodetype is the node kind, t stays false
                                // until text is merged in, a tells whether attributes exist, and l
                                // is the line, which stays 0 in this method.
                                sbatts.Append("&v=" + System.Convert.ToString(level) + "&e=true&nodetype=" + nodetype + "&t=false&a=" + xmlReader.HasAttributes.ToString().ToLower() + "&l=" + lineNbr.ToString() + "&");
                                if (elementIsOpen)
                                {
                                    // Children of an open element sit one level deeper; the
                                    // matching end tag lowers the level again.
                                    level += 1;
                                }
                                processedWithinElement = false;
                                break;
                            case XmlNodeType.Text:
                                textStr = Form1.ContractEntities(xmlReader.Value);
                                if (localList.Items.Count > 0)
                                {
                                    dataStr = localList.Items[localList.Items.Count - 1].ToString();
                                }
                                // Text right after an open element's row that has no text yet is
                                // merged into that row. The row is taken out, the text goes before
                                // &v=, t becomes true, and the rebuilt row is added at the end of
                                // the loop. Example: "<name>&v=2&...&t=false..." plus Bob becomes
                                // "<name>Bob&v=2&...&t=true...". Self-closing rows, marked by
                                // "/>&v=", are excluded.
                                if (dataStr.Contains("nodetype=Element") && dataStr.Contains("t=false") && !dataStr.Contains("/>&v="))
                                {
                                    dataStr = dataStr.Insert(dataStr.IndexOf("&v="), textStr);
                                    dataStr = dataStr.Replace("t=false", "t=true");
                                    localList.Items.RemoveAt(localList.Items.Count - 1);
                                    // The rebuilt row is added again below and counted there, so
                                    // the count is taken back here.
                                    loadBufferCount--;
                                    processedWithinElement = true;
                                }
                                else if (dataStr.Contains("nodetype=Text") || processedWithinElement)
                                {
                                    // More text for a Text row, or for an element whose text was
                                    // already merged, is inserted into the last row in place; the
                                    // emptied dataStr keeps a new row from being added.
                                    dataStr = dataStr.Insert(dataStr.IndexOf("&v="), textStr);
                                    localList.Items[localList.Items.Count - 1] = dataStr;
                                    dataStr = string.Empty;
                                }
                                else
                                {
                                    // Otherwise the text becomes its own row at the current level
                                    // and counts as a node.
                                    dataStr = textStr + "&v=" + System.Convert.ToString(level) + "&e=true&nodetype=Text&t=false&a=" + xmlReader.HasAttributes.ToString().ToLower() + "&l=" + lineNbr.ToString() + "&";
                                    nodeCount++;
                                    totalElementCount++;
                                    processedWithinElement = false;
                                }
                                break;
                            case XmlNodeType.DocumentType:
                                // The DOCTYPE row uses the text InitialLoadList stored in
                                // Form1.dtdSubset; when that is empty no row is made. This row has
                                // no &l= marker.
                                if (!String.IsNullOrEmpty(Form1.dtdSubset))
                                {
                                    dataStr = Form1.dtdSubset + "&v=" + System.Convert.ToString(level) + "&e=true&nodetype=" + xmlReader.NodeType
                                        + "&t=false&a=false";
                                }
                                break;
                            case XmlNodeType.EntityReference:
                                // Reads the last row, so an entity reference needs a row before it
                                // in the list. Inside an element row it is merged like text, with
                                // a leading space. After a Text row it is appended to that row;
                                // otherwise it starts a Text row.
                                dataStr = localList.Items[localList.Items.Count - 1].ToString();
                                if (dataStr.Contains("nodetype=Element") && !dataStr.Contains("/>&v="))
                                {
                                    dataStr = dataStr.Insert(dataStr.IndexOf("&v="), " &" + xmlReader.Name + ";");
                                    processedWithinElement = true;
                                    localList.Items.RemoveAt(localList.Items.Count - 1);
                                    loadBufferCount--;
                                }
                                else
                                {
                                    textStr = " &" + xmlReader.Name + ";";
                                    if (dataStr.Contains("nodetype=Text"))
                                    {
                                        dataStr = dataStr.Insert(dataStr.IndexOf("&v="), textStr);
                                        localList.Items[localList.Items.Count - 1] = dataStr;
                                        dataStr = string.Empty;
                                    }
                                    else
                                    {
                                        dataStr = textStr + "&v=" + System.Convert.ToString(level) + "&e=true&nodetype=Text&t=false&a=" + xmlReader.HasAttributes.ToString().ToLower() + "&l=" + lineNbr.ToString() + "&";
                                        nodeCount++;
                                        totalElementCount++;
                                    }
                                }
                                break;
                            case XmlNodeType.EndElement:
                                // Each end tag counts toward stopCount and closes one level, so
                                // its row gets the same level as its start tag: <a> at level 1
                                // raised the level to 2, and </a> lowers it back to 1.
                                endTagCounter++;
                                level--;
                                xd = 0;
                                if (processedWithinElement)
                                {
                                    // When text was merged into the element's row, the end tag
                                    // joins that row too, giving one row such as <name>Bob</name>
                                    // with t true.
                                    dataStr = localList.Items[localList.Items.Count - 1].ToString();
                                    dataStr = dataStr.Insert(dataStr.IndexOf("&v="), "</" + xmlReader.Name + ">");
                                    dataStr = dataStr.Replace("t=false", "t=true");
                                    localList.Items.RemoveAt(localList.Items.Count - 1);
                                    loadBufferCount--;
                                }
                                else
                                {
                                    if (localList.Items.Count > 0 && xmlReader.Depth == 0) dataStr = xmlReader.Name;
                                    if (dataStr.Contains("</") && !dataStr.Contains("/>")) dataStr = xmlReader.Name;
                                    if (dataStr.Contains("nodetype=Element") && dataStr.Contains("t=false") && !dataStr.Contains("/>&v=") && !dataStr.Contains("xx='missing'"))
                                    {
                                        xd = dataStr.IndexOf(">&v=");
                                        if (xd > 0)
                                        {
                                            dataStr = dataStr.Insert(xd, "/");
                                            localList.Items.RemoveAt(localList.Items.Count - 1);
                                        }
                                    }
                                    else if (!dataStr.Contains("/>&v="))
                                    {
                                        nodeCount++;
                                        // Otherwise the end tag becomes its own row at the level
                                        // just restored.
                                        dataStr = "</" + xmlReader.Name + ">&v=" + System.Convert.ToString(level) + "&e=true&nodetype=" + System.Convert.ToString(xmlReader.NodeType) + "&t=false&a=" + xmlReader.HasAttributes.ToString().ToLower() + "&l=" + lineNbr.ToString() + "&";
                                    }
                                }
                                processedWithinElement = false;
                                // Any text that follows starts a new row instead of merging.
                                elementIsOpen = false;
                                break;
                            case XmlNodeType.CDATA:
                                // The reader's Value omits the delimiters, so CDATA sections,
                                // processing instructions, comments and the XML declaration are
                                // rebuilt with their markup.
                                dataStr = "<![CDATA[" + xmlReader.Value + "]]>&v=" + System.Convert.ToString(level)
                                    + "&e=true&nodetype=" + System.Convert.ToString(xmlReader.NodeType)
                                    + "&t=false&a=" + xmlReader.HasAttributes.ToString().ToLower()
                                    + "&l=" + lineNbr.ToString() + "&";
                                processedWithinElement = false;
                                break;
                            case XmlNodeType.ProcessingInstruction:
                                dataStr = "<?" + xmlReader.Name + " " + xmlReader.Value + "?>&v=" + System.Convert.ToString(level)
                                    + "&e=true&nodetype=" + System.Convert.ToString(xmlReader.NodeType)
                                    + "&t=false&a=" + xmlReader.HasAttributes.ToString().ToLower()
                                    + "&l=" + lineNbr.ToString() + "&";
                                processedWithinElement = false;
                                break;
                            case XmlNodeType.Comment:
                                dataStr = "<!--" + xmlReader.Value + "-->&v=" + System.Convert.ToString(level)
                                    + "&e=true&nodetype=" + System.Convert.ToString(xmlReader.NodeType)
                                    + "&t=false&a=" + xmlReader.HasAttributes.ToString().ToLower()
                                    + "&l=" + lineNbr.ToString() + "&";
                                processedWithinElement = false;
                                break;
                            case XmlNodeType.XmlDeclaration:
                                // The declaration row has no &l= marker.
                                dataStr = "<?xml " + xmlReader.Value +"?>&v=" + System.Convert.ToString(level) + "&e=true&nodetype=" + System.Convert.ToString(xmlReader.NodeType)
                                    + "&t=false&a=" + xmlReader.HasAttributes.ToString().ToLower() + "&";
                                processedWithinElement = false;
                                break;
                        }
                        // There is nothing to add when the node was merged into an existing row or
                        // is not shown; transitionStr is then kept for the next row.
                        if (String.IsNullOrEmpty(dataStr))
                        {
                            continue;
                        }
                        // Element rows get their attributes and markers from sbatts. For other
                        // kinds sbatts is empty and the markers are already in dataStr.
                        localList.Items.Add(transitionStr + dataStr + Convert.ToString(sbatts));
                        loadBufferCount++;
                        transitionStr = string.Empty;
                    }
                    catch (XmlException e)
                    {
                        // A parse error ends the load: the temp file is deleted and 0 returned,
                        // with rows added so far left in the list.
                        Form1.errorTrace += e.Message;
                        if (xmlReader != null) { xmlReader.Close(); }
                        if (tmpStreamR != null) { tmpStreamR.Close(); }
                        if (System.IO.File.Exists(tempFile)) { System.IO.File.Delete(tempFile); }
                        return 0;
                    }
                    catch (OutOfMemoryException m)
                    {
                        if (xmlReader != null) { xmlReader.Close(); }
                        if (tmpStreamR != null) { tmpStreamR.Close(); }
                        if (System.IO.File.Exists(tempFile)) { System.IO.File.Delete(tempFile); }
                        MessageBox.Show(m.Message, "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return 0;
                    }
                    catch(System.ArgumentOutOfRangeException aor)
                    {
                        if (xmlReader != null) { xmlReader.Close(); }
                        if (tmpStreamR != null) { tmpStreamR.Close(); }
                        if (System.IO.File.Exists(tempFile)) { System.IO.File.Delete(tempFile); }
                        MessageBox.Show(aor.Message, "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // This case also deletes the file's .stb companion.
                        if (System.IO.File.Exists(Form1.xmlfile + ".stb")) { System.IO.File.Delete(Form1.xmlfile + ".stb"); }
                        return 0;
                    }
                    catch (Exception e)
                    {
                        // Other errors are only traced, and the loop goes on with the next node.
                        Form1.errorTrace = e.Message + System.Environment.NewLine + "LoadBufferFromSource line= " + lineNbr.ToString() + " " + dataStr;
                    }
                }
                // At end of file the outer loop ends too; otherwise stopCount was reached and the
                // loop condition ends it.
                if (xmlReader.EOF)
                {
                    break;
                }
            }
            if (tmpStreamR != null)
            {
                tmpStreamR.Close();
            }

            // remove missing tags added for segmentAttributes
            if (foundSegmentAttributes && !string.IsNullOrEmpty(Form1.storage[segment, Storage_begsw]))
            {
                segmentAttributes = Form1.storage[segment, Storage_begsw];
                splitArray = segmentAttributes.Split(">".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // Each '>'-separated piece of begsw, such as <a xx='missing', is compared with the
                // current first row, which would read <a xx='missing'>&v=... A match is removed,
                // so the added rows come off the top in order.
                for (int spltr = 0; spltr < splitArray.Length; spltr++)
                {
                    // A row holds the tag with its closing '>' and the row markers after it.
                    if (localList.Items[0].ToString().TrimStart().StartsWith(splitArray[spltr] + ">&v="))
                    {
                        localList.Items.RemoveAt(0);
                    }
                }
            }
            // remove missing end tags added to close the segment
            if (!string.IsNullOrEmpty(Form1.storage[segment, Storage_endsw]))
            {
                segmentAttributes = Form1.storage[segment, Storage_endsw];
                splitArray = segmentAttributes.Split(">".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                int i = localList.Items.Count - 1;
                // The end tags were written innermost first, so the last row holds the last one.
                for (int spltr = splitArray.Length - 1; spltr >= 0; spltr--)
                {
                    // Example: endsw "</b></a>" gives the pieces </b and </a. </a is checked
                    // against the last row and removed, then </b is checked against the new last
                    // row.
                    if (localList.Items[i].ToString().TrimStart().StartsWith(splitArray[spltr] + ">&v="))
                    {
                        localList.Items.RemoveAt(i);
                    }
                    i = localList.Items.Count - 1;
                }
            }
            // The reader is closed before the temp file it read is deleted.
            xmlReader.Close();

            try
            {
                // The temp file is deleted and a failure to delete is ignored; the next
                // CreateTempFile call overwrites it anyway.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            catch (Exception)
            {
            }
            // Returns the rows now in the list, including any that were there before the call.
            return localList.Items.Count;
        }

        #endregion LoadBufferFromSource
        #region LoadFromStub

        /// <summary>
        /// Restores Form1.storage, segmentCount and totalNodeCount from the .mta file CreateStub
        /// wrote. It returns false if the stub is missing; if the stub is stale or unreadable, it
        /// is deleted and false returned.
        /// </summary>
        public bool LoadFromStub(string xmlfile)
        {
            string MetaFile = xmlfile + ".mta";
            if (!File.Exists(MetaFile))
            {
                return false;
            }
            string dataString = string.Empty;
            string[] arr = null;
            bool success = true;
            int fileLen = 0;
            int ndx = 0;
            byte[] buff = null;
            FileStream fs = null;
            try
            {
                fs = new FileStream(MetaFile, FileMode.Open, FileAccess.Read);
                using (fs)
                {
                    // The whole stub is read at once. Its layout is
                    // path/filetime/length/totalNodeCount/segmentCount/date/seconds/, followed by
                    // one comma-separated row per storage row, each ending in '|'.
                    fileLen = (int)fs.Length;
                    buff = new byte[fileLen];
                    fs.Read(buff, 0, buff.Length);
                    fs.Close();
                    fs.Dispose();
                }
                int index = 0;
                // xmlfile name
                // The path may hold '/' itself, so this field is read by the path's own length;
                // every later field ends at the next '/'.
                index = System.Text.Encoding.UTF8.GetByteCount(xmlfile);
                dataString = System.Text.Encoding.UTF8.GetString(buff, ndx, index);
                // Skips the '/' that follows the path.
                ndx = index + 1;
                // The stored path must equal the current path exactly.
                if (dataString != xmlfile)
                {
                    File.Delete(MetaFile);
                    return false;
                }
                // last write time
                index = IndexOfSlash(buff, ndx);
                dataString = System.Text.Encoding.UTF8.GetString(buff, ndx, index - ndx);
                ndx = index + 1;
                // The XML file's current last write time, as FILETIME ticks, must equal the stored
                // text.
                long lng = new FileInfo(xmlfile).LastWriteTime.ToFileTime();
                if (string.Compare(lng.ToString(), dataString) != 0)
                {
                    var metaFileInfo= new FileInfo(MetaFile);
                    // On this path the read-only flag is cleared before the stub is deleted.
                    metaFileInfo.IsReadOnly = false;
                    File.Delete(MetaFile);
                    return false;
                }
                // file length
                index = IndexOfSlash(buff, ndx);
                dataString = System.Text.Encoding.UTF8.GetString(buff, ndx, index - ndx);
                ndx = index + 1;
                lng = new FileInfo(xmlfile).Length;
                // A different file length also rejects the stub.
                if (lng.ToString() != dataString)
                {
                    File.Delete(MetaFile);
                    return false;
                }
                // total records
                index = IndexOfSlash(buff, ndx);
                dataString = System.Text.Encoding.UTF8.GetString(buff, ndx, index - ndx);
                ndx = index + 1;
                Form1.totalNodeCount = Convert.ToInt32(dataString);
                // data rows
                index = IndexOfSlash(buff, ndx);
                dataString = System.Text.Encoding.UTF8.GetString(buff, ndx, index - ndx);
                ndx = index + 1;
                Form1.segmentCount = System.Convert.ToInt32(dataString);
                // Rows 0 to segmentCount, matching the rows CreateStub wrote.
                Form1.storage = new string[Form1.segmentCount + 1, Form1.Storage_Size];
                // last write date
                index = IndexOfSlash(buff, ndx);
                dataString = System.Text.Encoding.UTF8.GetString(buff, ndx, index - ndx);
                ndx = index + 1;
                // The stub's own last write date has to equal the date CreateStub recorded while
                // writing it.
                DateTime dt = new FileInfo(MetaFile).LastWriteTime;
                lng = dt.Date.ToBinary();
                if (lng.ToString() != dataString)
                {
                    File.Delete(MetaFile);
                    return false;
                }
                // last write TimeOfDay
                index = IndexOfSlash(buff, ndx);
                dataString = System.Text.Encoding.UTF8.GetString(buff, ndx, index - ndx);
                ndx = index + 1;
                // Accepts the stub when its last write time of day is at most 5 seconds after the
                // recorded seconds. Example: recorded 3600.2 with write time 3604.9 gives 4.7 and
                // is accepted; 3606.0 gives 5.8 and is rejected. A write time earlier than the
                // recorded value also passes.
                if (new FileInfo(MetaFile).LastWriteTime.TimeOfDay.TotalSeconds - System.Convert.ToDouble(dataString) > 5) //allow 5 secs leeway
                {
                    File.Delete(MetaFile);
                    return false;
                }
                int row = 0;
                while (ndx < fileLen)
                {
                    // Rows end at '|' (byte 124). A row that is empty or one character long ends
                    // the list.
                    index = IndexOf(buff, ndx, 124);
                    if (index == -1)
                    {
                        break;
                    }
                    dataString = System.Text.Encoding.UTF8.GetString(buff, ndx, index - ndx);
                    ndx = index + 1;
                    if (dataString == null || dataString == string.Empty || dataString.Length == 1)
                    {
                        break;
                    }
                    // Fields come in CreateStub's order: StartByte, EndElementCount, totalNodes,
                    // nodeChildCount, nodeCount, begsw, endsw, lineNbr. SegmentAtts is not
                    // restored.
                    arr = dataString.Split(",".ToCharArray(), StringSplitOptions.None);
                    Form1.storage[row, Storage_StartByte] = arr[0];
                    Form1.storage[row, Storage_EndElementCount] = arr[1];
                    Form1.storage[row, Storage_totalNodes] = arr[2];
                    Form1.storage[row, Storage_nodeChildCount] = arr[3];
                    Form1.storage[row, Storage_nodeCount] = arr[4];
                    Form1.storage[row, Storage_begsw] = arr[5];
                    Form1.storage[row, Storage_endsw] = arr[6];
                    Form1.storage[row, Storage_lineNbr] = arr[7];
                    Form1.storage[row, Storage_Separator] = ",";
                    row += 1;
                }
                Form1.sourceRead = true;
            }
            catch (IOException)
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                success = false;
            }
            catch (FormatException)
            {
                // FormatException comes from a field that is not a number,
                // IndexOutOfRangeException from a row with fewer than eight fields or from more
                // rows than segmentCount + 1, and ArgumentOutOfRangeException from a missing '/'
                // that makes GetString's count negative. Each of them marks the load as failed.
                fs.Close();
                fs.Dispose();
                success = false;
            }
            catch (System.IndexOutOfRangeException)
            {
                fs.Close();
                fs.Dispose();
                success = false;
            }
            catch (System.ArgumentOutOfRangeException)
            {
                fs.Close();
                fs.Dispose();
                success = false;
            }
            if (success == false)
            {
                // Any failure deletes the stub.
                if (File.Exists(MetaFile))
                {
                    File.Delete(MetaFile);
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the index of the first '&gt;' at or after start, or -1. When checkForEqual is
        /// set, it also records in the equalsBeforeGT field whether an '=' came before that
        /// '&gt;'. That field is read right afterwards by the end-tag scanners.
        /// </summary>
        private int IndexOfGT(byte[] bytes, int start, bool checkForEqual)
        {
            // Reset on every call, so the flag only describes the latest search.
            equalsBeforeGT = false;
            int index = -1;
            if (start < 0)
                return index;
            if (start >= bytes.Length)
                return index;
            for (int i = start; i < bytes.Length; i++)
            {
                if (bytes[i] == 62)
                {
                    index = i;
                    break;
                }
                if (checkForEqual && bytes[i] == '=')
                {
                    equalsBeforeGT = true;
                }
            }
            return index;
        }
        /// <summary>
        /// Index of the first '&lt;' (byte 60) at or after start, or -1 when start is out of range
        /// or none is found.
        /// </summary>
        internal static int IndexOfLT(byte[] bytes, int start)
        {
            int index = -1;
            if (start < 0)
                return index;
            if (start >= bytes.Length)
                return index;
            for (int i = start; i < bytes.Length; i++)
            {
                if (bytes[i] == 60)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }
        /// <summary>
        /// Index of the first '/' (byte 47) from start, used to cut the stub's fields; -1 when none
        /// remains.
        /// </summary>
        private int IndexOfSlash(byte[] bytes, int start)
        {
            int index = -1;
            if (start >= bytes.Length)
                return index;
            for (int i = start; i < bytes.Length; i++)
            {
                if (bytes[i] == 47)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }
        /// <summary>
        /// Index of the first byte equal to ch from start, or -1; LoadFromStub passes 124, the '|'
        /// that ends a row.
        /// </summary>
        private int IndexOf(byte[] bytes, int start, int ch)
        {
            int index = -1;
            if (start >= bytes.Length)
                return index;
            for (int i = start; i < bytes.Length; i++)
            {
                if (bytes[i] == ch)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }
        private bool QuotesBalanced(byte[] bytes, int ltPos, int gtPos, int offset)
        {
            // Declarations and processing instructions (<! and <?) count as balanced. Otherwise
            // the scan runs from just after '<', one byte further when offset is 1 for two-byte
            // text, up to gtPos.
            if (bytes[ltPos + 1] == '!' || bytes[ltPos + 1] == '?') return true;
            var aposParity = 0;
            var quotParity = 0;
            var quot = 0;
            // The first quote seen sets which kind is open. Two of that kind close it and clear
            // the other count, so quotes of the other kind inside a value do not matter. Example:
            // <a t='it"s'> opens ', meets one ", then the closing ' clears both counts, so the
            // result is true.
            for (int i = ltPos + 1 + offset; i < gtPos; i++)
            {
                if (bytes[i] == '\"')
                {
                    if (quot == 0) { quot = '\"'; }
                    quotParity++;
                    if (quotParity == 2)
                    {
                        quotParity = 0;
                        if (quot == '\"')
                        {
                            quot = 0;
                            aposParity = 0;
                        }
                    }

                }
                else if (bytes[i] == '\'')
                {
                    if (quot == 0) { quot = '\''; }
                    aposParity++;
                    if (aposParity == 2)
                    {
                        aposParity = 0;
                        if (quot == '\'')
                        {
                            quot = 0;
                            quotParity = 0;
                        }
                    }
                }
            }
            // Both counts at zero mean no value is left open, so the '>' at gtPos ends the tag.
            // For <a t="x>y">, the first '>' leaves one " open and the result is false.
            return quotParity == 0 && aposParity == 0;
        }
        /// <summary>
        /// Sets fs on the '&gt;' of the ']]&gt;' that ends the CDATA section whose '&lt;' is at
        /// ltPos in the block, reading further blocks into the same array as needed. bytes must
        /// hold the block that ends at fs's current position, and offset is the character width, 1
        /// or 2.
        /// </summary>
        internal static void SkipCdata(FileStream fs, byte[] bytes, int ltPos, int offset)
        {
            long fileLen = fs.Length;
            int index = 0;
            int start = ltPos;
            // end is the usable length of the block, and endPos the file position just after it.
            int end = bytes.Length;
            long endPos = fs.Position;
            var fnd = false;
            while (!fnd)
            {
                index = start;
                for (; index < end; index = index + offset)
                {
                    if (bytes[index] == ']')
                    {
                        // At least three characters must remain for "]]>" to be checked inside the
                        // buffer: two more steps of offset bytes after this one.
                        if ((end - index) > 2 * offset)
                        {
                            // A ']' that does not start "]]>" is passed one character at a time,
                            // so a run such as "]]]>" still ends the section.
                            if (bytes[index + offset] != ']' || bytes[index + 2 * offset] != '>') continue;
                            // Moves index onto the '>' and turns it into a file offset. Example: a
                            // 40,960-byte block that ends at offset 100,000, with '>' at index
                            // 500, gives 100,000 - 40,460 = 59,540, the offset of that '>'.
                            index = index + 2 * offset;
                            endPos = endPos - (end - index);
                            fs.Seek(endPos, SeekOrigin.Begin);
                            fnd = true;
                            break;
                        }
                        else
                        {
                            // Too close to the block end to test the following characters, so the
                            // stream is set back to this ']' and the block is reread from there,
                            // with those characters in view.
                            endPos = endPos - (end - index);
                            fs.Seek(endPos, SeekOrigin.Begin);
                            endPos = fs.Position;
                            start = 0;
                            break;
                        }

                    }
                }
                if (!fnd)
                {

                    // The last block may be short, so end shrinks to the bytes left; with none
                    // left the method returns without reaching ']]>'.
                    if ((fileLen - endPos) < end)
                    {
                        end = Convert.ToInt32(fileLen - endPos);
                    }
                    if (end <= 0) return;
                    // Reads the next block, to be searched from its start.
                    fs.Read(bytes, 0, end);
                    endPos = fs.Position;
                    start = 0;
                }

            }

        }

        #endregion LoadFromStub
        #region InitialLoadList
        /// <summary>
        /// InitialLoadList - Load the treeview list with the first segment of the xml file.
        /// this procedure is also the most reliable method to signal any error in the XmlFile.
        /// </summary>
        /// <param name="XmlFile">the file name with complete path</param>
        /// <param name="topList">the destination listbox for all xml nodes</param>
        /// <returns>the count of nodes loaded</returns>
        public int InitialLoadList(string XmlFile, ListBox topList)
        {
            return InitialLoadList_Body(XmlFile, topList);
        }
        /// <summary>
        /// Reads the first segment into localList. Each pass of the outer loop resets the counters,
        /// reopens locfs, takes the encoding and root name from a first reader, then reads nodes
        /// with a new reader until the split rule fires or the document ends. A large first segment
        /// lowers bufferSize and the pass runs once more with the list cleared; after that, the
        /// counts are handed to SegmentStartBytes.
        /// </summary>
        private int InitialLoadList_Body(string xmlfile, ListBox localList)
        {
            int begin = 0;
            int segmentBytes = 0;
            Stack nodeStack;
            string endtagstring = string.Empty;
            string textStr = string.Empty;
            bool processedWithinElement;
            string transitionStr;
            StringBuilder sbatts;
            string dataStr;
            string nodetype;
            int level = 0;
            long endst = 0;
            while (true)
            {
                // init member vars
                begin = 0;
                segmentBytes = 0;
                loadBufferCount = 0;
                // entityList is renewed with nbsp on each pass.
                entityList = new List<string>();
                entityList.Add("nbsp");
                nodeStack = new Stack();
                endtagstring = string.Empty;
                textStr = string.Empty;
                quoteChar = Form1.quoteChr;
                endTagCount = 0;
                elementCount = 0;
                endTagWithinElementCount = 0;
                totalElementCount = 0;
                nodeChildCount = 0;
                // Each pass opens its own stream; before a second pass, CloseSourceFile closes the
                // previous one.
                locfs = new FileStream(xmlfile, FileMode.Open, FileAccess.Read, FileShare.Read);
                nodeCount = 0;
                processedWithinElement = false;
                transitionStr = string.Empty;
                sbatts = new StringBuilder();
                dataStr = string.Empty;
                nodetype = string.Empty;
                level = 0;
                endst = 0;
                level1CloseCount = 0;
                level1OpenCount = 0;
                level1ErrorEndTagCount = -1;
                level1ErrorTag = string.Empty;

                // find encoding from the xml declaration or default to utf-8
                using (XmlTextReader rdr = new XmlTextReader(xmlfile) { ProhibitDtd = false, XmlResolver = null })
                {
                    // This first reader stops at the first element when rootNode is still empty;
                    // it is used only to learn the encoding and the root name.
                    try
                    {
                        while (rdr.Read())
                        {
                            if (rdr.NodeType == XmlNodeType.Element)
                            {
                                Form1.enc = rdr.Encoding;
                                if (Form1.enc == null)
                                {
                                    // When no encoding is reported, UTF-8 is assumed.
                                    Form1.enc = System.Text.Encoding.UTF8; // default
                                }
                                else if (Form1.enc.BodyName != "utf-8" & Form1.enc.BodyName != "utf-16" & Form1.enc.BodyName != "iso-8859-1" & !Form1.enc.BodyName.ToUpper().StartsWith("UNICODE"))
                                {
                                    // Only utf-8, utf-16, iso-8859-1 and BodyNames starting with
                                    // UNICODE, which include big-endian unicodeFFFE, are accepted.
                                    // The end-tag scanners work either on one-byte steps
                                    // (FindEndElementUTF8) or on two-byte steps
                                    // (FindEndElementUTF16).
                                    MessageBox.Show("utf-8, utf-16 and iso-8859-1 encoding only. This file is: " + Form1.enc.BodyName, "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                    locfs.Close();
                                    rdr.Close();
                                    return 0;
                                }
                                if (String.IsNullOrEmpty(Form1.rootNode))
                                {
                                    Form1.rootNode = rdr.Name; break;
                                }
                            }
                        }
                    }
                    catch (System.Xml.XmlException ex)
                    {
                        // A parse failure this early leaves storage as one row starting at byte 0
                        // with the failing line, and the exception is rethrown as fatal.
                        Form1.segmentCount = 0;
                        Form1.storage = new string[1, Form1.Storage_Size];
                        Form1.storage[0, Storage_StartByte] = "0";
                        Form1.storage[0, Storage_lineNbr] = Convert.ToString(rdr.LineNumber);
                        // A reader that produced no node and no encoding gets a message saying the
                        // file is not XML or its encoding cannot be found.
                        if (rdr.NodeType == XmlNodeType.None && rdr.Encoding == null)
                        {
                            // If reader fails immediately, the file is likely not an XML file or the encoding cannot be determined.
                            ex = new XmlException("File cannot be parsed with XmlReader because it is not an XML file"
                                + " or the encoding cannot be determined.", null, ex.LineNumber, ex.LinePosition);
                        }
                        rdr.Close(); locfs.Close(); locfs.Dispose();
                        throw ex;   // this XmlException is Fatal.
                    }
                    catch (System.Net.WebException wex)
                    {
                        rdr.Close(); locfs.Close(); locfs.Dispose();
                        // XmlTextReader also accepts URLs, so a network failure is shown and 0
                        // returned.
                        MessageBox.Show(wex.Message + System.Environment.NewLine + "Check remote connection and verify URL."); return 0;
                    }
                    finally
                    {
                        rdr.Close();
                    }
                }
                // DTDs are allowed but not resolved, whitespace is kept so indentation can prefix
                // rows, and characters are checked.
                XmlReaderSettings settings = new XmlReaderSettings();
                if (Form1.OptimizeParsing)
                {
                    settings.NameTable = new NoOpNameTable();
                }
                settings.ProhibitDtd = false;
                settings.XmlResolver = null;
                settings.IgnoreWhitespace = false;
                settings.CheckCharacters = true;
                reader = XmlReader.Create(xmlfile, settings);
                // Readers from XmlReader.Create provide line information, which gives each row its
                // &l= marker.
                linfo = (IXmlLineInfo)reader;

                int attributecounter = 0;
                sbSegmentAttributes.Append(";");
                string istr;
                int xd;
                while (!reader.EOF)      // read the first seg
                {
                    try
                    {
                        reader.Read();
                        // Whitespace collects in transitionStr and prefixes the next row.
                        if (reader.NodeType == XmlNodeType.Whitespace | reader.NodeType == XmlNodeType.SignificantWhitespace)
                        {
                            transitionStr += reader.Value; continue;
                        }
                        currentLineNumber = linfo.LineNumber;
                        IsEmptyElement = false;
                        dataStr = string.Empty;
                        sbatts.Length = 0;
                        istr = "'";
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    // elementCount leaves out the root, while every element counts
                                    // as a node.
                                    if (reader.Depth > 0) { elementCount++; }
                                    nodeCount++;
                                    totalElementCount++;
                                    nodetype = reader.NodeType.ToString();
                                    if (level == 1)
                                    {
                                        // At level 1 a child of the root starts. begin records the
                                        // row number it will take, and the split rule uses it to
                                        // allow a split bufferSize rows after it.
                                        nodeChildCount++; begin = loadBufferCount + 1;
                                    }
                                    if (reader.IsEmptyElement)
                                    {
                                        IsEmptyElement = true;
                                        elementIsOpen = false;
                                        endtagstring = " />";
                                        // Self-closing elements count with the end tags, because
                                        // the byte scanners also count '/>'.
                                        endTagWithinElementCount++;
                                    }
                                    else
                                    {
                                        elementIsOpen = true;
                                        endtagstring = ">";
                                        // Open elements below the root are stacked; an empty stack
                                        // means every such element has been closed.
                                        if (reader.Depth > 0) { nodeStack.Push(reader.Name); }
                                    }
                                    dataStr = "<" + reader.Name + (reader.HasAttributes ? " " : endtagstring);
                                    if (reader.HasAttributes)
                                    {
                                        reader.MoveToFirstAttribute();
                                        do
                                        {
                                            istr = reader.QuoteChar.ToString();
                                            sbatts.Append(reader.Name + "=" + istr);
                                            while (reader.ReadAttributeValue())
                                            {
                                                switch (reader.NodeType)
                                                {
                                                    case XmlNodeType.Text:
                                                        sbatts.Append(Form1.ContractEntities(reader.Value));
                                                        break;
                                                    case XmlNodeType.EntityReference:
                                                        sbatts.Append("&" + reader.Name + ";");
                                                        break;
                                                }
                                            }
                                            sbatts.Append(istr + " ");
                                        } while (reader.MoveToNextAttribute());
                                    }
                                    if (sbatts.Length > 0)
                                    {
                                        sbatts.Remove(sbatts.Length - 1, 1);
                                    }
                                    if (sbatts.Length > 0)
                                    {
                                        sbatts.Append(endtagstring);
                                    }
                                    // Kept without markers for error reports.
                                    lastElementRead = dataStr + sbatts.ToString();
                                    sbatts.Append("&v=" + Convert.ToString(level) + "&e=true&nodetype=" + nodetype + "&t=false&a=" + reader.HasAttributes.ToString().ToLower()
                                    + "&l=" + linfo.LineNumber.ToString() + "&");
                                    if (elementIsOpen)
                                    {
                                        level += 1;
                                    }
                                    processedWithinElement = false;
                                    // Running size of the rows in characters, compared with
                                    // 50,000,000 as a cap on the segment.
                                    segmentBytes += dataStr.Length + sbatts.Length;
                                    break;
                                }
                            case XmlNodeType.Text:
                                {
                                    // add "Text" to a new row or to a partially processed row if that is the last row added
                                    textStr = Form1.ContractEntities(reader.Value);
                                    segmentBytes += textStr.Length;
                                    // Text follows the same merge rules as in
                                    // LoadBufferFromSource. The last row is read here, so a row
                                    // must already exist.
                                    dataStr = localList.Items[localList.Items.Count - 1].ToString();
                                    if (dataStr.Contains("nodetype=Element") && dataStr.Contains("t=false") && !dataStr.Contains("/>&v="))
                                    {
                                        dataStr = dataStr.Insert(dataStr.IndexOf("&v="), textStr);
                                        dataStr = dataStr.Replace("t=false", "t=true");
                                        localList.Items.RemoveAt(localList.Items.Count - 1);
                                        loadBufferCount -= 1;
                                        processedWithinElement = true;
                                    }
                                    else if (dataStr.Contains("nodetype=Text") || processedWithinElement)
                                    {
                                        dataStr = dataStr.Insert(dataStr.IndexOf("&v="), textStr);
                                        localList.Items[localList.Items.Count - 1] = dataStr;
                                        dataStr = string.Empty;
                                    }
                                    else
                                    {
                                        dataStr = textStr + "&v=" + Convert.ToString(level) + "&e=true&nodetype=Text&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                        nodeCount += 1;
                                        totalElementCount += 1;
                                    }
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    // The stack is popped only when the end tag matches its top.
                                    if (reader.Depth > 0 && nodeStack.Count > 0 && (string)nodeStack.Peek() == reader.Name)
                                    {
                                        nodeStack.Pop();
                                    }
                                    // Every end tag counts, the root's included, and the level
                                    // falls so the end-tag row matches its start tag.
                                    endTagCount++;
                                    level--;
                                    xd = 0;
                                    if (processedWithinElement)
                                    {
                                        dataStr = localList.Items[localList.Items.Count - 1].ToString();
                                        dataStr = dataStr.Insert(dataStr.IndexOf("&v="), "</" + reader.Name + ">");
                                        dataStr = dataStr.Replace("t=false", "t=true");
                                        localList.Items.RemoveAt(localList.Items.Count - 1);
                                        loadBufferCount -= 1;
                                    }
                                    else
                                    {
                                        if (reader.Depth == 0) dataStr = reader.Name;
                                        if (dataStr.Contains("</") && !dataStr.Contains("/>")) dataStr = reader.Name;
                                        if (dataStr.Contains("nodetype=Element") && dataStr.Contains("t=false") && !dataStr.Contains("/>&v=") && reader.Depth > 0)
                                        {
                                            xd = dataStr.IndexOf(">&v=");
                                            if (xd > 0)
                                            {
                                                dataStr = dataStr.Insert(xd, "/");
                                                localList.Items.RemoveAt(localList.Items.Count - 1);
                                            }
                                        }
                                        else if (!dataStr.Contains("/>&v="))
                                        {
                                            nodeCount += 1;
                                            // An unmerged end tag becomes its own row at the
                                            // restored level.
                                            dataStr = "</" + reader.Name + ">&v=" + Convert.ToString(level) + "&e=true&nodetype=" + Convert.ToString(reader.NodeType) + "&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                        }
                                    }
                                    processedWithinElement = false;
                                    elementIsOpen = false;
                                    break;
                                }
                            case XmlNodeType.EntityReference:
                                {
                                    dataStr = localList.Items[localList.Items.Count - 1].ToString();
                                    if (dataStr.Contains("nodetype=Element") && !dataStr.Contains("/>&v="))
                                    {
                                        // Unlike LoadBufferFromSource, no space is put before an
                                        // entity reference merged here.
                                        dataStr = dataStr.Insert(dataStr.IndexOf("&v="), "&" + reader.Name + ";");
                                        processedWithinElement = true;
                                        localList.Items.RemoveAt(localList.Items.Count - 1);
                                        loadBufferCount -= 1;
                                    }
                                    else
                                    {
                                        textStr = "&" + reader.Name + ";";
                                        if (dataStr.Contains("nodetype=Text"))
                                        {
                                            dataStr = dataStr.Insert(dataStr.IndexOf("&v="), textStr);
                                            localList.Items[localList.Items.Count - 1] = dataStr;
                                            dataStr = string.Empty;
                                        }
                                        else
                                        {
                                            dataStr = textStr + "&v=" + Convert.ToString(level) + "&e=true&nodetype=Text&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                            nodeCount += 1;
                                            totalElementCount += 1;
                                        }
                                    }
                                }
                                break;
                            case XmlNodeType.CDATA:
                                {
                                    nodeCount += 1;
                                    totalElementCount += 1;
                                    dataStr = "<![CDATA[" + reader.Value + "]]>&v=" + Convert.ToString(level) + "&e=true&nodetype=" + Convert.ToString(reader.NodeType)
                                        + "&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                    processedWithinElement = false;
                                    segmentBytes += dataStr.Length;
                                    break;
                                }
                            case XmlNodeType.ProcessingInstruction:
                                {
                                    nodeCount += 1;
                                    totalElementCount += 1;
                                    dataStr = "<?" + reader.Name + " " + reader.Value + "?>&v=" + Convert.ToString(level) + "&e=true&nodetype=" + Convert.ToString(reader.NodeType)
                                        + "&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                    processedWithinElement = false;
                                    segmentBytes += dataStr.Length;
                                    break;
                                }
                            case XmlNodeType.Comment:
                                {
                                    nodeCount += 1;
                                    totalElementCount += 1;
                                    dataStr = "<!--" + reader.Value + "-->&v=" + Convert.ToString(level) + "&e=true&nodetype=" + Convert.ToString(reader.NodeType)
                                        + "&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                    processedWithinElement = false;
                                    segmentBytes += dataStr.Length;
                                    break;
                                }
                            case XmlNodeType.XmlDeclaration:
                                {
                                    nodeCount += 1;
                                    totalElementCount += 1;
                                    dataStr = "<?xml " + reader.Value +"?>&v=" + Convert.ToString(level) + "&e=true&nodetype=" + Convert.ToString(reader.NodeType)
                                        + "&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                    processedWithinElement = false;
                                    break;
                                }
                            case XmlNodeType.Entity:
                                // Entity and notation nodes are counted but make no row.
                                nodeCount += 1;
                                totalElementCount += 1;
                                break;
                            case XmlNodeType.Notation:
                                nodeCount += 1;
                                totalElementCount += 1;
                                break;
                            case XmlNodeType.DocumentType:
                                {
                                    nodeCount += 1;
                                    totalElementCount += 1;
                                    // FindDocType reads the declaration text from the raw bytes,
                                    // and the text is kept in Form1.dtdSubset for
                                    // LoadBufferFromSource. The call moves locfs, which is rewound
                                    // before the end-tag scan.
                                    dataStr = FindDocType(locfs, Form1.enc, endTagCount);
                                    Form1.dtdSubset = dataStr;
                                    dataStr = dataStr + "&v=" + Convert.ToString(level) + "&e=true&nodetype=" + reader.NodeType + "&t=false&a=false";
                                    processedWithinElement = false;
                                    break;
                                }
                        }
                    }
                    catch (System.Xml.XmlException ex)
                    {
                        // On a parse error, the work so far becomes a single storage row 0 with
                        // start byte 0, the failing line and the counts read. The offset of the
                        // last complete element is found by counting those end tags in the raw
                        // bytes, and the exception is then rethrown.
                        Form1.errorTrace = "Initial Load " + dataStr;
                        Form1.fatalXmlException = ex;
                        Form1.segmentCount = 0;      // no complete segment
                        Form1.storage = new string[1, Form1.Storage_Size];
                        Form1.storage[0, Storage_StartByte] = "0";
                        Form1.storage[0, Storage_lineNbr] = Convert.ToString(linfo.LineNumber);
                        Form1.storage[0, Storage_EndElementCount] = Convert.ToString(endTagCount + endTagWithinElementCount);
                        Form1.storage[0, Storage_nodeChildCount] = Convert.ToString(elementCount);
                        Form1.totalNodeCount = localList.Items.Count;
                        errorSegment = 0;
                        if (ex.Message.Contains("end tag of '" + Form1.rootNode + "'"))
                        {
                            IsRootEndtagInMsg = true;
                        }
                        if (endTagCount > 0 || endTagWithinElementCount > 0)
                        {
                            if (Form1.enc.BodyName == "utf-8" || Form1.enc.BodyName == "iso-8859-1")
                            {
                                errorByteOffset = FindEndElementUTF8(locfs, Form1.enc, endTagCount + endTagWithinElementCount);
                            }
                            else
                            {
                                errorByteOffset = FindEndElementUTF16(locfs, Form1.enc, endTagCount + endTagWithinElementCount);
                            }
                        }
                        reader.Close(); locfs.Close(); locfs.Dispose();
                        // When the level-1 counters show an unclosed level-1 element and the
                        // message names the root, row 0's EndElementCount is taken from those
                        // counters instead.
                        if (level1OpenCount > level1CloseCount && ex.Message.Contains("'" + Form1.rootNode + "'"))
                        {
                            if (level1ErrorEndTagCount >= 0)
                            {
                                Form1.storage[0, Storage_EndElementCount] = Convert.ToString(level1ErrorEndTagCount);
                                Form1.level1ErrorTag = level1ErrorTag;
                            }
                            else if (level1ErrorEndTagCount == -1 && level1OpenCount == 1 && ex.Message.Contains("'" + Form1.rootNode + "'"))
                            {
                                Form1.storage[0, Storage_EndElementCount] = "0";
                                Form1.level1ErrorTag = level1ErrorTag;
                            }
                            else
                            {
                                Form1.storage[0, Storage_EndElementCount] = Convert.ToString(endTagCount + endTagWithinElementCount);
                            }
                        }
                        else
                        {
                            Form1.storage[0, Storage_EndElementCount] = Convert.ToString(endTagCount + endTagWithinElementCount);
                        }
                        throw ex;
                    }
                    catch (System.OutOfMemoryException m)
                    {
                        // 10000 is the fallback when the memory counter cannot be read. The
                        // message lists the counts and up to 50 characters of the current value.
                        int ram = 10000;
                        try
                        {
                            perfCounter perf = new perfCounter();
                            ram = perf.Ram();
                        }
                        catch (Exception)
                        {   }
                        string s = m.Message + System.Environment.NewLine + nodeCount.ToString() + " nodes, " + elementCount.ToString() + " elements, "
                            + endTagCount.ToString() + " end elements, read, name= " + reader.Name + ", type= " + reader.NodeType.ToString() + " bufferCount= " + loadBufferCount.ToString() +
                             " RAM= " + ram.ToString() + " bufferDataSize= " + segmentBytes.ToString();
                        if (reader.HasValue)
                        {
                            string value = ", value= " + reader.Value.Substring(0, Math.Min(50, reader.Value.Length));
                            s = s + value;
                        }
                        reader.Close(); locfs.Close();
                        MessageBox.Show(s, "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return 0;
                    }
                    catch (Exception e)
                    {
                        // Any other error is shown with the counts and the line, and 0 returned.
                        Form1.errorTrace = "InitialLoad: " + linfo.LineNumber.ToString() + " " + dataStr;
                        MessageBox.Show(e.Message + System.Environment.NewLine + nodeCount.ToString() + " nodes, " + elementCount.ToString() + " elements, read.Current Node: " + reader.Name + ". Line " + linfo.LineNumber.ToString(), "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        reader.Close();
                        locfs.Close();
                        return 0;
                    }
                    if (!string.IsNullOrEmpty(dataStr))
                    {
                        localList.Items.Add(transitionStr + dataStr + sbatts.ToString());
                        loadBufferCount++;
                        transitionStr = string.Empty;
                        // A split needs more than bufferSize rows (or 50,000,000 characters). Then
                        // the segment ends at an end tag at depth 1, one that empties nodeStack,
                        // or one bufferSize rows after the last level-1 start. After five times
                        // bufferSize rows, any node other than an open start tag or text ends it
                        // too. Example: with bufferSize 1000 and begin 900, a deeper end tag at
                        // row 1500 waits, since 1500 - 900 < 1000.
                        if ((loadBufferCount > bufferSize || segmentBytes > 50000000) && ((reader.NodeType == endTagNodeType && (reader.Depth == 1 || nodeStack.Count == 0 || loadBufferCount - begin >= bufferSize || segmentBytes > 50000000))
                            || (loadBufferCount > bufferSize * 5 &&
                                (reader.NodeType != XmlNodeType.Element && reader.NodeType != XmlNodeType.Text || IsEmptyElement))))
                        {
                            break;      // out of while loop to figure out segment and end file
                        }
                        // Counts rows added in this pass; at twenty times bufferSize the read
                        // stops whatever the node is.
                        attributecounter++;
                        if (attributecounter > bufferSize * 20)
                        {
                            break;
                        }
                    }
                }           // end while

                // The whole document was read (end of file, or the root's end tag at depth 0). The
                // file is then a single segment, storage gets only row 0, and the row count is
                // returned.
                if (reader.EOF || (reader.Depth == 0 && reader.NodeType == endTagNodeType))
                {
                    reader.Close();
                    Form1.sourceRead = true;
                    Form1.segmentCount = 0;      // the whole file fits in one segment
                    Form1.storage = new string[Form1.segmentCount + 1, Form1.Storage_Size];
                    Form1.storage[0, Storage_totalNodes] = localList.Items.Count.ToString();
                    nodeCount = localList.Items.Count;
                    Form1.storage[0, Storage_lineNbr] = Convert.ToString(currentLineNumber);
                    Form1.storage[0, Storage_nodeChildCount] = Convert.ToString(elementCount);
                    Form1.storage[0, Storage_SegmentAtts] = sbSegmentAttributes.ToString();
                    Form1.storage[0, Storage_Separator] = ",";
                    Form1.xmlNodeCount = totalElementCount;
                    Form1.DEChildCount = nodeChildCount;
                    return nodeCount;
                }

                Form1.errorTrace = "InitialLoad line=" + linfo.LineNumber.ToString();
                // The scanners count from the stream's position, so it is rewound; FindDocType may
                // have moved it.
                locfs.Position = 0;
                // locate the byte offset where the next segment starts
                if (Form1.enc.BodyName == "utf-8" || Form1.enc.BodyName == "iso-8859-1")
                {
                    // endst becomes the byte offset just past the last end tag read, where segment
                    // 1 starts.
                    endst = FindEndElementUTF8(locfs, Form1.enc, endTagCount + endTagWithinElementCount);
                }
                else
                {
                    endst = FindEndElementUTF16(locfs, Form1.enc, endTagCount + endTagWithinElementCount);
                }
                // When fewer than 10,000 bytes remain past the scanner's last read position,
                // segmentPartition reads the rest into this list and the file stays one segment.
                if (locfs.Length - locfs.Position < 10000)
                {
                    segmentPartition(localList, level);
                    reader.Close();
                    Form1.sourceRead = true;
                    Form1.segmentCount = 0;      // the remainder is loaded into the first segment
                    Form1.storage = new string[Form1.segmentCount + 1, Form1.Storage_Size];
                    Form1.storage[0, Storage_totalNodes] = localList.Items.Count.ToString();
                    nodeCount = localList.Items.Count;
                    Form1.storage[0, Storage_lineNbr] = Convert.ToString(currentLineNumber);
                    Form1.storage[0, Storage_nodeChildCount] = Convert.ToString(elementCount);
                    Form1.storage[0, Storage_SegmentAtts] = sbSegmentAttributes.ToString();
                    Form1.storage[0, Storage_Separator] = ",";
                    Form1.xmlNodeCount = totalElementCount;
                    Form1.DEChildCount = nodeChildCount;
                    return nodeCount;
                }

                if (segmentBytes > 50000000)
                {
                    // A segment stopped by the 50,000,000-character cap fixes bufferSize at its
                    // row count for the later segments, and no second pass is made.
                    bufferSize = loadBufferCount;     //this is the count of nodes of the first segment
                    break;
                }
                // A large first segment lowers bufferSize: by 10 above 50,000,000 bytes, by 5
                // above 30,000,000 and by 2 above 20,000,000. Example: bufferSize 100,000 and
                // endst 35,000,000 give 20,000.
                if (endst > 50000000)
                {
                    bufferSize = bufferSize / 10;
                }
                else if (endst > 30000000)
                {
                    bufferSize = bufferSize / 5;
                }
                else if (endst > 20000000)
                {
                    bufferSize = bufferSize / 2;
                }
                // Stops after the second pass, or when no reduction applied.
                if (secondPassRun || bufferSize == Form1.bufferSize)
                {
                    break;
                }
                secondPassRun = true;                              // must iterate again with the smaller buffer size
                // Closes the reader and stream and clears the list and root name. The next pass
                // then starts from the file's beginning, and its first reader stops at the first
                // element.
                CloseSourceFile();
                localList.Items.Clear();
                Form1.rootNode = string.Empty;
            }
            // Hands the first segment's counts, row total, last line, next start byte and level to
            // SegmentStartBytes.
            nextElementCount = elementCount;
            nextEndTagCount = endTagCount + endTagWithinElementCount;
            nextNodeCount = localList.Items.Count;
            nodeCount = localList.Items.Count;
            nextLineCount = currentLineNumber;
            nextEndst = endst;
            nextLevel = level;
            return nodeCount;
        }
        /// <summary>
        /// Reads the rest of the file into the list after a first segment that nearly reaches EOF.
        /// It uses the shared reader and counters, and its rows have the same format as
        /// InitialLoadList. It goes on at the given level, where the first segment stopped.
        /// </summary>
        private int segmentPartition(ListBox local, int level)
        {
            string endtagstring = string.Empty;
            string textStr = string.Empty;
            bool processedWithinElement = false;
            string transitionStr = string.Empty;
            StringBuilder sbatts = new StringBuilder();
            string dataStr = string.Empty;
            string nodetype = string.Empty;
            string istr;
            int xd;
            // Reads to the end of the file with no split rule. It applies the same row rules as
            // InitialLoadList but without nodeStack, begin or the character cap, and rows added
            // here do not change loadBufferCount.
            while (!reader.EOF)      // read the rest of the file
            {
                try
                {
                    reader.Read();
                    if (reader.NodeType == XmlNodeType.Whitespace | reader.NodeType == XmlNodeType.SignificantWhitespace)
                    {
                        transitionStr += reader.Value; continue;
                    }
                    currentLineNumber = linfo.LineNumber;
                    IsEmptyElement = false;
                    dataStr = string.Empty;
                    sbatts.Length = 0;
                    istr = "'";
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                if (reader.Depth > 0) { elementCount++; }
                                nodeCount++;
                                totalElementCount++;
                                nodetype = reader.NodeType.ToString();
                                // Level-1 starts still count as root children.
                                if (level == 1) { nodeChildCount++; }
                                if (reader.IsEmptyElement)
                                {
                                    IsEmptyElement = true;
                                    elementIsOpen = false;
                                    endtagstring = " />";
                                    endTagWithinElementCount++;
                                }
                                else
                                {
                                    elementIsOpen = true;
                                    endtagstring = ">";
                                }
                                dataStr = "<" + reader.Name + (reader.HasAttributes ? " " : endtagstring);
                                if (reader.HasAttributes)
                                {
                                    reader.MoveToFirstAttribute();
                                    do
                                    {
                                        istr = reader.QuoteChar.ToString();
                                        sbatts.Append(reader.Name + "=" + istr);
                                        while (reader.ReadAttributeValue())
                                        {
                                            switch (reader.NodeType)
                                            {
                                                case XmlNodeType.Text:
                                                    sbatts.Append(Form1.ContractEntities(reader.Value));
                                                    break;
                                                case XmlNodeType.EntityReference:
                                                    sbatts.Append("&" + reader.Name + ";");
                                                    break;
                                            }
                                        }
                                        sbatts.Append(istr + " ");
                                    } while (reader.MoveToNextAttribute());
                                }
                                if (sbatts.Length > 0)
                                {
                                    sbatts.Remove(sbatts.Length - 1, 1);
                                }
                                if (sbatts.Length > 0)
                                {
                                    sbatts.Append(endtagstring);
                                }
                                lastElementRead = dataStr + sbatts.ToString();
                                sbatts.Append("&v=" + Convert.ToString(level) + "&e=true"
                                   + "&nodetype=" + nodetype + "&t=false&a=" + reader.HasAttributes.ToString().ToLower()
                                    + "&l=" + linfo.LineNumber.ToString() + "&");
                                if (elementIsOpen)
                                {
                                    level += 1;
                                }
                                processedWithinElement = false;
                                break;
                            }
                        case XmlNodeType.Text:
                            {
                                // add "Text" to a new row or to a partially processed row if that is the last row added
                                textStr = Form1.ContractEntities(reader.Value);
                                dataStr = local.Items[local.Items.Count - 1].ToString();
                                if (dataStr.Contains("nodetype=Element") && dataStr.Contains("t=false") && !dataStr.Contains("/>&v="))
                                {
                                    dataStr = dataStr.Insert(dataStr.IndexOf("&v="), textStr);
                                    dataStr = dataStr.Replace("t=false", "t=true");
                                    local.Items.RemoveAt(local.Items.Count - 1);
                                    loadBufferCount -= 1;
                                    processedWithinElement = true;
                                }
                                else if (dataStr.Contains("nodetype=Text") || processedWithinElement)
                                {
                                    dataStr = dataStr.Insert(dataStr.IndexOf("&v="), textStr);
                                    local.Items[local.Items.Count - 1] = dataStr;
                                    dataStr = string.Empty;
                                }
                                else
                                {
                                    dataStr = textStr + "&v=" + Convert.ToString(level) + "&e=true&nodetype=Text&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                    nodeCount += 1;
                                    totalElementCount += 1;
                                }
                                break;
                            }
                        case XmlNodeType.EndElement:
                            {
                                endTagCount++;
                                level--;
                                xd = 0;
                                if (processedWithinElement)
                                {
                                    dataStr = local.Items[local.Items.Count - 1].ToString();
                                    dataStr = dataStr.Insert(dataStr.IndexOf("&v="), "</" + reader.Name + ">");
                                    dataStr = dataStr.Replace("t=false", "t=true");
                                    local.Items.RemoveAt(local.Items.Count - 1);
                                    loadBufferCount -= 1;
                                }
                                else
                                {
                                    if (reader.Depth == 0) dataStr = reader.Name;
                                    if (dataStr.Contains("</") && !dataStr.Contains("/>")) dataStr = reader.Name;
                                    if (dataStr.Contains("nodetype=Element") && dataStr.Contains("t=false") && !dataStr.Contains("/>&v=") && reader.Depth > 0)
                                    {
                                        xd = dataStr.IndexOf(">&v=");
                                        if (xd > 0)
                                        {
                                            dataStr = dataStr.Insert(xd, "/");
                                            local.Items.RemoveAt(local.Items.Count - 1);
                                        }
                                    }
                                    else if (!dataStr.Contains("/>&v="))
                                    {
                                        nodeCount += 1;
                                        dataStr = "</" + reader.Name + ">&v=" + Convert.ToString(level) + "&e=true&nodetype=" + Convert.ToString(reader.NodeType) + "&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                    }
                                }
                                processedWithinElement = false;
                                elementIsOpen = false;
                                break;
                            }
                        case XmlNodeType.EntityReference:
                            {
                                dataStr = local.Items[local.Items.Count - 1].ToString();
                                if (dataStr.Contains("nodetype=Element") && !dataStr.Contains("/>&v="))
                                {
                                    dataStr = dataStr.Insert(dataStr.IndexOf("&v="), "&" + reader.Name + ";");
                                    processedWithinElement = true;
                                    local.Items.RemoveAt(local.Items.Count - 1);
                                    loadBufferCount -= 1;
                                }
                                else
                                {
                                    textStr = "&" + reader.Name + ";";
                                    if (dataStr.Contains("nodetype=Text"))
                                    {
                                        dataStr = dataStr.Insert(dataStr.IndexOf("&v="), textStr);
                                        local.Items[local.Items.Count - 1] = dataStr;
                                        dataStr = string.Empty;
                                    }
                                    else
                                    {
                                        dataStr = textStr + "&v=" + Convert.ToString(level) + "&e=true&nodetype=Text&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                        nodeCount += 1;
                                        totalElementCount += 1;
                                    }
                                }
                                break;
                            }
                        case XmlNodeType.CDATA:
                            {
                                nodeCount += 1;
                                totalElementCount += 1;
                                dataStr = "<![CDATA[" + reader.Value + "]]>&v=" + Convert.ToString(level) + "&e=true&nodetype=" + Convert.ToString(reader.NodeType)
                                    + "&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                processedWithinElement = false;
                                break;
                            }
                        case XmlNodeType.ProcessingInstruction:
                            {
                                nodeCount += 1;
                                totalElementCount += 1;
                                dataStr = "<?" + reader.Name + " " + reader.Value + "?>&v=" + Convert.ToString(level) + "&e=true&nodetype=" + Convert.ToString(reader.NodeType)
                                    + "&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                processedWithinElement = false;
                                break;
                            }
                        case XmlNodeType.Comment:
                            {
                                nodeCount += 1;
                                totalElementCount += 1;
                                dataStr = "<!--" + reader.Value + "-->&v=" + Convert.ToString(level) + "&e=true&nodetype=" + Convert.ToString(reader.NodeType)
                                    + "&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                processedWithinElement = false;
                                break;
                            }
                        case XmlNodeType.XmlDeclaration:
                            {
                                nodeCount += 1;
                                totalElementCount += 1;
                                dataStr = "<?xml " + reader.Value + "?>&v=" + Convert.ToString(level) + "&e=true&nodetype=" + Convert.ToString(reader.NodeType)
                                    + "&t=false&a=" + reader.HasAttributes.ToString().ToLower() + "&l=" + linfo.LineNumber.ToString() + "&";
                                processedWithinElement = false;
                                break;
                            }
                        case XmlNodeType.Entity:
                            nodeCount += 1;
                            totalElementCount += 1;
                            break;
                        case XmlNodeType.Notation:
                            nodeCount += 1;
                            totalElementCount += 1;
                            break;
                    }
                }
                catch (XmlException e)
                {
                    // A parse error is handled as in InitialLoadList: row 0 is rebuilt, the error
                    // offset is found and the exception is rethrown.
                    Form1.errorTrace = "Initial Load " + dataStr;
                    Form1.fatalXmlException = e;
                    Form1.segmentCount = 0;      // no complete segment
                    Form1.storage = new string[1, Form1.Storage_Size];
                    Form1.storage[0, Storage_StartByte] = "0";
                    Form1.storage[0, Storage_lineNbr] = Convert.ToString(linfo.LineNumber);
                    Form1.storage[0, Storage_EndElementCount] = Convert.ToString(endTagCount + endTagWithinElementCount);
                    Form1.storage[0, Storage_nodeChildCount] = Convert.ToString(elementCount);
                    Form1.totalNodeCount = local.Items.Count;
                    errorSegment = 0;
                    if (e.Message.Contains("end tag of '" + Form1.rootNode + "'"))
                    {
                        IsRootEndtagInMsg = true;
                    }
                    if (endTagCount > 0 || endTagWithinElementCount > 0)
                    {
                        if (Form1.enc.BodyName == "utf-8" || Form1.enc.BodyName == "iso-8859-1")
                        {
                            errorByteOffset = FindEndElementUTF8(locfs, Form1.enc, endTagCount + endTagWithinElementCount);
                        }
                        else
                        {
                            errorByteOffset = FindEndElementUTF16(locfs, Form1.enc, endTagCount + endTagWithinElementCount);
                        }
                    }
                    reader.Close(); locfs.Close(); locfs.Dispose();
                    if (level1OpenCount > level1CloseCount && e.Message.Contains("'" + Form1.rootNode + "'"))
                    {
                        if (level1ErrorEndTagCount >= 0)
                        {
                            Form1.storage[0, Storage_EndElementCount] = Convert.ToString(level1ErrorEndTagCount);
                            Form1.level1ErrorTag = level1ErrorTag;
                        }
                        else if (level1ErrorEndTagCount == -1 && level1OpenCount == 1 && e.Message.Contains("'" + Form1.rootNode + "'"))
                        {
                            Form1.storage[0, Storage_EndElementCount] = "0";
                            Form1.level1ErrorTag = level1ErrorTag;
                        }
                        else
                        {
                            Form1.storage[0, Storage_EndElementCount] = Convert.ToString(endTagCount + endTagWithinElementCount);
                        }
                    }
                    else
                    {
                        Form1.storage[0, Storage_EndElementCount] = Convert.ToString(endTagCount + endTagWithinElementCount);
                    }
                    throw e;
                }
                catch (System.OutOfMemoryException m)
                {
                    // Memory errors and other errors are shown with the counts, and 0 returned.
                    int ram = 10000;
                    try
                    {
                        perfCounter perf = new perfCounter();
                        ram = perf.Ram();
                    }
                    catch (Exception)
                    {   }
                    string s = m.Message + System.Environment.NewLine + nodeCount.ToString() + " nodes, " + elementCount.ToString() + " elements, "
                        + endTagCount.ToString() + " end elements, read, name= " + reader.Name + ", type= " + reader.NodeType.ToString() + " bufferCount= " + loadBufferCount.ToString() +
                         " RAM= " + ram.ToString();
                    if (reader.HasValue)
                    {
                        string value = ", value= " + reader.Value.Substring(0, Math.Min(50, reader.Value.Length));
                        s = s + value;
                    }
                    reader.Close(); locfs.Close();
                    MessageBox.Show(s, "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 0;
                }
                catch (Exception e)
                {
                    Form1.errorTrace = "InitialLoad: " + linfo.LineNumber.ToString() + " " + dataStr;
                    MessageBox.Show(e.Message + System.Environment.NewLine + nodeCount.ToString() + " nodes, " + elementCount.ToString() + " elements, read.Current Node: " + reader.Name + ". Line " + linfo.LineNumber.ToString(), "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    reader.Close();
                    locfs.Close();
                    return 0;
                }
                if (!string.IsNullOrEmpty(dataStr))
                {
                    local.Items.Add(transitionStr + dataStr + sbatts.ToString());
                    transitionStr = string.Empty;
                }
            }           // end while
            // The shared reader is not used again after this.
            reader.Close();
            return nodeCount;
        }
        #endregion InitialLoadList

        #region open source stream segment methods SegmentStartBytes

        /// <summary>
        /// SegmentStartBytes - read thru the file identifying the byte offsets of segment boundaries
        /// based upon the node counts per segment.
        /// </summary>
        /// <param name="enc"></param>
        /// <param name="xmlFile"></param>
        /// <returns></returns>
        public int SegmentStartBytes(Encoding enc, string xmlFile)
        {
            // Any exception closes locfs and reader, sets Form1.fatalError, stores the message as
            // an XmlException in Form1.fatalXmlException and returns 0.
            try
            {
                return SegmentStartBytes_Body(enc, xmlFile);
            }
            catch (System.Exception e)
            {
                locfs.Close();
                reader.Close();
                Form1.fatalError = true;
                System.Xml.XmlException ex = new XmlException(e.Message);
                Form1.fatalXmlException = ex;
                return 0;
            }
        }
        /// <summary>
        /// Continues from where InitialLoadList stopped. It reads one segment at a time with
        /// GetSegmentxmlNodeData and, after each, counts the same number of end tags in the raw
        /// bytes to get the next segment's start byte. Results go into Form1.storage, which is cut
        /// to the rows used at the end, and a stub is written when there is more than one segment.
        /// </summary>
        private int SegmentStartBytes_Body(Encoding xmlEncoding, string xmlFile)
        {
            int ram = 10000;
            perfCounter pc = null;
            // ram stays 10000 when the memory counter cannot be created or read.
            try { pc = new perfCounter(); pc.Ram(); ram = pc.Ram(); }
            catch (Exception) { }

            int depth = 0;
            // Row capacity depends on file size: up to 1,000,000,000 bytes gets 50,000 rows, up to
            // 5,000,000,000 gets 500,000, and larger files get 1,000,000. The table is cut to size
            // after the scan.
            if (locfs.Length <= 1000000000L)
            {
                Form1.storage = new string[50000, Form1.Storage_Size];    // storage is the index of the xmllist
            }
            else if (locfs.Length <= 5000000000L)
            {
                Form1.storage = new string[500000, Form1.Storage_Size];
            }
            else
            {
                Form1.storage = new string[1000000, Form1.Storage_Size];
            }
            // segment = 0, therefore 0 offset
            Form1.storage[0, Storage_StartByte] = "0";
            // Row 0 describes the first segment from InitialLoadList's counts.
            Form1.storage[0, Storage_EndElementCount] = System.Convert.ToString(nextEndTagCount);
            Form1.storage[0, Storage_lineNbr] = System.Convert.ToString(currentLineNumber);
            Form1.storage[0, Storage_totalNodes] = System.Convert.ToString(nextNodeCount);
            Form1.storage[0, Storage_nodeChildCount] = System.Convert.ToString(nextElementCount);
            Form1.storage[0, Storage_nodeCount] = "0";
            Form1.storage[0, Storage_SegmentAtts] = sbSegmentAttributes.ToString();
            Form1.storage[0, Storage_Separator] = ",";

            // always the 1st segment
            Form1.storage[1, Storage_StartByte] = System.Convert.ToString(nextEndst);
            // Row 1 starts where the first segment's end-tag count ended, at the level where
            // InitialLoadList stopped.
            Form1.storage[1, Storage_nodeCount] = System.Convert.ToString(nextLevel);

            long seek = 0;
            int loaded = nodeCount;    // where to start counting the next segment
            // The scanners count from locfs's position, so the stream is set to segment 1's first
            // byte.
            locfs.Seek(nextEndst, SeekOrigin.Begin);
            int prevSeg = 0;        // previous segment
            int segCount = 0;
            string[,] tmp = null;
            bool pathPromptShown = false;
            string value = string.Empty;

            System.Windows.Forms.DialogResult dlgr;
            while (!reader.EOF)
            {
                Form1.errorTrace = "SegmentStart: line= " + linfo.LineNumber.ToString() + " position= " + linfo.LinePosition.ToString();
                // Form1.killAsync cancels the scan between segments.
                if (Form1.killAsync)
                {
                    return 0;
                }
                segCount += 1;
                loaded = nodeCount;
                // Get the count of element nodes in the segment.
                try
                {
                    if (pc != null)
                    {
                        ram = pc.Ram();
                    }
                    // Below 100, the unit Ram returns and shown as MB in the message below, the
                    // scan is stopped with an OutOfMemoryException.
                    if (ram < 100)
                    {
                        Form1.fatalError = true;
                        CloseSourceFile();
                        throw new System.OutOfMemoryException("Low memory: try the Optimized Parsing option");
                    }
                    // Reads segment segCount through the shared reader; depth comes back as the
                    // depth of the last node read.
                    endTagCount = GetSegmentxmlNodeData(segCount, ref depth);
                    // Asked once, when path processing has collected more than 10,000 paths; No or
                    // Cancel stops the scan and sets killAsync.
                    if (Form1.ProcessXmlPaths && Form1.PathList.Count > 10000 && !pathPromptShown)
                    {
                        pathPromptShown = true;
                        dlgr = System.Windows.Forms.MessageBox.Show("Unique XML paths exceeds 10,000 which may significantly increase parsing time." + System.Environment.NewLine + "To prevented this, uncheck the Process XML paths option. Continue or Cancel?",
                            "", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Exclamation);
                        if (dlgr == System.Windows.Forms.DialogResult.No || dlgr == System.Windows.Forms.DialogResult.Cancel)
                        {
                            CloseSourceFile();
                            Form1.killAsync = true;
                            return 0;
                        }
                    }
                }
                catch (System.Xml.XmlException xe)
                {
                    // A parse error keeps the rows up to this segment, records the failing segment
                    // and the byte offset of its last complete element, and returns 0.
                    Form1.fatalError = true;    // no more EOF processing
                    Form1.fatalXmlException = xe;
                    if (xe.Message.Contains("end tag of '" + Form1.rootNode + "'"))
                    {
                        IsRootEndtagInMsg = true;
                    }
                    Form1.totalNodeCount = nodeCount;
                    Form1.storage[segCount, Storage_nodeChildCount] = System.Convert.ToString(elementCount);
                    Form1.storage[segCount, Storage_EndElementCount] = System.Convert.ToString(endTagCount + endTagWithinElementCount);
                    Form1.segmentCount = segCount;
                    tmp = new string[segCount + 1, Form1.Storage_Size];
                    // Array.Copy treats both rectangular arrays as one row-major sequence, so
                    // copying (segCount + 1) rows of Form1.Storage_Size elements keeps rows 0 to
                    // segCount.
                    Array.Copy(Form1.storage, tmp, ((segCount + 1) * Form1.Storage_Size));
                    Form1.storage = new string[segCount + 1, Form1.Storage_Size];
                    Array.Copy(tmp, Form1.storage, ((segCount + 1) * Form1.Storage_Size));
                    errorSegment = segCount;
                    // set the offset of the error
                    if (endTagCount > 0 || endTagWithinElementCount > 0)
                    {
                        if (Form1.enc.BodyName == "utf-8" || Form1.enc.BodyName == "iso-8859-1")
                        {
                            errorByteOffset = FindEndElementUTF8(locfs, Form1.enc, endTagCount + endTagWithinElementCount);
                        }
                        else
                        {
                            errorByteOffset = FindEndElementUTF16(locfs, Form1.enc, endTagCount + endTagWithinElementCount);
                        }
                    }
                    // Reader details are added to the trace only while the reader can still report
                    // them.
                    if (reader.ReadState != ReadState.Closed && reader.ReadState != ReadState.EndOfFile)
                    {
                        Form1.errorTrace =
                          xe.Message + System.Environment.NewLine
                            + nodeCount.ToString() + " nodes, " + elementCount.ToString() + " elements read; name= " + reader.Name + ", type= " + reader.NodeType.ToString();
                        if (reader.HasValue)
                        {
                            value = ", value= " + reader.Value.Substring(0, Math.Min(50, reader.Value.Length));
                            Form1.errorTrace += value;
                        }
                    }
                    CloseSourceFile();
                    return 0;
                }
                catch (System.OutOfMemoryException m)
                {
                    // Running out of memory ends the scan with a message giving the nodes read and
                    // ram.
                    Form1.fatalError = true;
                    CloseSourceFile();
                    throw new Exception(m.Message + System.Environment.NewLine + nodeCount.ToString() + " nodes read. RAM= " + ram.ToString() + " MB");
                }
                catch (Exception e)
                {
                    // Other errors are traced with reader details and rethrown with the node
                    // count.
                    if (reader.ReadState != ReadState.Closed && reader.ReadState != ReadState.EndOfFile)
                    {
                        Form1.errorTrace = e.Message + System.Environment.NewLine +
                          nodeCount.ToString() + " nodes, " + elementCount.ToString() + " elements, read, name= " + reader.Name + ", type= " + reader.NodeType.ToString();
                        if (reader.HasValue)
                        {
                            value = ", value= " + reader.Value.Substring(0, Math.Min(50, reader.Value.Length));
                            Form1.errorTrace += value;
                        }
                    }
                    Form1.fatalError = true;
                    CloseSourceFile();
                    throw new Exception(e.Message + System.Environment.NewLine +
                            nodeCount.ToString() + " nodes read.");
                }

                // A segment with no end tags that meets the end of the file is empty, so its row
                // is dropped.
                if (endTagCount == 0 && endTagWithinElementCount == 0)
                {
                    if (reader.EOF) { segCount--; }
                }
                else
                {
                    // Locate offset to next segment by counting end tags
                    try
                    {
                        // seek becomes the offset just past this segment's last counted end tag,
                        // which is the next segment's start byte.
                        if (Form1.enc.BodyName == "utf-8" || Form1.enc.BodyName == "iso-8859-1")
                        {
                            seek = FindEndElementUTF8(locfs, Form1.enc, (endTagCount + endTagWithinElementCount));
                        }
                        else
                        {
                            seek = FindEndElementUTF16(locfs, Form1.enc, (endTagCount + endTagWithinElementCount));
                        }
                    }
                    catch (System.Exception se)
                    {
                        Form1.fatalError = true;
                        Form1.errorTrace = Form1.errorTrace + " end elements= " + endTagCount.ToString();
                        reader.Close();
                        locfs.Close();
                        throw new Exception(se.Message);
                    }
                    // Record the segment counts
                    Form1.storage[segCount, Storage_totalNodes] = System.Convert.ToString(nodeCount - loaded);
                    // totalNodes is nodeCount's growth during this segment.
                    Form1.storage[segCount, Storage_EndElementCount] = System.Convert.ToString(endTagCount + endTagWithinElementCount);
                    Form1.storage[segCount, Storage_nodeChildCount] = System.Convert.ToString(elementCount);
                    Form1.storage[segCount, Storage_lineNbr] = System.Convert.ToString(currentLineNumber);
                    // Set start for the next segment
                    Form1.storage[segCount + 1, Storage_StartByte] = System.Convert.ToString(seek);
                    // The next row's start byte and starting depth are written now. If no further
                    // segment follows, that row is cut off by the final resize.
                    Form1.storage[segCount + 1, Storage_nodeCount] = System.Convert.ToString(depth);
                    Form1.storage[segCount, Storage_SegmentAtts] = sbSegmentAttributes.ToString();
                    Form1.storage[segCount, Storage_Separator] = ",";
                    if (locfs.CanSeek)
                    {
                        // The scanner leaves the stream at the end of its last block, so it is set
                        // back to the next start byte.
                        locfs.Seek(seek, SeekOrigin.Begin);
                    }
                    Form1.segmentCount = segCount;
                    Form1.totalNodeCount = nodeCount;
                }
            }
            // end while - EOF is reached - file has been read completely.
            prevSeg = segCount;
            // a small last segment is merged into the previous one
            if (endTagCount > 0)
            {
                // The last segment is folded into the one before when it has fewer than 10 end
                // tags and neither of the two has begsw or endsw tags, or when it holds a single
                // end tag and nothing else. Example: 3 end tags and 5 rows added to 1,000 end tags
                // and 2,000 rows give 1,003 and 2,005.
                int rs = 0;
                // & binds tighter than &&, which binds tighter than ||, so the first six
                // conditions group together against the last one.
                if (prevSeg > 1
                    && endTagCount < 10
                    && string.IsNullOrEmpty(Form1.storage[prevSeg, Storage_begsw])
                    & string.IsNullOrEmpty(Form1.storage[prevSeg, Storage_endsw])
                    & string.IsNullOrEmpty(Form1.storage[prevSeg - 1, Storage_begsw])
                    & string.IsNullOrEmpty(Form1.storage[prevSeg - 1, Storage_endsw])
                    ||
                    (endTagCount == 1 && elementCount == 0 && endTagWithinElementCount == 0))
                {
                    rs = Convert.ToInt32(Form1.storage[prevSeg - 1, Storage_EndElementCount]);
                    Form1.storage[prevSeg - 1, Storage_EndElementCount] = System.Convert.ToString(rs + endTagCount + endTagWithinElementCount);
                    rs = Convert.ToInt32(Form1.storage[prevSeg - 1, Storage_nodeChildCount]);
                    Form1.storage[prevSeg - 1, Storage_nodeChildCount] = System.Convert.ToString(rs + elementCount);
                    rs = Convert.ToInt32(Form1.storage[prevSeg - 1, Storage_totalNodes]);
                    Form1.storage[prevSeg - 1, Storage_totalNodes] = System.Convert.ToString(rs + (nodeCount - loaded));
                    Form1.storage[prevSeg - 1, Storage_SegmentAtts] = Form1.storage[prevSeg - 1, Storage_SegmentAtts].ToString() + sbSegmentAttributes.ToString();
                    Form1.storage[prevSeg - 1, Storage_lineNbr] = System.Convert.ToString(currentLineNumber);
                    // The folded row is blanked; the resize below cuts it off.
                    Form1.storage[prevSeg, Storage_EndElementCount] = "";
                    Form1.storage[prevSeg, Storage_StartByte] = "";
                    Form1.storage[prevSeg, Storage_nodeCount] = "";
                    Form1.storage[prevSeg, Storage_lineNbr] = "";
                    Form1.storage[prevSeg, Storage_SegmentAtts] = "";
                    Form1.storage[prevSeg, Storage_Separator] = ",";
                    prevSeg -= 1;
                }
                else
                {
                    // Otherwise the last row keeps its own counts.
                    Form1.storage[prevSeg, Storage_nodeChildCount] = System.Convert.ToString(elementCount);
                    Form1.storage[prevSeg, Storage_EndElementCount] = System.Convert.ToString(endTagCount + endTagWithinElementCount);
                    Form1.storage[prevSeg, Storage_totalNodes] = System.Convert.ToString(nodeCount - loaded);
                    Form1.storage[prevSeg, Storage_lineNbr] = Convert.ToString(currentLineNumber);
                    Form1.storage[prevSeg, Storage_SegmentAtts] = sbSegmentAttributes.ToString();
                    Form1.storage[prevSeg, Storage_Separator] = ",";
                }
            }

            // segmentCount is the last row index, so a one-segment result is 0.
            Form1.segmentCount = prevSeg;
            tmp = new string[prevSeg + 1, Form1.Storage_Size];
            // Same row-major copy as in the error path, keeping rows 0 to prevSeg.
            Array.Copy(Form1.storage, tmp, ((prevSeg + 1) * Form1.Storage_Size));
            Form1.storage = new string[prevSeg + 1, Form1.Storage_Size];
            Array.Copy(tmp, Form1.storage, ((prevSeg + 1) * Form1.Storage_Size));

            locfs.Close();
            locfs.Dispose();
            reader.Close();
            Form1.xmlNodeCount = totalElementCount;
            Form1.sourceRead = true;
            // A stub is written only for files of more than one segment.
            if (Form1.segmentCount > 0)
            {
                CreateStub(xmlFile);
            }
            Form1.DEChildCount = nodeChildCount;
            return nodeCount;
        }
        /// <summary>
        /// Reads one character code. For byteWidth 2 it reads two bytes and keeps the second, so
        /// callers must align the stream so that the byte holding the code comes second.
        /// </summary>
        private int ReadByteBE(int byteWidth, FileStream mfs)
        {
            int val = mfs.ReadByte();
            if (byteWidth == 2)
            {
                val = mfs.ReadByte();
            }
            return val;
        }
        /// <summary>
        /// GetSegmentxmlNodeData - reads the nodes of one segment and counts them.
        /// Start tags missing at the beginning of the segment are stored in storage[segment, Storage_begsw],
        /// end tags needed to close the segment in storage[segment, Storage_endsw].
        /// </summary>
        /// <param name="segmentIx">segment index</param>
        /// <param name="depth">the depth of the last node read</param>
        /// <returns>the count of end elements read</returns>
        private int GetSegmentxmlNodeData(int segmentIx, ref int depth)
        {
            int level1Nodes = 0;
            Stack startTagStack = new Stack();
            ArrayList endTagCollection = new ArrayList();
            string sbbeg = string.Empty;
            string sbend = string.Empty;
            // beg is the node total at the segment's start; the split rule and level1Nodes are
            // measured from it.
            int beg = nodeCount;
            endTagCount = 0;
            elementCount = 0;
            endTagWithinElementCount = 0;
            bool isOpenElement = false;
            bool awaitingText = false;
            bool textInElement = false;
            int readCount = 0;
            // Segment attributes restart as ";".
            sbSegmentAttributes.Length = 0;
            sbSegmentAttributes.Append(";");
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Whitespace)
                {
                    // depth tracks the last non-whitespace node. An end tag at depth d leaves the
                    // following sibling at depth d, so the value left at a split is the level
                    // where the next segment's rows begin.
                    depth = reader.Depth;
                    currentLineNumber = linfo.LineNumber;
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            lastElementRead = reader.Name;
                            if (depth == 1)
                            {
                                nodeChildCount++;
                                // Records the segment's node count at each level-1 start,
                                // counting this node, as the first segment's begin does. The
                                // split rule subtracts it.
                                level1Nodes = nodeCount - beg + 1;
                            }
                            elementCount++;
                            nodeCount++;
                            totalElementCount++;
                            // Open elements are stacked; any still on the stack at the split
                            // become the endsw tags.
                            if (!reader.IsEmptyElement)
                            {
                                isOpenElement = true;
                                awaitingText = true;
                                startTagStack.Push(reader.Name);
                            }
                            else
                            {
                                // Self-closing elements count with the end tags, as in the
                                // loaders.
                                isOpenElement = false;
                                awaitingText = false;
                                endTagWithinElementCount++;
                            }
                            textInElement = false;
                            break;
                        case XmlNodeType.Text:
                            // Text directly inside an open element, before any child, is merged
                            // into the element's row and adds no node; other text is a node of its
                            // own.
                            if (awaitingText && isOpenElement)
                            {
                                textInElement = true;
                            }
                            else
                            {
                                nodeCount++;
                                totalElementCount++;
                                textInElement = false;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (reader.Depth > 0)
                            {
                                // An end tag matching the top of the stack closes an element of
                                // this segment. Any other end tag below the root closes an element
                                // started in an earlier segment and is collected for begsw.
                                if (startTagStack.Count > 0 && (string)startTagStack.Peek() == reader.Name)
                                {
                                    startTagStack.Pop();
                                }
                                else
                                {
                                    endTagCollection.Add(reader.Name);
                                }
                            }
                            endTagCount++;
                            // An end tag adds a node unless it closes text merged into its start
                            // row or comes straight after its own start tag.
                            if (!textInElement)
                            {
                                if (!isOpenElement || isOpenElement && !awaitingText)
                                {
                                    nodeCount++;
                                }
                            }
                            textInElement = false;
                            isOpenElement = false;
                            awaitingText = false;
                            break;
                        case XmlNodeType.CDATA:
                        case XmlNodeType.Comment:
                        case XmlNodeType.ProcessingInstruction:
                        case XmlNodeType.XmlDeclaration:
                        case XmlNodeType.DocumentType:
                            nodeCount++;
                            totalElementCount++;
                            isOpenElement = false;
                            textInElement = false;
                            break;
                    }
                    // The same split rule as the first segment, with rows counted from beg and
                    // level1Nodes standing in for begin. Example: with bufferSize 1000 and
                    // level1Nodes 400, a deeper end tag at 1200 nodes does not split (1200 - 400 <
                    // 1000), but a depth-1 end tag does.
                    if (nodeCount - beg > bufferSize
                    && (reader.NodeType == endTagNodeType && (reader.Depth == 1 ||
                        startTagStack.Count == 0 || nodeCount - beg - level1Nodes >= bufferSize)
                        || (nodeCount - beg > bufferSize * 5 &&
                            (reader.NodeType != XmlNodeType.Element && reader.NodeType != XmlNodeType.Text || reader.IsEmptyElement))))
                    {
                        break;      // reached a normal buffer split
                    }
                    readCount++;
                }
            }
            string tag = string.Empty;
            if (endTagCollection.Count > 0)
            {
                // Collected end tags come innermost first, so reversing them gives the order in
                // which their start tags must open. Example: </b> then </a> gives <a
                // xx='missing'><b xx='missing'>.
                for (int i = endTagCollection.Count -1; i >= 0; i--)
                {
                    tag = "<" + (string)endTagCollection[i] + " xx='missing'>";
                    sbbeg += tag;
                }
                Form1.storage[segmentIx, Storage_begsw] = sbbeg;
            }
            tag = string.Empty;
            if (startTagStack.Count > 0)
            {
                // Popping the stack yields innermost first: with a and then b open, endsw is
                // </b></a>.
                int len = (startTagStack.Count);
                for (int i = 0; i < len; i++)
                {
                    tag = "</" + (string)startTagStack.Pop() + ">";
                    sbend += tag;
                }
                Form1.storage[segmentIx, Storage_endsw] = sbend;
            }
            return endTagCount;
        }


        #endregion SegmentStartBytes
        #region helper methods


        /// <summary>
        /// Closes the shared reader, if still open, and locfs; InitialLoadList calls it before a
        /// second pass.
        /// </summary>
        public void CloseSourceFile()
        {
            if (reader != null && reader.ReadState != ReadState.Closed)
            {
                reader.Close();
            }
            if (locfs != null)
            {
                locfs.Close();
                locfs.Dispose();
            }
        }
        /// <summary>
        /// Writes Form1.storage, together with the values LoadFromStub checks, to the .mta file
        /// beside the XML file, replacing any earlier one.
        /// </summary>
        public void CreateStub(string xmlfile)
        {
            StringBuilder sb = new StringBuilder();
            string MetaFile = xmlfile + ".mta";
            try
            {
                if (System.IO.File.Exists(MetaFile))
                {
                    System.IO.File.Delete(MetaFile);
                }
                // UTF-8 without a byte-order mark, so the stored path starts at byte 0, where
                // LoadFromStub reads it.
                using (System.IO.StreamWriter outfile = new System.IO.StreamWriter(MetaFile, false, new UTF8Encoding(false, false)))
                {
                    sb.Append(xmlfile + "/");
                    // The XML file's write time and length come first, then the totals, then
                    // today's date and the current seconds of the day, which LoadFromStub compares
                    // with the stub's own write time.
                    sb.Append(new System.IO.FileInfo(xmlfile).LastWriteTime.ToFileTime().ToString() + "/");
                    sb.Append(new System.IO.FileInfo(xmlfile).Length.ToString() + "/");
                    sb.Append(Form1.totalNodeCount.ToString() + "/");
                    sb.Append(Form1.segmentCount.ToString() + "/");
                    sb.Append(System.DateTime.Today.Date.ToBinary() + "/");
                    sb.Append(System.DateTime.Now.TimeOfDay.TotalSeconds.ToString() + "/");
                    int upper = Form1.storage.GetUpperBound(0);
                    for (int i = 0; i <= upper; i++)
                    {
                        // One row per storage row, with fields in the order LoadFromStub reads
                        // them, each row ending in ",|".
                        sb.Append(Form1.storage[i, Storage_StartByte] + ","
                            + Form1.storage[i, Storage_EndElementCount] + ","
                            + Form1.storage[i, Storage_totalNodes] + ","
                            + Form1.storage[i, Storage_nodeChildCount] + ","
                            + Form1.storage[i, Storage_nodeCount] + ","
                            + Form1.storage[i, Storage_begsw] + ","
                            + Form1.storage[i, Storage_endsw] + ","
                            + Form1.storage[i, Storage_lineNbr] + ",|");
                    }
                    outfile.Write(sb.ToString());
                    outfile.Close();
                }
            }
            catch (System.IO.IOException ioe)
            {
                // Only IO errors are caught and shown.
                System.Windows.Forms.MessageBox.Show("Error creating stub file: " + ioe.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Builds a standalone XML file for one segment from the bytes in [startByte, stopByte).
        /// Ahead of the segment bytes it writes the document element text (for any segment except
        /// the first) and the start tags of ancestors left open by earlier segments. After them it
        /// writes the end tags that close the segment and, unless this is the last segment, the
        /// root end tag. Every added piece is encoded the same way as the document, so
        /// XmlTextReader can parse the result. The file is always tempPath\taltenex.tmp, so each call
        /// overwrites the previous one.
        /// </summary>
        private string CreateTempFile(long startByte, long stopByte, FileStream mfs, int segment)
        {
            int len=0;
            Encoding localEnc = Form1.enc;
            char[] chars = null;
            byte[] beginBytes = null;
            byte[] endBytes = null;
            string bstr = string.Empty;

            // add the start tags missing at the beginning of the segment
            if (!string.IsNullOrEmpty(Form1.storage[segment, Storage_begsw]))
            {
                bstr = Form1.storage[segment, Storage_begsw];
                // Added tags must use the document's byte layout: big-endian UTF-16 goes through
                // BigEndianUnicode, other UTF-16 through Unicode (little-endian), and any other
                // encoding through the document encoding itself.
                len =  localEnc.GetByteCount(bstr.ToCharArray());
                beginBytes = new byte[len];
                chars = bstr.ToCharArray();
                if (localEnc.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
                {
                    Encoding.BigEndianUnicode.GetBytes(chars, 0, chars.Length, beginBytes, 0);
                }
                else if(localEnc.BodyName == "utf-16" || localEnc.BodyName.ToUpper().StartsWith("UNICODE"))
                {
                    Encoding.Unicode.GetBytes(chars, 0, chars.Length, beginBytes, 0);
                }
                else
                {
                    localEnc.GetBytes(chars, 0, chars.Length, beginBytes, 0);
                }
            }
            // add the end tags that close the segment
            if (!string.IsNullOrEmpty(Form1.storage[segment, Storage_endsw]))
            {
                bstr = Form1.storage[segment, Storage_endsw];
                len = localEnc.GetByteCount(bstr.ToCharArray());
                endBytes = new byte[len];
                chars = bstr.ToCharArray();
                if (localEnc.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
                {
                    Encoding.BigEndianUnicode.GetBytes(chars, 0, chars.Length, endBytes, 0);
                }
                else if (localEnc.BodyName == "utf-16" || localEnc.BodyName.ToUpper().StartsWith("UNICODE"))
                {
                    Encoding.Unicode.GetBytes(chars, 0, chars.Length, endBytes, 0);
                }
                else
                {
                    localEnc.GetBytes(chars, 0, chars.Length, endBytes, 0);
                }
            }

            byte[] bytes = new byte[0];
            // The text of Form1.docElemTreeNode is written ahead of any range that does not begin
            // at byte 0.
            bstr = Form1.docElemTreeNode.Text;
            len = localEnc.GetByteCount(bstr.ToCharArray());
            byte[] rootNodeBytes = new byte[len];
            chars = bstr.ToCharArray();
            if (localEnc.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
            {
                Encoding.BigEndianUnicode.GetBytes(chars, 0, chars.Length, rootNodeBytes, 0);
            }
            else if (localEnc.BodyName == "utf-16" || localEnc.BodyName.ToUpper().StartsWith("UNICODE"))
            {
                Encoding.Unicode.GetBytes(chars, 0, chars.Length, rootNodeBytes, 0);
            }
            else
            {
                localEnc.GetBytes(chars, 0, chars.Length, rootNodeBytes, 0);
            }

            // the root end tag
            bstr = "</" + Form1.rootNode + ">";
            // The root end tag, appended unless the range reaches the end of the file.
            len = localEnc.GetByteCount(bstr.ToCharArray());
            byte[] eofBytes = new byte[len];
            chars = bstr.ToCharArray();
            if (localEnc.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
            {
                Encoding.BigEndianUnicode.GetBytes(chars, 0, chars.Length, eofBytes, 0);
            }
            else if(localEnc.BodyName == "utf-16" || localEnc.BodyName.ToUpper().StartsWith("UNICODE"))
            {
                Encoding.Unicode.GetBytes(chars, 0, chars.Length, eofBytes, 0);
            }
            else
            {
                localEnc.GetBytes(chars, 0, chars.Length, eofBytes, 0);
            }
            string tempFile = tempPath + "\\taltenex.tmp";
            // Calculate length
            if (stopByte < mfs.Length && localEnc.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
            { stopByte++; }
            // Big-endian reads start one byte early (see LoadBufferFromSource), so the end moves
            // one byte too and the copied bytes stay paired as in the file. Example: 100 to 200,
            // read as 99 to 201, gives 102 bytes.
            int dlen = (int)(stopByte - startByte);

            bytes = new byte[dlen];
            // Reads from mfs's current position, which the caller set to startByte.
            mfs.Read(bytes, 0, dlen);

            using (FileStream fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
            {
                // After the first segment, a big-endian file gets the FE FF byte-order mark first
                // so that XmlTextReader detects big-endian order.
                if (Form1.currentSegment > 0 && localEnc.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
                {
                    fs.WriteByte(0xFE);
                    fs.WriteByte(0xFF);
                }
                // A range starting at byte 0 already holds the prolog and the root's start tag, so
                // the element text is added only for later ranges.
                if (startByte > 0)
                {
                    fs.Write(rootNodeBytes, 0, rootNodeBytes.Length);              // file begin bytes
                }
                if (beginBytes != null && beginBytes.Length > 0)
                {
                    fs.Write(beginBytes, 0, beginBytes.Length);
                }

                fs.Write(bytes, 0, dlen);
                if (endBytes != null && endBytes.Length > 0)
                {
                    fs.Write(endBytes, 0, endBytes.Length);
                }
                // The root end tag is needed only when the range stops before the end of the file.
                if (stopByte < mfs.Length)
                {
                    fs.Write(eofBytes, 0, eofBytes.Length);
                }
                fs.Close(); fs.Dispose();
            }
            System.Array.Clear(bytes, 0, bytes.Length);
            return tempFile;
        }
        /// <summary>
        /// Translate stated ranges into elements: IE: 2-5 becomes 2;3;4;5
        /// </summary>
        /// <param name="elm"></param>
        /// <returns></returns>
        private string ParseElementEndTags(string elm)
        {
            // The output starts with ';' and each item ends with ';'. Example: "2-5;7" gives
            // ";2;3;4;5;7;". A range whose end is below its start adds nothing, and a non-number
            // throws FormatException.
            StringBuilder sb = new StringBuilder();
            sb.Append(";");
            string[] arr = elm.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            int arrCount = arr.Length;
            int start = 0;
            int end = 0;
            string range = string.Empty;

            for (int i = 0; i < arrCount; i++)
            {
                range = arr[i];
                if (range.Contains("-"))
                {
                    start = Convert.ToInt32(range.Substring(0, range.IndexOf("-")));
                    end = Convert.ToInt32(range.Substring(range.IndexOf("-") + 1));
                    int j = end - start;
                    for (int k = 0; k <= j; k++)
                    {
                        sb.Append(start.ToString() + ";");
                        start++;
                    }
                }
                else
                {
                    sb.Append(range + ";");
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// FindDocType - returns the text of the DOCTYPE declaration read from the file
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="enc"></param>
        /// <param name="endTagCount"></param>
        /// <returns>the DOCTYPE declaration</returns>
        public string FindDocType(FileStream fs, Encoding enc, int endTagCount)
        {
            // Two-byte encodings read one character per two bytes with ReadByteBE.
            int byteWidth = 1;
            if (enc.BodyName == "utf-16" || enc.BodyName.ToUpper().StartsWith("UNICODE"))
            {
                byteWidth = 2;
            }
            string retStr = string.Empty;
            bool fnd = false;
            int bbeg = 0;
            int bang = 33;      // !
            int lt = 60;        // <
            int gt = 62;        // >
            int lbracket = 91;  // [
            int rbracket = 93;  // ]
            string keyword = "DOCTYPE";
            long flen = fs.Length;
            int fpos = 0;
            int b = 0;
            try
            {
                fs.Seek(0, SeekOrigin.Begin);
                // Finds the first '<' byte in the file.
                while (b != lt)
                {
                    b = fs.ReadByte();
                    if (b == lt)
                    {
                        // The stream is set back to that byte; for two-byte text it is set one
                        // byte earlier, so each ReadByteBE pair ends on the matched byte and later
                        // pairs stay in step. Example: '<' found at byte 3 gives pairs 2–3, 4–5
                        // and so on.
                        if (fpos == 0)
                        {
                            fs.Seek(0, SeekOrigin.Begin);
                        }
                        else if (byteWidth == 2)
                        {
                            fs.Seek(fpos - 1, SeekOrigin.Begin);
                        }
                        else
                        {
                            fs.Seek(fpos, SeekOrigin.Begin);
                        }
                        break;
                    }
                    fpos += 1;
                }
                // Looks for <!DOCTYPE, then reads to its '>', passing over an internal subset
                // between '[' and ']'. fpos counts bytes as they are read, so bbeg is the position
                // of the '<'.
                while (fpos < flen && !fnd)
                {
                    b = ReadByteBE(byteWidth, fs);
                    fpos += byteWidth;
                    if (b != lt)
                    {
                        continue;
                    }
                    bbeg = fpos - byteWidth;
                    b = ReadByteBE(byteWidth, fs); fpos += byteWidth;
                    if (b != bang)
                    {
                        continue;
                    }
                    int k = 0;
                    for (; k < keyword.Length; k++)
                    {
                        b = ReadByteBE(byteWidth, fs); fpos += byteWidth;
                        if (b != keyword[k])
                        {
                            break;
                        }
                    }
                    // A keyword mismatch resumes the search at the next '<'.
                    if (k < keyword.Length)
                    {
                        continue;
                    }
                    while (b != gt)
                    {
                        b = ReadByteBE(byteWidth, fs); fpos += byteWidth;
                        if (b == lbracket)   // internal subset
                        {
                            b = ReadByteBE(byteWidth, fs); fpos += byteWidth;
                            while (b != rbracket)
                            {
                                fpos += byteWidth; b = ReadByteBE(byteWidth, fs);
                            }
                            if (b == rbracket)
                            {
                                while (b != gt)
                                {
                                    fpos += byteWidth; b = ReadByteBE(byteWidth, fs);
                                }
                                if (b == gt)
                                {
                                    fnd = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (b == gt)
                    {
                        fnd = true;
                    }
                }
                if (fnd)
                {
                    // Copies the bytes from the '<' to just after the '>' and decodes them. For
                    // UNICODE BodyNames the read starts one byte earlier, at the first byte of the
                    // pair ReadByteBE matched.
                    byte[] arr = new byte[fpos - bbeg];
                    if (Form1.enc.BodyName.ToUpper().StartsWith("UNICODE"))
                    {
                        fs.Seek(bbeg - 1, SeekOrigin.Begin);
                        fs.Read(arr, 0, fpos - bbeg);
                    }
                    else
                    {
                        fs.Seek(bbeg, SeekOrigin.Begin);
                        fs.Read(arr, 0, fpos - bbeg);
                    }
                    retStr = enc.GetString(arr);
                }
            }
            catch (System.Exception se)
            {
                // Errors are rethrown with the positions reached.
                throw new Exception(se.Message + System.Environment.NewLine + "FindDocType: " + bbeg.ToString() + "," + fpos.ToString());
            }
            return retStr;
        }
        /// <summary>
        /// FindEndElementUTF16 counts end elements from the current file position of a 2-byte encoded file
        /// and returns the file offset following the last one counted
        /// </summary>
        /// <param name="fs"> file handle </param>
        /// <param name="enc"></param>
        /// <param name="stopCount">the count of end elements to skip</param>
        /// <returns>the position in the file of the next segment</returns>
        public long FindEndElementUTF16(FileStream fs, Encoding enc, int stopCount)
        {
            return FindEndElementUTF16_Body(fs, enc, stopCount);
        }
        /// <summary>
        /// Two-byte version of the end-tag scan. It uses the same block reading and state as
        /// FindEndElementUTF8_Body, with neighbouring characters bytestep (2) bytes apart and
        /// '&lt;', '&gt;' and '/' matched as single bytes. It returns the offset bytestep bytes
        /// past the '&gt;' of the stopCount-th end tag.
        /// </summary>
        private long FindEndElementUTF16_Body(FileStream fs, Encoding enc, int stopCount)
        {
            bool splitSelfClose = false;        // the previous buffer ended with '/' followed by '>'
            long flen = fs.Length;
            int bytestep = 2;
            int elementsRead = 0;
            int bufferLength = 40960;
            if (bufferLength > flen) { bufferLength = (int)flen; }

            arroffset = -1;
            arrended = -1;
            arrdashend = -1;
            scanPos = 0;
            readPos = 0;

            long bytepos = 0;
            byte[] handle = new byte[bufferLength];
            long cpos = fs.Position;
            try
            {
                while (cpos < flen && elementsRead < stopCount)
                {
                    if ((flen - cpos) < bufferLength)
                    {
                        bufferLength = Convert.ToInt32(flen - cpos);
                        handle = new byte[bufferLength];
                    }
                    if (bufferLength <= 0) { break; }
                    splitSelfClose = false;
                    // When the last block ended in '/', the next byte is peeked. A '>' there means
                    // a '/>' split between blocks, so a '>' at index 0 of the new block counts.
                    // The stream is set back after the peek.
                    if (handle[bufferLength - 1] == '/' && cpos < flen)
                    {
                        if (fs.ReadByte() == '>') { splitSelfClose = true; }
                        fs.Seek(-1, SeekOrigin.Current);
                    }
                    fs.Read(handle, 0, bufferLength);
                    cpos = fs.Position;
                    scanPos = 0;
                    while (elementsRead < stopCount)
                    {       // detect '<' then next '>' and count end elements
                        if (arroffset == -1)
                        {
                            arroffset = IndexOfLT(handle, scanPos);
                            if (arroffset < 0)
                            {
                                arrended = IndexOfGT(handle, scanPos, false);
                                if (arrended <= -1) { break; }      // out of while loop
                                if (arrended > 0 && handle[arrended - bytestep] == '/')
                                {
                                    arrdashend = arrended - bytestep;
                                    elementsRead += 1;
                                }
                                if (elementsRead == stopCount) { break; }
                                scanPos = arrended;
                                readPos = 0;
                                arroffset = -1;
                                arrended = -1;
                                arrdashend = -1;
                                break;
                            }
                            // A '<' too near the end to test the next character stays in arroffset
                            // for the next block.
                            if (arroffset >= handle.Length - bytestep) { break; }
                            if (handle[arroffset + bytestep] == '/')
                            {
                                arrdashend = arroffset + bytestep;
                                if (arrdashend < handle.Length - bytestep) { readPos = arrdashend; }
                                else
                                {
                                    readPos = handle.Length - bytestep;
                                }
                            }
                            else
                            {
                                // '<![' starts a CDATA section, which SkipCdata passes over whole.
                                // When '<!' ends the block, the next file byte is read to check
                                // for '['.
                                if ((bufferLength - arroffset) > (2 * bytestep) && handle[arroffset + bytestep] == '!'
                                    && handle[arroffset + 2 * bytestep] == '[' ||
                                    (bufferLength - arroffset) == 2 && handle[arroffset + bytestep] == '!' &&
                                    fs.ReadByte() == '[')
                                {
                                    SkipCdata(fs, handle, arroffset, bytestep);
                                    cpos = fs.Position;
                                    arroffset = -1;
                                    break;
                                }
                                arrended = IndexOfGT(handle, arroffset, true);
                                if (arrended > 0)
                                {
                                    if (handle[arrended - bytestep] == '/')
                                    {
                                        arrdashend = arrended - bytestep;
                                        elementsRead += 1;
                                    }
                                    if (elementsRead == stopCount) { break; }
                                    scanPos = arrended + bytestep;
                                    readPos = 0;
                                    if (handle[arrended - bytestep] == '/')
                                    {
                                        arroffset = -1;
                                        arrended = -1;
                                        arrdashend = -1;
                                        if (scanPos < bufferLength) { continue; }
                                        break;
                                    }
                                    if (!equalsBeforeGT || QuotesBalanced(handle, arroffset, arrended, 1))
                                    {
                                        arroffset = -1;
                                    }
                                    arrended = -1;
                                    arrdashend = -1;
                                    if (scanPos < bufferLength) { continue; }
                                    break;
                                }
                                // '>' not in this buffer: back up to the '<'
                                if (arroffset <= 0) { break; }
                                // Backs the stream up to the '<' so the next block starts with the
                                // unfinished tag.
                                fs.Seek(-(bufferLength - arroffset), SeekOrigin.Current);
                                cpos = fs.Position;
                                arroffset = -1;
                                break;
                            }
                        }
                        if (arrdashend == -1)
                        {
                            // A '/' on either of the new block's first two bytes, one per byte
                            // order, is taken as the slash after a '<' kept from the previous
                            // block.
                            if (handle[0] == '/')
                            { arrdashend = 0; }
                            else if (handle[1] == '/') { arrdashend = 1; }
                            else
                            {
                                if ((bufferLength - (arroffset + bytestep)) >= 2 && handle[arroffset + bytestep] == '!'
                                    && handle[arroffset + 2 * bytestep] == '[')
                                {
                                    SkipCdata(fs, handle, arroffset, bytestep);
                                    cpos = fs.Position;
                                    arroffset = -1;
                                    break;
                                }
                                arrended = IndexOfGT(handle, scanPos, false);
                                if (arrended > 0 || (arrended == 0 && splitSelfClose))
                                {
                                    if (arrended == 0 || handle[arrended - bytestep] == '/')
                                    {
                                        arrdashend = arrended - 1;
                                        elementsRead += 1;
                                    }
                                    if (elementsRead == stopCount) { break; }
                                    scanPos = arrended + bytestep;
                                    readPos = 0;
                                    arroffset = -1;
                                    arrended = -1;
                                    arrdashend = -1;
                                    if (scanPos < bufferLength) { continue; }
                                    break;
                                }
                                scanPos += bytestep;
                                if (arroffset >= 0 && arrended == -1) { break; }
                                arroffset = -1;
                                continue;
                            }
                        }
                        arrended = IndexOfGT(handle, readPos, false);
                        if (arrended < 0)
                        {
                            readPos = 0;
                            break;      // out of while after saving readPos
                        }
                        elementsRead += 1;
                        if (elementsRead == stopCount) { break; }
                        scanPos = arrended;
                        readPos = 0;
                        arroffset = -1;
                        arrended = -1;
                        arrdashend = -1;
                    }
                    if (elementsRead < stopCount)
                    {
                        bytepos = fs.Position;      // save end of last buffer read for possible end of segment
                    }
                }
            }
            catch (System.Exception e)
            {
                throw new Exception(e.Message + System.Environment.NewLine + "Reading position: " + bytepos.ToString() + " node: "
                + elementsRead.ToString());
            }
            if (elementsRead == stopCount)
            {
                // bytepos 0 means the count was reached in the first block, whose file offset is
                // the stream position less the block length.
                if (bytepos == 0) { bytepos = (fs.Position - bufferLength); }     // offset to file offset
                // Adding bytestep past the '>' byte gives the next character's first byte in
                // little-endian order. In big-endian order it lands one byte into that character,
                // which is why LoadBufferFromSource starts big-endian reads one byte earlier.
                bytepos = bytepos + arrended + bytestep;
            }
            return bytepos;
        }
        /// <summary>
        /// same as FindEndElementUTF16 for one-byte encodings
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="enc"></param>
        /// <param name="stopCount"></param>
        /// <returns>the position in the file of the next segment</returns>
        public long FindEndElementUTF8(FileStream fs, Encoding enc, int stopCount)
        {
            return FindEndElementUTF8_Body(fs, enc, stopCount);
        }
        /// <summary>
        /// Counts end tags from fs's current position, both '&lt;/' tags and self-closing '/&gt;',
        /// and returns the file offset just past the '&gt;' of the endTagCount-th one, or the end
        /// of the last block read when the file ends first. It reads 40,960-byte blocks and keeps
        /// tag state in the scanner fields so that a tag cut at a block edge is finished in the
        /// next block. CDATA is skipped, and QuotesBalanced keeps a '&gt;' inside an attribute
        /// value from ending a tag.
        /// </summary>
        private long FindEndElementUTF8_Body(FileStream fs, Encoding enc, int endTagCount)
        {
            bool splitSelfClose = false;        // the previous buffer ended with '/' followed by '>'
            long flen = fs.Length;
            int elementsRead = 0;
            int bufferLength = 40960;
            if (bufferLength > flen) { bufferLength = (int)flen; }

            arroffset = -1;
            arrended = -1;
            arrdashend = -1;
            scanPos = 0;
            readPos = 0;

            long bytepos = 0;
            byte[] handle = new byte[bufferLength];
            long cpos = fs.Position;
            try
            {
                while (cpos < flen && elementsRead < endTagCount)
                {
                    if ((flen - cpos) < bufferLength)
                    {
                        bufferLength = Convert.ToInt32(flen - cpos);
                        handle = new byte[bufferLength];
                    }
                    if (bufferLength <= 0) { break; }  // end of file
                    splitSelfClose = false;
                    // When the last block ended in '/', the next byte is peeked. A '>' there is a
                    // '/>' split across blocks, so a '>' at index 0 of the new block counts. The
                    // stream is set back after the peek.
                    if (handle[bufferLength - 1] == '/' && cpos < flen)
                    {
                        if (fs.ReadByte() == '>') { splitSelfClose = true; }
                        fs.Seek(-1, SeekOrigin.Current);
                    }
                    fs.Read(handle, 0, bufferLength);      // read one block into memory for analysis
                    cpos = fs.Position;
                    scanPos = 0;
                    while (elementsRead < endTagCount)
                    {       // seek '<' then '>' and count end elements
                        if (arroffset == -1)
                        {
                            arroffset = IndexOfLT(handle, scanPos);        // is there a < in the block read
                            if (arroffset < 0)
                            {
                                // No '<' is left in the block. A '>' after scanPos that follows
                                // '/' still counts, finishing a tag begun before scanPos; then the
                                // next block is read.
                                arrended = IndexOfGT(handle, scanPos, false);
                                if (arrended <= -1) { break; }      // out of while loop
                                if (arrended > 0 && handle[arrended - 1] == '/') // no < so was it <..../> or </>
                                {
                                    arrdashend = arrended - 1;
                                    elementsRead += 1;
                                }
                                if (elementsRead == endTagCount) { break; }     // already the correct number of nodes for this segment
                                scanPos = arrended;
                                readPos = 0;
                                arroffset = -1;
                                arrended = -1;
                                arrdashend = -1;
                                break;
                            }
                            // A '<' on the block's last byte stays in arroffset; in the next
                            // block, a leading '/' marks it as an end tag.
                            if (arroffset >= handle.Length - 1) { break; }
                            // '</' starts an end tag, and its '>' is sought from the '/' onward.
                            // If the block ends first, the state carries over and the next block's
                            // first '>' completes the tag.
                            if (handle[arroffset + 1] == '/')
                            {
                                arrdashend = arroffset + 1;
                                if (arrdashend < handle.Length - 1) { readPos = arrdashend; }
                                else
                                {
                                    readPos = handle.Length - 1;        // last byte in the buffer
                                }
                            }
                            else
                            {
                                // '<![' starts a CDATA section, which SkipCdata passes over whole,
                                // leaving the stream on its closing '>'. When '<!' ends the block,
                                // the next file byte is read to check for '['.
                                if ((bufferLength - arroffset) > 2 && handle[arroffset + 1] == '!'
                                    && handle[arroffset + 2] == '[' ||
                                    (bufferLength - arroffset) == 2 && handle[arroffset + 1] == '!' &&
                                    fs.ReadByte() == '[')
                                {
                                    SkipCdata(fs, handle, arroffset, 1);
                                    cpos = fs.Position;
                                    arroffset = -1;
                                    break;
                                }
                                // Passing true makes IndexOfGT set equalsBeforeGT when an '='
                                // appears before the '>', meaning the tag has attributes whose
                                // values might contain '>'.
                                arrended = IndexOfGT(handle, arroffset, true);
                                if (arrended > 0)
                                {
                                    // A '/' before the '>' makes this a self-closing element,
                                    // counted as an end.
                                    if (handle[arrended - 1] == '/')
                                    {
                                        arrdashend = arrended - 1;
                                        elementsRead += 1;
                                    }
                                    if (elementsRead == endTagCount) { break; }
                                    scanPos = arrended + 1;
                                    readPos = 0;
                                    if (handle[arrended - 1] == '/')
                                    {
                                        arroffset = -1;
                                        arrended = -1;
                                        arrdashend = -1;
                                        if (scanPos < bufferLength) { continue; }
                                        break;
                                    }
                                    // For a tag with attributes, QuotesBalanced checks that the
                                    // quotes are balanced. If they are not, the '>' found lies
                                    // inside an attribute value, and arroffset is kept so the same
                                    // tag is scanned again from scanPos.
                                    if (!equalsBeforeGT || QuotesBalanced(handle, arroffset, arrended, 0))
                                    {
                                        arroffset = -1;
                                    }
                                    arrended = -1;
                                    arrdashend = -1;
                                    if (scanPos < bufferLength) { continue; }
                                    break;
                                }
                                // '>' not in this buffer: back up to the '<'
                                if (arroffset <= 0) { break; }
                                // Backs up to the '<' so the next block begins with the unfinished
                                // tag. Example: a 40,960-byte block with '<' at index 40,900 backs
                                // up 60 bytes.
                                fs.Seek(-(bufferLength - arroffset), SeekOrigin.Current);
                                cpos = fs.Position;
                                arroffset = -1;
                                break;
                            }
                        }
                        // Reached when arroffset was kept, either by an unbalanced-quote tag or by
                        // a '<' at the block end. The next '>' from scanPos is then taken as that
                        // tag's end, counted when '/' precedes it or when it is the first byte
                        // after a split '/>'.
                        if (arrdashend == -1)
                        {
                            // A '/' at the start of the block is the slash after a '<' kept from
                            // the previous block.
                            if (handle[0] == '/')
                            { arrdashend = 0; }
                            else
                            {
                                if ((bufferLength - arroffset) >= 2 && handle[arroffset + 1] == '!'
                                    && handle[arroffset + 2] == '[')
                                {
                                    SkipCdata(fs, handle, arroffset, 1);
                                    cpos = fs.Position;
                                    arroffset = -1;
                                    break;
                                }
                                arrended = IndexOfGT(handle, scanPos, false);
                                if (arrended > 0 || (arrended == 0 && splitSelfClose))
                                {
                                    if (arrended == 0 || handle[arrended - 1] == '/')
                                    {
                                        arrdashend = arrended - 1;
                                        elementsRead += 1;
                                    }
                                    if (elementsRead == endTagCount) { break; }
                                    scanPos = arrended + 1;
                                    readPos = 0;
                                    arroffset = -1;
                                    arrended = -1;
                                    arrdashend = -1;
                                    if (scanPos < bufferLength) { continue; }
                                    break;
                                }
                                scanPos++;
                                // A kept '<' with no '>' after scanPos waits for the next block.
                                if (arroffset >= 0 && arrended == -1) { break; }
                                arroffset = -1;
                                continue;
                            }
                        }
                        // Finds the '>' that closes the end tag and counts it.
                        arrended = IndexOfGT(handle, readPos, false);
                        // The '>' is in the next block, so readPos returns to 0 and the search
                        // there starts at the block's beginning.
                        if (arrended < 0)
                        {
                            readPos = 0;
                            break;      // out of while after saving readPos
                        }
                        elementsRead += 1;
                        if (elementsRead == endTagCount) { break; }
                        scanPos = arrended;
                        readPos = 0;
                        arroffset = -1;
                        arrended = -1;
                        arrdashend = -1;
                    }
                    if (elementsRead < endTagCount)
                    {
                        bytepos = fs.Position;      // save end of last buffer read for possible end of segment
                    }
                }
            }
            catch (System.Exception e)
            {
                throw new Exception(e.Message + System.Environment.NewLine + "Reading position: " + bytepos.ToString() + " node: " + elementsRead.ToString());
            }
            // When the count is reached, bytepos is the file offset of the block's first byte plus
            // the index just past the '>'. That offset is the saved end of the previous block, or
            // the position less the block length for the first block. Example: a scan starting at
            // byte 5,000 that reaches the count at index 120 of its first block returns 5,121.
            if (elementsRead == endTagCount)
            {
                if (bytepos == 0) { bytepos = (fs.Position - bufferLength); }     // offset to file offset
                bytepos = bytepos + arrended + 1;
            }
            return bytepos;
        }

        #endregion
    } // end of class
}
