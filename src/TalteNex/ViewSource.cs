/*
 * Shows a large text or XML file in a read-only RichTextBox without loading the whole file.
 * SetForm opens one shared FileStream, finds the encoding from a byte-order mark or an
 * XmlTextReader, measures the font and cuts the file into WINDOWSIZE-byte segments. ReadPreamble
 * turns a segment number into a byte range, and ReadBytes keeps up to two neighbouring segments in
 * _visibleBytes, moving range edges to newline bytes through WindowCorrection and
 * MoveLimitForward. ReadSegment decodes a window of about _expectedwindowsize bytes from that
 * buffer into the text box, and leaves _visiblestartbyte and _lastSegmentStart ready for the next
 * call. Keys, the mouse wheel and the separate VScrollBar drive these reads, and _segmentlist must
 * be cleared before any jump to a segment that does not border the ones held.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace TalteNex
{
    public partial class ViewSource : Form
    {
        #region "Constant and variables"
        /// <summary>
        /// Direction codes passed to ReadSegment, ReadPreamble and ReadBytes; those methods test
        /// only for these two values.
        /// </summary>
        private const int readDirectionDown = 0;
        private const int readDirectionUp = 1;
        
        private string _originalText = string.Empty;
        /// <summary>
        /// Decides which decoder ReadSegment and ShowLastPage use, by its BodyName. It starts as
        /// Form1.enc, and SetForm replaces it when it finds a byte-order mark or an XML element
        /// that reports an encoding.
        /// </summary>
        private System.Text.Encoding _fileEncoding;
        private string _filename = string.Empty;
        /// <summary>
        /// Folder of the current file, used as the start folder of the Open dialog.
        /// </summary>
        private string _path = string.Empty;
        private string _currentEditStatus = string.Empty;
        /// <summary>
        /// Step in bytes between code units: 1 for UTF-8 and Latin-1, 2 for UTF-16. Newline scans
        /// step by it, and ReadPreamble uses it as the gap between one segment's nominal end and
        /// the next one's start.
        /// </summary>
        private int BYTEOFFSET = 1;
        private long _errorLineOffset;
        private long[,] _visiblesegments;
        /// <summary>
        /// Segment numbers whose bytes are in _visibleBytes, kept in file order. It holds at most
        /// two entries, and an empty list makes ReadBytes start a fresh buffer.
        /// </summary>
        private List<int> _segmentlist;
        /// <summary>
        /// Index in _visibleBytes where the second held run begins. When only one run is held, it
        /// is where that run began after the last append or prepend.
        /// </summary>
        private int _startoflastrun;
        /// <summary>
        /// Segment most recently requested through ReadPreamble. WindowCorrection and
        /// MoveLimitForward compare it with 0 and LASTSEGMENT.
        /// </summary>
        private int _currentsegment;
        /// <summary>
        /// File offset just past the last byte in _visibleBytes, so _lastsegmentend -
        /// _visibleBytes.Length is the file offset of the buffer's first byte. VScrollBarValue and
        /// the up reads rely on this.
        /// </summary>
        private long _lastsegmentend;
        /// <summary>
        /// Length of the byte-order mark found by SetForm: 2 for UTF-16, 3 for UTF-8, 0 when none.
        /// It is skipped only when a window starts at the file start.
        /// </summary>
        private int _computeencodingbom;
        /// <summary>
        /// Nominal segment size in bytes: 1,000,000 times BYTEOFFSET, or the file length when the
        /// file is smaller.
        /// </summary>
        private long WINDOWSIZE;
        /// <summary>
        /// Index of the final segment, which always reads to the end of the file and so takes any
        /// remainder. For example, a 2,500,000-byte UTF-8 file gives 1, and segment 1 runs from
        /// 1,000,001 to 2,500,000 before newline adjustment.
        /// </summary>
        private int LASTSEGMENT;
        /// <summary>
        /// Buffer index where the text now in the text box begins. ReadSegment's up branch and the
        /// scroll-bar mapping use it.
        /// </summary>
        private int _lastSegmentStart;
        /// <summary>
        /// Byte count of the window being decoded, not an index. MoveStartBack and MoveLimitForward
        /// change it as they move the window edges to newlines.
        /// </summary>
        private int _expectedsegmentend;
        /// <summary>
        /// Target number of bytes per shown window: 200,000, or the whole file when it fits in one
        /// segment.
        /// </summary>
        private int _expectedwindowsize;
        private int _res;
        /// <summary>
        /// Text-box rows and columns that fit, from the measured line height and character width.
        /// Resize refreshes both values.
        /// </summary>
        private int _linesinwindow;
        private int _displaycolumns;
        private int _lineheight;
        private int _charwidth;
        /// <summary>
        /// Pixel Y found in SetForm; ReadSegment divides it by _linesinwindow to get a row height
        /// in pixels.
        /// </summary>
        private int _wintop;
        /// <summary>
        /// Buffer index where the next downward window starts. After ReadSegment it sits just past
        /// the decoded bytes, and the scroll-bar handlers move it back or set it directly before
        /// calling ReadSegment.
        /// </summary>
        private int _visiblestartbyte;
        /// <summary>
        /// Buffer index just past the shown bytes. ReadSegment's scroll-bar path decodes the bytes
        /// from _visiblestartbyte up to this index as carried-over text.
        /// </summary>
        private int _visibleendbyte;
        /// <summary>
        /// Extra divisor for scroll-bar values; SetForm sets it to 100 for files over
        /// 10,000,000,000 bytes, and every conversion between bar values and offsets multiplies or
        /// divides by it.
        /// </summary>
        private int _xaxismod = 1;
        private int _caretlinetop;
        private long _filelength;
        /// <summary>
        /// Caret index seen at the last downward attempt. With _stopscrolling it makes the first
        /// keypress at the bottom only record the caret, so the next keypress loads.
        /// </summary>
        private int lastposition;
        /// <summary>
        /// Set by downward reads and checked by the keyboard up path, so that the first press at
        /// the top is absorbed and the next one loads.
        /// </summary>
        private bool _scrollIsAtEnd = true;
        private bool _stopscrolling = true;
        private bool _atEndOfFile;
        private bool _txtIsDirty;
        private byte[] _visibleBytes = new byte[0];
        private int _defaultcharwidth = 7;
        /// <summary>
        /// Static, so every ViewSource instance shares this one stream. It is closed in Dispose,
        /// FormClosing and Exit, and before another file is opened.
        /// </summary>
        internal static FileStream fs;
        #endregion //constants and variables

        #region "Load and close form processing, sizing"
        public ViewSource()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Takes the path of the file to show; the path is opened on Load by SetForm.
        /// Form1.textSearchPosition is copied into _errorLineOffset and then reset to 0.
        /// </summary>
        internal ViewSource(string _xmlfile)
        {
            InitializeComponent();

            _filename = _xmlfile;
            // Overrides the designer setting of false so the text box's keyboard shortcuts work,
            // while ReadOnly keeps the text from being edited.
            this.txtSourceText.ShortcutsEnabled = true;
            this.txtSourceText.ReadOnly = true;

            this.Text = "XML Source Viewer";
            _fileEncoding = Form1.enc;

            _errorLineOffset = Form1.textSearchPosition;
            Form1.textSearchPosition = 0;
        }
        /// <summary>
        /// Also closes the shared stream. FormClosing or Exit may already have closed it, and
        /// closing a FileStream a second time has no effect.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        private bool TextIsDirty
        {
            get
            {
                return (this._txtIsDirty);
            }
            set { this._txtIsDirty = value; }
        }
        /// <summary>
        /// Measuring two spaces and subtracting one space removes TextRenderer's fixed padding. For
        /// example, 20 px minus 13 px gives 7 px per character, which holds for every character in
        /// the monospaced font SetForm sets.
        /// </summary>
        private int CalcCharWidth()
        {
            Font f = this.txtSourceText.Font;

            //calculate the width of one character
            return (TextRenderer.MeasureText("  ", f) - TextRenderer.MeasureText(" ", f)).Width;

        }
        /// <summary>
        /// Keyboard paths into ReadSegment. keepCurrent and byDirectiveCommands are both false, so
        /// ReadSegment's caret guards apply.
        /// </summary>
        private void ScrollUp()
        {
            ReadSegment(readDirectionUp, false, false);
        }
        private void ScrollDown()
        {
            ReadSegment(readDirectionDown, false, false);
        }
        /// <summary>
        /// Maps a segment number to a file byte range and loads it through ReadBytes. Segment n
        /// starts at n*WINDOWSIZE + n*BYTEOFFSET; for UTF-8 with WINDOWSIZE 1,000,000, segment 2
        /// spans 2,000,002 to 3,000,002 before newline adjustment. Going down, the last segment
        /// runs to the end of the file instead.
        /// </summary>
        private int ReadPreamble(int type, int segment, int readdirection)
        {
            // A segment that is already held returns 0 with no read and leaves _currentsegment as
            // it was.
            if (_segmentlist.Contains(segment))
            {
                return 0;
            }

            long offset = 0;
          long limit = 0;

            if (readdirection == readDirectionDown)
            {
                if (segment > 0)
                {
                    offset = segment * WINDOWSIZE + BYTEOFFSET * segment;
                }
                else
                {
                    offset = 0;
                }

                if (segment == LASTSEGMENT)
                {
                    limit = fs.Length;
                }
                else
                {
                    limit = offset + WINDOWSIZE;
                }
            }
            else if (readdirection == readDirectionUp)
            {
                // Going up, every segment, the last included, gets a WINDOWSIZE-long range.
                if (segment > 0)
                {
                    offset = segment * WINDOWSIZE + BYTEOFFSET * segment;
                    limit = offset + WINDOWSIZE;
                }
                else /* ie. segment == 0 */
                {
                    offset = 0;
                    limit = WINDOWSIZE;
                }
            }

            // Must be set before ReadBytes, because WindowCorrection and MoveLimitForward read
            // _currentsegment to decide whether to adjust the range.
            _currentsegment = segment;
            // ReadBytes uses this offset only when nothing is held. Otherwise the start comes from
            // _lastsegmentend, and the passed limit is kept only for the first downward append.
            return ReadBytes(offset, limit, readdirection);

        }

        /// <summary>
        /// Holds at most two segments in _visibleBytes. _segmentlist records which segments are
        /// held, and _startoflastrun is where the second one begins in the buffer. A third read
        /// drops the segment at the far end from the direction of travel.
        /// </summary>
        private int ReadBytes(long offset, long limit, int readdirection)
        {
            int bytecount = 0;
            int checkpoint = 0;
            byte[] aByte = new byte[0];

            // First load: the range is widened to whole lines. The last segment only moves its
            // start back, segment 0 only moves its end forward, and a middle segment does both. In
            // a one-segment file the LASTSEGMENT test is met first, and WindowCorrection returns 0
            // for segment 0, so the whole file is read unchanged.
            if (_segmentlist.Count == 0)
            {
                if (_currentsegment == LASTSEGMENT)
                {
                    offset -= WindowCorrection(offset, limit);
                }
                else if (_currentsegment == 0)
                {
                    limit += MoveLimitForward(offset, limit);
                }
                else
                {
                    checkpoint = WindowCorrection(offset, limit);
                    if (checkpoint > 0)
                    {
                        offset -= checkpoint;
                    }
                    checkpoint = MoveLimitForward(offset, limit);
                    if (checkpoint > 0)
                        limit += checkpoint;
                }

                // Fresh buffer of exactly the adjusted range. _lastsegmentend records where it
                // ends in the file, and later appends start there.
                bytecount = (int)(limit - offset);
                _visibleBytes = new byte[bytecount];
                fs.Seek(offset, SeekOrigin.Begin);
                fs.Read(_visibleBytes, 0, _visibleBytes.Length);
                _segmentlist.Add(_currentsegment);
                _lastsegmentend = limit;

            }
            else if (_segmentlist.Count == 1)
            {
                // Appends the next range right after the held bytes. It starts at _lastsegmentend,
                // not at ReadPreamble's offset, so nothing is skipped or repeated. For example,
                // segment 0 read to 1,000,040 and segment 1 requested as 1,000,001..2,000,001
                // gives an append from 1,000,040 to 2,000,001 plus the newline step.
                if (readdirection == readDirectionDown)
                {
                    offset = _lastsegmentend;
                    limit += MoveLimitForward(offset, limit);
                    _startoflastrun = _visibleBytes.Length;
                    aByte = new byte[_visibleBytes.Length];
                    _visibleBytes.CopyTo(aByte, 0);
                    bytecount = (int)(_visibleBytes.Length + (limit - offset));
                    _visibleBytes = new byte[bytecount];
                    Array.Copy(aByte, _visibleBytes, aByte.Length);
                    fs.Seek(offset, SeekOrigin.Begin);
                    fs.Read(_visibleBytes, aByte.Length, (int)(limit - offset));
                    _segmentlist.Add(_currentsegment);
                    _lastsegmentend = limit;
                }
                else if (readdirection == readDirectionUp)
                {
                    // The new range ends at the file offset of the buffer's first byte and starts
                    // WINDOWSIZE bytes earlier. The start is clamped at 0, or else moved back to
                    // just after a newline.
                    limit = (_lastsegmentend - _visibleBytes.Length);
                    offset = (_lastsegmentend - _visibleBytes.Length - WINDOWSIZE);
                    if (offset < 0)
                        offset = 0;
                    else if (offset > 0)
                        offset -= WindowCorrection(offset, limit);
                    // When reading upward, the new bytes go in front. _startoflastrun then marks
                    // where the bytes that were already held begin.
                    _startoflastrun = (int)(limit - offset);

                    aByte = new byte[_visibleBytes.Length];
                    _visibleBytes.CopyTo(aByte, 0);
                    bytecount = (int)(_visibleBytes.Length + (limit - offset));
                    _visibleBytes = new byte[bytecount];
                    fs.Seek(offset, SeekOrigin.Begin);
                    fs.Read(_visibleBytes, 0, (int)(limit - offset));
                    // The held bytes go behind the new ones. _lastsegmentend keeps its value,
                    // because offset plus the new length equals the old end.
                    Array.Copy(aByte, 0, _visibleBytes, (int)(limit - offset), aByte.Length);
                    _segmentlist.Insert(0, _currentsegment);
                    _lastsegmentend = offset + _visibleBytes.Length;
                }

            }
            else if (_segmentlist.Count == 2)
            {
                // Drops the first held run, keeps the bytes from _startoflastrun on, and appends
                // the next range from _lastsegmentend. The limit is recomputed here: the file end
                // for the last segment, otherwise one WINDOWSIZE further.
                if (readdirection == readDirectionDown)
                {
                    offset = _lastsegmentend;
                    limit = (_currentsegment == LASTSEGMENT) ? fs.Length : offset + WINDOWSIZE;
                    limit += MoveLimitForward(offset, limit);

                    aByte = new byte[_visibleBytes.Length - _startoflastrun];
                    Array.Copy(_visibleBytes, _startoflastrun, aByte, 0, _visibleBytes.Length - _startoflastrun);
                    _visibleBytes = new byte[aByte.Length + (int)(limit - offset)];
                    Array.Copy(aByte, _visibleBytes, aByte.Length);
                    fs.Seek(offset, SeekOrigin.Begin);
                    fs.Read(_visibleBytes, aByte.Length, (int)(limit - offset));
                    // Shifts the view start by the dropped length so it still names the same file
                    // byte. A start at or before the join is left as it was.
                    if (_visiblestartbyte - _startoflastrun > 0)
                        _visiblestartbyte -= _startoflastrun;

                    if ((BYTEOFFSET == 2) && ((_visiblestartbyte % 2) > 1))
                        _visiblestartbyte--;

                    _segmentlist.RemoveAt(0);
                    _segmentlist.Add(_currentsegment);
                    // The kept bytes are now the first run, so the join moves to their length.
                    _startoflastrun = aByte.Length;
                    _lastsegmentend = limit;
                }
                else if (readdirection == readDirectionUp)
                {
                    // Keeps only the first held segment, the bytes before _startoflastrun, and
                    // prepends the previous range in front of it.
                    aByte = new byte[_startoflastrun];
                    Array.Copy(_visibleBytes, 0, aByte, 0, _startoflastrun);
                    // Same range as the one-segment upward case: the WINDOWSIZE bytes before the
                    // buffer's first file byte, aligned to a line start.
                    limit = (_lastsegmentend - _visibleBytes.Length);
                    offset = (_lastsegmentend - _visibleBytes.Length - WINDOWSIZE);
                    if (offset < 0)
                        offset = 0;
                    else if (offset > 0)
                        offset -= WindowCorrection(offset, limit);

                    _visibleBytes = new byte[aByte.Length + (int)(limit - offset)];
                    fs.Seek(offset, SeekOrigin.Begin);
                    fs.Read(_visibleBytes, 0, (int)(limit - offset));
                    Array.Copy(aByte, 0, _visibleBytes, (int)(limit - offset), aByte.Length);
                    // The last segment number comes off the end and the new one goes in front,
                    // which keeps the list in file order.
                    _segmentlist.RemoveAt(_segmentlist.Count - 1);
                    _segmentlist.Insert(0, _currentsegment);
                    // The buffer now ends where the old second run began in the file: the new
                    // range's limit plus the kept first run.
                    _lastsegmentend = offset + _visibleBytes.Length;
                    _startoflastrun = (int)(limit - offset);
                }
            }
            // Callers treat a length above 0 as a successful load.
            return _visibleBytes.Length;

        }

        /// <summary>
        /// cursorCommand readDirectionDown pages forward and readDirectionUp pages back.
        /// keepCurrent skips the first-press guard when moving forward. byDirectiveCommands marks a
        /// scroll-bar action instead of a caret-driven one. _visiblestartbyte is left pointing just
        /// past the text that was shown.
        /// </summary>
        private void ReadSegment(int cursorCommand, bool keepCurrent, bool byDirectiveCommands)
        {
            _atEndOfFile = false;
            int byteCount = 0;
            string s = string.Empty;
            int res = -1;
            int count = 0;
            int bom = 0;

            // Also covers UTF-16 found through the XmlTextReader path in SetForm, which leaves
            // BYTEOFFSET at 1.
            if (_fileEncoding.BodyName == "utf-16" || _fileEncoding.BodyName.ToUpper().StartsWith("UNICODE"))
            {
                BYTEOFFSET = 2;
            }

            if (cursorCommand == readDirectionDown)
            {
                _scrollIsAtEnd = true;
                if (!byDirectiveCommands)
                {
                    // One-based line of the caret and the number of characters after it. The caret
                    // is already at its new place, since this runs from KeyUp.
                    count = txtSourceText.GetLineFromCharIndex(txtSourceText.SelectionStart) + 1;
                    res = CharsAfterCaret();
                    // A keyboard move loads nothing while a window of lines still follows the
                    // caret's line or any character follows the caret.
                    if ((txtSourceText.Lines.Length - count >= _linesinwindow) || (res > 0))
                    {
                        return;
                    }

                    // First-press guard: the first arrival at the bottom only records the caret
                    // and clears _stopscrolling, and a later press loads. CharsAfterCaret also
                    // clears _stopscrolling when nothing follows the caret, which lets that same
                    // press load.
                    if (!keepCurrent)
                    {
                        if (txtSourceText.Lines.Length - count < _linesinwindow
                            && txtSourceText.SelectionStart != lastposition && _stopscrolling)
                        {
                            _stopscrolling = false;
                            lastposition = txtSourceText.SelectionStart;
                            return;
                        }
                    }
                }
                // Reaching this line means a load will happen, so the guard is set again for the
                // next window.
                lastposition = txtSourceText.SelectionStart;
                _stopscrolling = true;

                //store the last line of txtSourceText
                if (!byDirectiveCommands)
                {
                    // The last line of the current text is kept in s and placed before the new
                    // text, so it shows again at the top. This happens only when the caret is not
                    // on that last line.
                    if (txtSourceText.Lines.Length > 0 && txtSourceText.Lines.Length - count > 0)
                    {
                        s = txtSourceText.Lines[txtSourceText.Lines.Length - 1];
                    }
                }
                else
                {
                    //keep last line of current buffer
                    if (byDirectiveCommands && _visiblestartbyte < _visibleendbyte &&
                            _visiblestartbyte > (_visibleBytes.Length - _linesinwindow * _displaycolumns))
                    {
                        MoveStartBack(_computeencodingbom);
                        try
                        {
                            // The decoder is chosen from BYTEOFFSET and the big-endian name; a
                            // decoding exception leaves s empty.
                            if (BYTEOFFSET == 1)
                                s = System.Text.Encoding.UTF8.GetString(_visibleBytes,
                                     _visiblestartbyte, _visibleendbyte - _visiblestartbyte);
                            else if (_fileEncoding.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
                                s = System.Text.Encoding.BigEndianUnicode.GetString(_visibleBytes,
                                     _visiblestartbyte, _visibleendbyte - _visiblestartbyte);
                            else
                                s = System.Text.Encoding.Unicode.GetString(_visibleBytes,
                                     _visiblestartbyte, _visibleendbyte - _visiblestartbyte);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                int sLength = s.Length;
                if (sLength < 0)
                    sLength = 0;
                // Byte count to decode: the window size less the carried-over characters, in
                // bytes, capped by what the buffer holds after the start. For example, UTF-8 with
                // window 200,000, an 80-character s and 150,000 bytes left: 199,920 capped to
                // 150,000.
                _expectedsegmentend = (_expectedwindowsize - sLength) * BYTEOFFSET;
                _expectedsegmentend = Math.Min(_visibleBytes.Length - _visiblestartbyte, _expectedsegmentend);
                if (_expectedsegmentend < 0)
                    _expectedsegmentend = 0;

                // Loads the next segment when nothing is left, when fewer bytes remain than wanted
                // before the last segment, or when less than a screenful would show. In the last
                // segment no read happens and the short window is shown as it is.
                if ((_expectedsegmentend == 0) ||
                    ((_visibleBytes.Length - _visiblestartbyte < _expectedsegmentend) && _currentsegment < LASTSEGMENT) ||
                    (_expectedsegmentend < _linesinwindow * _displaycolumns))
                {
                    if (_currentsegment < LASTSEGMENT)
                    {
                        // Appends the next segment. With two segments already held, ReadBytes also
                        // drops the first one and shifts _visiblestartbyte to match.
                        ReadPreamble(_currentsegment, _currentsegment + 1, readDirectionDown);
                        // The byte count is set again after the append. For example, a
                        // 2,000,000-byte buffer and a 200,000 window give min(200,000, 1,800,000)
                        // = 200,000.
                        _expectedsegmentend = Math.Min(_expectedwindowsize, _visibleBytes.Length - _expectedwindowsize);
                        // Moves the start back by the characters on the old bottom row, in bytes,
                        // so that row shows again at the top.
                        _visiblestartbyte -= CharsOnBottomRow() * BYTEOFFSET;
                    }
                }

                // The BOM is skipped only where the view starts at the beginning of the file. Its
                // length is taken off here because it is added to the start offset when decoding.
                bom = (_visiblestartbyte <= 0 && _lastsegmentend == _visibleBytes.Length) ? _computeencodingbom : 0;
                _expectedsegmentend -= bom;
                txtSourceText.Clear();

                //position compensation, new lines and returns
                MoveStartBack(_computeencodingbom);
                byteCount = MoveLimitForward(bom);
                if (byteCount > 0 && (_visiblestartbyte + _expectedsegmentend + byteCount) < _visibleBytes.Length)
                    _expectedsegmentend += byteCount;
                //end of position compensation

                if (_visiblestartbyte < 0)
                    _visiblestartbyte = 0;
                if ((_visiblestartbyte + bom) > _visibleBytes.Length)
                    _visiblestartbyte = _visibleBytes.Length - (bom + _expectedsegmentend);

                // unicodeFFFE selects big-endian UTF-16, utf-16 or any other UNICODE name selects
                // little-endian, and anything else UTF-8. The big-endian test must come first
                // because its name also starts with UNICODE.
                if (_fileEncoding.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
                    txtSourceText.Text = s + System.Text.Encoding.BigEndianUnicode.GetString(_visibleBytes, _visiblestartbyte + bom, _expectedsegmentend);
                else if (_fileEncoding.BodyName == "utf-16" || _fileEncoding.BodyName.ToUpper().StartsWith("UNICODE"))
                    txtSourceText.Text = s + System.Text.Encoding.Unicode.GetString(_visibleBytes, _visiblestartbyte + bom, _expectedsegmentend);
                else
                    txtSourceText.Text = s + System.Text.Encoding.UTF8.GetString(_visibleBytes, _visiblestartbyte + bom, _expectedsegmentend);
                // Where this window began in the buffer. The up branch reads the previous window
                // back from here, and the scroll-bar mapping adds it to the buffer's file offset.
                _lastSegmentStart = _visiblestartbyte;
                // Both indexes end up just past the decoded bytes, where the next downward read
                // begins.
                _visibleendbyte = _visiblestartbyte + bom + _expectedsegmentend;
                // End of file means the window reaches the buffer end, less the BOM length, while
                // the last segment is held.
                if ((_visibleendbyte >= (_visibleBytes.Length - _computeencodingbom) && _currentsegment == LASTSEGMENT))
                    _atEndOfFile = true;
                _visiblestartbyte += bom + _expectedsegmentend;
                txtSourceText.SelectionStart = 0;
                txtSourceText.SelectionLength = 0;

            }
            else if (cursorCommand == readDirectionUp)
            {
                // Nothing lies above: the first segment is current and the window already starts
                // at buffer index 0.
                if ((_currentsegment == 0) && (_lastSegmentStart == 0))
                {
                    return;
                }
                _stopscrolling = true;
                // res counts the characters above the top of the view, measured from the third row
                // for scroll-bar calls; count is the zero-based line of the caret.
                res = CharsAboveTop(byDirectiveCommands);
                count = txtSourceText.GetLineFromCharIndex(txtSourceText.GetFirstCharIndexOfCurrentLine());

                // A keyboard move loads only when no character sits above the view, the caret is
                // within the first _linesinwindow lines and its row is at the very top. Every
                // other case returns, at most scrolling the box back to its first character.
                if (!byDirectiveCommands)
                {
                    if (res > 0)
                    {
                        return;
                    }

                    _caretlinetop = txtSourceText.GetPositionFromCharIndex(txtSourceText.GetFirstCharIndexOfCurrentLine()).Y;
                    if (count >= _linesinwindow)
                    {
                        _scrollIsAtEnd = true;
                        return;
                    }
                    else if (_caretlinetop > 1)
                    {
                        // _wintop / _linesinwindow is a row height in pixels, so the left side is
                        // the caret's row number. When that is at least the caret's line index,
                        // the box is scrolled to its first character.
                        if ((_caretlinetop / (_wintop / _linesinwindow)) >= count)
                        {
                            txtSourceText.SelectionStart = 0;
                            txtSourceText.ScrollToCaret();
                        }
                        _scrollIsAtEnd = false;
                        return;
                    }
                    else if ((count >= 0) ||
                        ((count == 0) && (_caretlinetop == 1)))
                    {
                        if (_scrollIsAtEnd)
                        {
                            if (count == 0)
                            {
                                _scrollIsAtEnd = false;
                            }
                            return;
                        }
                    }
                }

                _scrollIsAtEnd = true;
                // The view is already at the start of the buffer, so the previous segment is
                // prepended. The view ends where the old data begins, at _startoflastrun.
                if (_lastSegmentStart == 0 && _currentsegment > 0)
                {
                    ReadPreamble(_currentsegment, _currentsegment - 1, readDirectionUp);
                    // The window ends at _startoflastrun, the first byte of the data that was held
                    // before the prepend, and reaches up to _expectedwindowsize bytes back. The
                    // characters of the old first line are added so that line shows again at the
                    // bottom.
                    _expectedsegmentend = Math.Min(_expectedwindowsize, _visibleBytes.Length);
                    _visiblestartbyte = _startoflastrun - _expectedsegmentend;
                    _expectedsegmentend += CharsOnFirstLine() * BYTEOFFSET;


                    // If the window would run past the buffer end, the start is pulled back by the
                    // overshoot.
                    if ((_visiblestartbyte + _computeencodingbom + _expectedsegmentend) >= _visibleBytes.Length)
                        _visiblestartbyte -= _visiblestartbyte + _computeencodingbom + _expectedsegmentend - _visibleBytes.Length;

                }
                else
                {
                    // Otherwise the window is the up to _expectedwindowsize bytes that end at the
                    // old window's start. For example, old start 150,000 with window 200,000 gives
                    // a count of 150,000 and start 0. For scroll-bar calls the characters above
                    // the view are added so they stay in view.
                    _expectedsegmentend = Math.Min(_expectedwindowsize, _lastSegmentStart);
                    _visiblestartbyte = _lastSegmentStart - _expectedsegmentend;
                    if (byDirectiveCommands)
                    {
                        _expectedsegmentend += res * BYTEOFFSET;
                    }
                    if (_visiblestartbyte < 0)
                        _visiblestartbyte = 0;
                }

                _visibleendbyte = _visiblestartbyte + _expectedsegmentend;
                string sTemp = string.Empty;
                // As above, the BOM is skipped only where the view starts at the beginning of the file.
                bom = (_visiblestartbyte == 0 && _lastsegmentend == _visibleBytes.Length) ? _computeencodingbom : 0;

                // Line alignment is skipped only when the window starts at the very file start.
                // res is reused to hold MoveLimitForward's byte count.
                if (_currentsegment > 0 || _visiblestartbyte > 0)
                {
                    MoveStartBack(_computeencodingbom);
                    res = MoveLimitForward(bom);
                    if (res > 0 && (_visiblestartbyte + _expectedsegmentend + res) < _visibleBytes.Length)
                        _expectedsegmentend += res;
                }

                if (_visiblestartbyte < 0)
                    _visiblestartbyte = 0;
                if ((_visiblestartbyte + bom) > _visibleBytes.Length)
                    _visiblestartbyte = _visibleBytes.Length - (bom + _expectedsegmentend);

                if (_fileEncoding.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
                    sTemp = System.Text.Encoding.BigEndianUnicode.GetString(_visibleBytes, _visiblestartbyte + bom, _expectedsegmentend);
                else if (_fileEncoding.BodyName == "utf-16" || _fileEncoding.BodyName.ToUpper().StartsWith("UNICODE"))
                    sTemp = System.Text.Encoding.Unicode.GetString(_visibleBytes, _visiblestartbyte + bom, _expectedsegmentend);
                else
                    sTemp = System.Text.Encoding.UTF8.GetString(_visibleBytes, _visiblestartbyte + bom, _expectedsegmentend);

                // The caret goes to the end of the new text, so the box shows the window's bottom,
                // which joins the old top. As in the down branch, _visiblestartbyte ends past the
                // decoded bytes.
                _lastSegmentStart = _visiblestartbyte;
                txtSourceText.Clear();
                txtSourceText.Text = sTemp;
                txtSourceText.SelectionStart = txtSourceText.TextLength;
                txtSourceText.ScrollToCaret();
                lastposition = txtSourceText.SelectionStart;
                _visibleendbyte = _visiblestartbyte + bom + _expectedsegmentend;
                _visiblestartbyte += bom + _expectedsegmentend;
            }
        }

        private int ReadInitialAnchor()
        {
            int data = 0;
            int i = 0;

            for (i = 0; i < 10; i++)
            {
                data = _visibleBytes[i];
                if (data == 60)
                {
                    break;
                }
            }
            return i;
        }


        /// <summary>
        /// True when no character follows the bottom-right visible one and no bytes remain in the
        /// buffer after _visiblestartbyte. Any exception from the text box gives false. KeyUp uses
        /// it to stop downward moves at the end.
        /// </summary>
        private bool AtEndOfBuffer()
        {
            bool result = false;
            try
            {
                int lastVisible = txtSourceText.GetCharIndexFromPosition
                    (new Point(txtSourceText.ClientSize.Width, txtSourceText.ClientSize.Height));
                int charsAfterView = txtSourceText.TextLength - lastVisible - 1;
                int bytesLeft = _visibleBytes.Length - _visiblestartbyte;
                if ((charsAfterView + bytesLeft) == 0)
                {
                    result = true;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Maps the view's top character to a bar value: the buffer's file offset plus
        /// _lastSegmentStart plus the top character index, divided by _lineheight * _xaxismod. For
        /// example, 1,000,040 + 50,000 + 960 = 1,051,000 at line height 16 gives 65,687. An
        /// out-of-range value or an exception gives 0.
        /// </summary>
        private int VScrollBarValue()
        {
            int topChar = 0;
            int result = 0;
            long fileOffset = 0;
            int value = 0;
            try
            {
                topChar = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.Bounds.X, txtSourceText.Bounds.Y));
                fileOffset = _lastsegmentend - _visibleBytes.Length;
                fileOffset += _lastSegmentStart + topChar;
                value = (int)(fileOffset / (_lineheight * _xaxismod));
                if (value >= _vScrollBar1.Minimum && value <= _vScrollBar1.Maximum)
                {
                    result = value;
                }
            }
            catch (Exception)
            {
            }
            return result;

        } //VScrollBarValue

        /// <summary>
        /// Same mapping as VScrollBarValue, but it sets the bar directly. A value outside
        /// Minimum..Maximum, or an exception, leaves the bar as it was.
        /// </summary>
        private void SetVScrollBarValue()
        {
            int topChar = 0;
            long fileOffset = 0;
            int value = 0;
            try
            {
                topChar = txtSourceText.GetCharIndexFromPosition
                    (new Point(txtSourceText.Bounds.X, txtSourceText.Bounds.Y));
                fileOffset = _lastsegmentend - _visibleBytes.Length;
                fileOffset += _lastSegmentStart + topChar;
                value = (int)(fileOffset / (_lineheight * _xaxismod));
                if (value >= _vScrollBar1.Minimum && value <= _vScrollBar1.Maximum)
                {
                    _vScrollBar1.Value = value;
                }
            }
            catch (Exception)
            {
            }

        } //SetVScrollBarValue

        private int CharsOnFirstLine()
        {

            if (txtSourceText.TextLength <= 0)
            {
                return 0;
            }

            int count = 0;
            try
            {
                if (txtSourceText.Lines[0].Length >= _displaycolumns - 2)
                {
                    count = _displaycolumns - 2;
                }
                else
                {
                    count = txtSourceText.Lines[0].Length;
                }

                if (count < 0)
                {
                    count = 0;
                }
            }
            catch (Exception)
            {
            }

            return count;
        }

        /// <summary>
        /// The character indexes at the left and right ends of the client area's bottom edge bound
        /// the bottom row. Their difference, at least 0, is the character count.
        /// </summary>
        private int CharsOnBottomRow()
        {

            if (txtSourceText.TextLength <= 0)
            {
                return 0;
            }

            int count = 0;
            try
            {
                int rowStart = txtSourceText.GetCharIndexFromPosition(new Point(0, txtSourceText.ClientSize.Height));
                int rowEnd = txtSourceText.GetCharIndexFromPosition
                    (new Point(txtSourceText.ClientSize.Width, txtSourceText.ClientSize.Height));
                count = rowEnd - rowStart;
                if (count < 0)
                {
                    count = 0;
                }
            }
            catch (Exception)
            {
            }

            return count;
        }


        /// <summary>
        /// Index of the top-left visible character minus one, clamped at 0; with threelines the
        /// character two rows lower is used. For example, top index 500 gives 499 and top index 0
        /// gives 0. Only an exception leaves -1.
        /// </summary>
        private int CharsAboveTop(bool threelines)
        {

            int i = -1;
            try
            {
                int topChar;

                if (threelines)
                {
                    topChar = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.Bounds.X, txtSourceText.Bounds.Y + (_lineheight * 2)));
                }
                else
                {
                    topChar = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.Bounds.X, txtSourceText.Bounds.Y));
                }

                i = topChar - 1;
                if (i < 0)
                {
                    i = 0;
                }
            }
            catch (Exception)
            {
            }

            return i;
        }

        /// <summary>
        /// Characters after the caret: TextLength - (index + 1), at least 0, with the caret index
        /// passed through its pixel position. A result of 0 also clears _stopscrolling, which
        /// ReadSegment's first-press guard depends on.
        /// </summary>
        private int CharsAfterCaret()
        {
            int i = -1;
            try
            {
                int caretChar = txtSourceText.GetCharIndexFromPosition(txtSourceText.GetPositionFromCharIndex(txtSourceText.SelectionStart));
                i = txtSourceText.TextLength - (caretChar + 1);
                if (i < 0)
                {
                    i = 0;
                }
                if (i == 0)
                {
                    _stopscrolling = false;
                }
            }
            catch (Exception)
            {
            }
            return i;

        } //CharsAfterCaret


        /// <summary>
        /// Whether a screenful of rows lies above the view, counted up to the character two rows
        /// below the top. Newlines count one row each, and the text after the last newline adds
        /// rows at _displaycolumns characters per row. For example, 1,000 characters with 10
        /// newlines, the last at 300, and 80 columns: 700/80 gives 9 rows, plus 10 makes 19, so
        /// with 40 lines per window the answer is false. An unknown column count or any exception
        /// answers true.
        /// </summary>
        private bool ScreenOfLinesAbove()
        {
            bool result = true;
            if (_displaycolumns <= 0)
                return true;
            try
            {
                int charsAbove = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.Bounds.X, txtSourceText.Bounds.Y + (_lineheight * 2)));
                charsAbove--;
                if (charsAbove >= _linesinwindow * _displaycolumns)
                {
                    return true;
                }
                int lastNewline = 0;
                char[] chArray = txtSourceText.Text.Substring(0, charsAbove).ToCharArray();            
                int newlines = 0;
                for (int i = 0; i < chArray.Length; i++)
                {
                    if (chArray[i] == '\n')
                    {
                        newlines++;
                        lastNewline = i;
                    }
                }
                if (newlines >= _linesinwindow)
                {
                    result = true;
                }
                else
                {
                    int rows = (charsAbove - lastNewline) / _displaycolumns;
                    if (((charsAbove - lastNewline) % _displaycolumns) > 0)
                        rows++;
                    rows += newlines;
                    if (rows < _linesinwindow)
                    {
                        result = false;
                    }
                }
            }
            catch (Exception)
            {
                result = true;
            }
            return result;
        } 
        /// <summary>
        /// The mirror of ScreenOfLinesAbove for the text after the bottom-right visible character.
        /// At least _linesinwindow * _displaycolumns characters answers true without counting rows.
        /// </summary>
        private bool ScreenOfLinesBelow()
        {
            bool result = true;
            if (_displaycolumns <= 0)
                return true;
            try
            {
                int afterBottom = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.ClientSize.Width, txtSourceText.ClientSize.Height));
                afterBottom++;
                int charsBelow = txtSourceText.TextLength - afterBottom;
                if (charsBelow < _linesinwindow * _displaycolumns)
                {
                    int lastNewline = 0;
                    char[] chArray = txtSourceText.Text.Substring(afterBottom).ToCharArray();
                    int newlines = 0;
                    for (int i = 0; i < chArray.Length; i++)
                    {
                        if (chArray[i] == '\n')
                        {
                            newlines++;
                            lastNewline = i;
                        }
                    }
                    if (newlines >= _linesinwindow)
                    {
                        result = true;
                    }
                    else
                    {
                        int rows = (charsBelow - lastNewline) / _displaycolumns;
                        if (((charsBelow - lastNewline) % _displaycolumns) > 0)
                            rows++;
                        rows += newlines;
                        if (rows < _linesinwindow)
                        {
                            result = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                result = true;
            }         
            return result;
        }
        /// <summary>
        /// Characters after the bottom-right visible one. A result under 10 counts as 0 when that
        /// bottom character is a space, and a 0 result also clears _stopscrolling. An exception
        /// leaves -1, which callers treat as nonzero.
        /// </summary>
        private int CharsAfterBottom()
        {
            int res = -1;
            try
            {
                int charindex = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.ClientSize.Width, txtSourceText.ClientSize.Height));
                res = txtSourceText.TextLength - (charindex + 1);
                if (res == 0 || (res < 10 &&  txtSourceText.Text.Substring(charindex,1) == " "))
                {
                    res = 0;
                    _stopscrolling = false;
                }
            }
            catch (Exception)
            {
            }
            return res;

        }

        /// <summary>
        /// Moves _visiblestartbyte back to just after the previous newline byte within 1,000 bytes,
        /// and adds the same count to _expectedsegmentend so the window's end stays put. For
        /// example, start 500 with a newline at 480: marker 499, shift 19, start 481. It does
        /// nothing at index 0, past the buffer, on a newline byte, or when no newline is found.
        /// </summary>
        private void MoveStartBack(int startOfStringmod)
        {
            try
            {
                if (_visiblestartbyte == 0 || _visiblestartbyte >= _visibleBytes.Length)
                    return;


                if (_visibleBytes[_visiblestartbyte] != 10)
                {
                    int segmentEnd = -1;
                    int marker = 0;
                    int searchEnd = 0;
                    int searchLimit = 1000;

                    marker = _visiblestartbyte - BYTEOFFSET;
                    searchEnd = Math.Max(marker - searchLimit, 0);
                    segmentEnd = marker;

                    while (segmentEnd > searchEnd)
                    {
                        if (_visibleBytes[segmentEnd] == 10)
                            break;

                        segmentEnd -= BYTEOFFSET;

                    }
                    if (segmentEnd > searchEnd)
                    {
                        _expectedsegmentend += marker - segmentEnd;
                        _visiblestartbyte -= marker - segmentEnd;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Bytes to add to _expectedsegmentend so the window ends just after the next newline
        /// within 1,000 bytes of its end. For example, start 0, count 1,000, a newline at 1,010:
        /// returns 11, so the window ends at 1,011. It returns 0 when the window already ends on a
        /// newline, when no newline is found, or on an index outside the buffer. It changes no
        /// fields.
        /// </summary>
        private int MoveLimitForward(int startOfStringmod)
        {
            int res = 0;
            try
            {
                if (_visibleBytes[_visiblestartbyte + startOfStringmod + _expectedsegmentend - BYTEOFFSET] != 10)
                {
                    int segmentEnd = -1;
                    int marker = 0;
                    int searchEnd = 0;
                    int addToLimit = 1000;

                    marker = _visiblestartbyte + startOfStringmod + _expectedsegmentend;

                    if (marker < _visibleBytes.Length)
                    {
                        searchEnd = marker + Math.Min(_visibleBytes.Length - marker - BYTEOFFSET, addToLimit);

                        segmentEnd = marker;
                        while (segmentEnd <= searchEnd)
                        {
                            if (_visibleBytes[segmentEnd] == 10)
                                break;

                            segmentEnd += BYTEOFFSET;
                        }
                        if (segmentEnd <= searchEnd)
                        {
                            return (segmentEnd - marker) + BYTEOFFSET;
                            /* returns number of bytes to the next newline */
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return res;
        }
        /// <summary>
        /// Bytes to move a file range's start back so it begins just after the nearest newline in
        /// the 1,000 bytes before it. For example, UTF-8 offset 1,000,001 with a newline at
        /// 999,950: the newline sits at index 949, 999 - 949 = 50, and the new start is 999,951. It
        /// returns 0 for segment 0, when the byte at offset is a newline, or when none is found. It
        /// moves fs's position, and ReadBytes seeks again before each read.
        /// </summary>
        private int WindowCorrection(long offset, long limit)
        {
            int res = 0;
            try
            {
                if (_currentsegment <= 0)
                { 
                    return 0;
                }
                fs.Seek(offset, SeekOrigin.Begin);
                if (fs.ReadByte() == 10) //no correction needed
                {
                    return 0;
                }

                int segmentStart = -1;
                int marker = 0;
                int searchLimit = 1000;
                byte[] aByte = new byte[searchLimit]; 

                fs.Seek(offset - searchLimit, SeekOrigin.Begin);
                fs.Read(aByte, 0, searchLimit);
                marker = aByte.Length - BYTEOFFSET;
                segmentStart = marker;

                while (segmentStart >= 0)
                {
                    if (aByte[segmentStart] == 10)
                        break;

                    segmentStart -= BYTEOFFSET;                   
                }

                if (segmentStart >= 0)
                {
                    res = marker - segmentStart;
                }
            }
            catch (Exception)
            {
            }
            return res;
        } 
        /// <summary>
        /// Bytes to move a range's end forward to the next newline. For example, limit 1,000,000
        /// with a newline at 1,000,040: the search starts at 1,000,001, finds it at index 39 and
        /// returns 40, so the range stops just before the newline and the next run starts with it.
        /// It returns 0 for the last segment or when the byte at the limit is a newline. With no
        /// newline in 1,000 bytes the result is 1,000 + BYTEOFFSET.
        /// </summary>
        private int MoveLimitForward(long offset, long limit)
        {
            int res = 0;
            try
            {
                if (_currentsegment >= LASTSEGMENT)
                {
                    return 0;
                }

                fs.Seek(limit, SeekOrigin.Begin);
                if (fs.ReadByte() == 10) //no correction needed
                {
                    return 0;
                }

                int segmentEnd = -1;
                int marker = 0;
                int stop = 0;
                int searchLimit = 1000;
                byte[] aByte = new byte[searchLimit]; 

                fs.Read(aByte, 0, searchLimit);
                stop = searchLimit - 1;
                segmentEnd = marker;
                while (segmentEnd <= stop)
                {
                    if (aByte[segmentEnd] == 10)
                        break;

                    segmentEnd += BYTEOFFSET;
                }
                if (segmentEnd >= 0)
                {
                    res = segmentEnd + BYTEOFFSET;
                }
            }
            catch (Exception)
            {
            }
            return res;

        } 
        /// <summary>
        /// Shows the buffer's final window: the whole buffer when it is no larger than WINDOWSIZE,
        /// otherwise its last _expectedwindowsize bytes. MoveStartBack grows the count as it moves
        /// the start, so the window still ends at the last byte. The caret ends at the bottom.
        /// </summary>
        private void ShowLastPage()
        {
            if (_visibleBytes.Length <= WINDOWSIZE)
            {
                _expectedsegmentend = _visibleBytes.Length;
            }
            else
            {
                _expectedsegmentend = _expectedwindowsize;
            }

            _visiblestartbyte = _visibleBytes.Length - _expectedsegmentend;
            MoveStartBack(0);
            txtSourceText.Clear();
            if (_fileEncoding.BodyName.ToUpper().StartsWith("UNICODEFFFE"))
                txtSourceText.Text = System.Text.Encoding.BigEndianUnicode.GetString(_visibleBytes, _visiblestartbyte, _expectedsegmentend);
            else if (_fileEncoding.BodyName == "utf-16" || _fileEncoding.BodyName.ToUpper().StartsWith("UNICODE"))
                txtSourceText.Text = System.Text.Encoding.Unicode.GetString(_visibleBytes, _visiblestartbyte, _expectedsegmentend);
            else
                txtSourceText.Text = System.Text.Encoding.UTF8.GetString(_visibleBytes, _visiblestartbyte, _expectedsegmentend);
            _lastSegmentStart = _visiblestartbyte;
            _visibleendbyte = _visiblestartbyte + _expectedsegmentend;
            _atEndOfFile = true;
            _visiblestartbyte += _expectedsegmentend;
            txtSourceText.SelectionStart = txtSourceText.TextLength;
            txtSourceText.ScrollToCaret();
        }
        private void OldformatString(int offsetAtStartOfLine)
        {
            string res = string.Empty;
        }

        /// <summary>
        /// Puts the label 10 px to the right of the check box, whose AutoSize width depends on its
        /// text.
        /// </summary>
        private void CheckBoxResize()
        {

            this.chkWordWrap.Left = 10;
            this.lblFileName.Left = this.chkWordWrap.Left + this.chkWordWrap.Width + 10;
        }

        private void ViewSource_Load(object sender, System.EventArgs e)
        {
            CheckBoxResize();
            SetForm();

        }
        /// <summary>
        /// Opens _filename and resets all view state; it runs on Load and for every dropped or
        /// opened file. After an open failure or a refused encoding it returns early, and callers
        /// that closed the previous stream detect this because fs.CanRead is false.
        /// </summary>
        private void SetForm()
        {
            // The form is sized from the application's first open form: 95% of its width and 90%
            // of its height.
            this.Width = (int)(Application.OpenForms[0].Width * .95);
            this.Height = (int)(Application.OpenForms[0].Height * .9);
            CenterToParent();

            _lastsegmentend = 0;
            _visiblestartbyte = 0;
            _visibleendbyte = 0;
            _lastSegmentStart = 0;
            lastposition = 0;
            _atEndOfFile = false;
            // Set back to 1 so that only the byte-order-mark test below can set two-byte units.
            BYTEOFFSET = 1;
            txtSourceText.WordWrap = true;

            try
            {
                // FileShare.Read lets other processes keep reading the file while it is open here.
                fs = new FileStream(_filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                System.Windows.Forms.MessageBox.Show("Unable to open file. " + ex.Message);
                return;
            }

            _filelength = fs.Length;
            _currentsegment = 0;
            _path = new System.IO.FileInfo(_filename).DirectoryName;

            txtSourceText.AllowDrop = true;
            // Removing before adding keeps a single subscription of each handler across repeated
            // SetForm calls.
            txtSourceText.DragDrop -= new System.Windows.Forms.DragEventHandler(this.FileDragDrop);
            txtSourceText.DragEnter -= new System.Windows.Forms.DragEventHandler(this.FileDragEnter);
            txtSourceText.DragDrop += new System.Windows.Forms.DragEventHandler(this.FileDragDrop);
            txtSourceText.DragEnter += new System.Windows.Forms.DragEventHandler(this.FileDragEnter);

            this.txtSourceText.WordWrap = true;
            this.txtSourceText.ScrollBars = RichTextBoxScrollBars.None;
            // The label shows the file name and its size, for example "data.xml  1,234 bytes"; the
            // tooltip holds the full path.
            this.lblFileName.Text = new System.IO.FileInfo(_filename).Name + "  " + string.Format("{0:N0}", new System.IO.FileInfo(_filename).Length) + " bytes";

            this.toolTip1.SetToolTip(this.lblFileName, _filename);

            // The first three bytes decide the encoding: FF FE is little-endian UTF-16, FE FF
            // big-endian UTF-16 and EF BB BF UTF-8. Each sets the BOM length that is skipped when
            // a window starts at the file start.
            _visibleBytes = new byte[3];
            fs.Read(_visibleBytes, 0, _visibleBytes.Length);
            if (_visibleBytes[0] == 0xFF && _visibleBytes[1] == 0xFE) // utf-16 bom
            {
                BYTEOFFSET = 2;
                _fileEncoding = new UnicodeEncoding();
                _computeencodingbom = 2;

            }
            else if (_visibleBytes[0] == 0xFE && _visibleBytes[1] == 0xFF)
            {
                BYTEOFFSET = 2;
                _fileEncoding = new UnicodeEncoding(true, true);
                _computeencodingbom = 2;
            }
            else if (_visibleBytes[0] == 0xEF && _visibleBytes[1] == 0xBB && _visibleBytes[2] == 0xBF)
            {
                _computeencodingbom = 3;
                _fileEncoding = new UTF8Encoding();
            }
            else
            {
                // Without a byte-order mark the XmlTextReader reports the encoding once it reaches
                // the first element. Null falls back to UTF-8, and utf-8, utf-16, iso-8859-1 and
                // UNICODE names are accepted. Any other encoding closes the stream and returns,
                // and a file with no element keeps the encoding from the constructor. A null
                // XmlResolver keeps external DTDs and entities from being fetched.
                using (XmlTextReader xmlRd = new XmlTextReader(_filename))
                {
                    xmlRd.WhitespaceHandling = WhitespaceHandling.All;
                    xmlRd.ProhibitDtd = false;
                    xmlRd.XmlResolver = null;

                    try
                    {
                        while (xmlRd.Read())
                        {
                            if (xmlRd.NodeType == XmlNodeType.Element)
                            {
                                _fileEncoding = xmlRd.Encoding;
                                if (_fileEncoding == null)
                                {
                                    _fileEncoding = System.Text.Encoding.UTF8;

                                    /* we just default to utf-8 here. Note the document can still 
                                     *have a utf-16 bom if utf-16 is requested in the producer's encoding from xslt call.
                                     */ 
                                    break;

                                }
                                else if (_fileEncoding.BodyName == "utf-8" || _fileEncoding.BodyName == "utf-16" ||
                                    _fileEncoding.BodyName == "iso-8859-1" || _fileEncoding.BodyName.ToUpper().StartsWith("UNICODE"))
                                {
                                    break;
                                }
                                else
                                {
                                    System.Windows.Forms.MessageBox.Show("utf-8, utf-16 and iso-8859-1 encoding only. This file is: " + _fileEncoding.BodyName, "TalteNex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                    fs.Close();
                                    xmlRd.Close();
                                    return;
                                }
                            }
                        }
                        xmlRd.Close();
                        // No BOM is skipped on this path, whether or not an element was found.
                        _computeencodingbom = 0;
                    }
                    catch (Exception ex)
                    {
                        // A parse error also closes the stream, so a file without a BOM that is
                        // not well-formed XML is not shown.
                        System.Windows.Forms.MessageBox.Show("Error reading file: " + ex.Message);
                        fs.Close();
                        xmlRd.Close();
                        return;
                    }
                }
            }

            // A monospaced font, so the single width from CalcCharWidth holds for every character.
            txtSourceText.Font = new Font("Courier New", 9f, FontStyle.Regular);

            // Integer arithmetic: for example, GetHeight 15.3 cast to 15, times Height 15 / 9
            // points = 1, plus 2, gives 17. A result of 0 or less falls back to 15.
            _lineheight = (int)(txtSourceText.Font.GetHeight()) * (txtSourceText.Font.Height / (int)txtSourceText.Font.SizeInPoints) + 2;
            if (_lineheight <= 0)
                _lineheight = 15;


            _charwidth = CalcCharWidth();
            if (_charwidth <= 0)
                _charwidth = _defaultcharwidth;

            // Rows and columns from the text box size, with fallbacks of 27 rows and 64 columns.
            _linesinwindow = txtSourceText.Height / _lineheight;
            if (_linesinwindow <= 0)
                _linesinwindow = 27;

            _displaycolumns = txtSourceText.Width / _charwidth;
            if (_displaycolumns <= 0)
                _displaycolumns = 64;
            _expectedwindowsize = 200000;
            // BYTEOFFSET here reflects only the byte-order-mark test.
            WINDOWSIZE = 1000000 * BYTEOFFSET;
            // A file that fits in one segment uses its own length as WINDOWSIZE and as the window,
            // with LASTSEGMENT 0. Otherwise, for example, 3,500,000 UTF-8 bytes give 3 - 1 = 2,
            // and segment 2 reads to the end.
            if (WINDOWSIZE >= _filelength)
            {
                WINDOWSIZE = _filelength;
                LASTSEGMENT = 0;
                _expectedwindowsize = (int)WINDOWSIZE;
            }
            else
                LASTSEGMENT = (int)(_filelength / WINDOWSIZE) - 1;

            _visiblesegments = new long[LASTSEGMENT, 2];


            // Above 10,000,000,000 bytes each bar step stands for 100 times as many bytes.
            if (_filelength > 10000000000)
            {
                _xaxismod = 100;
            }

            //VScrollBar1
            _vScrollBar1.Minimum = 1;
            // Each bar step stands for _lineheight * _xaxismod bytes; for example, 3,500,000 bytes
            // at line height 17 gives a Maximum of 205,882. A page step is one window of rows.
            _vScrollBar1.Maximum = (int)(_filelength / _lineheight / _xaxismod);
            _vScrollBar1.LargeChange = _linesinwindow;
            _vScrollBar1.SmallChange = 1;


            txtSourceText.MouseWheel -= this.txtSourceText_MouseWheel;
            txtSourceText.MouseWheel += this.txtSourceText_MouseWheel;
            // With KeyPreview off, keys reach the text box's KeyUp handler rather than the form.
            this.KeyPreview = false;
            // A new empty list, so the first ReadPreamble takes ReadBytes' fresh-buffer path.
            _segmentlist = new List<int>();
            // Pixel Y of row _linesinwindow - 1 when the text has that many lines, otherwise the
            // text box's bottom edge.
            if (txtSourceText.Lines.Length >= (_linesinwindow - 1))
            {
                _wintop = txtSourceText.GetPositionFromCharIndex(txtSourceText.GetFirstCharIndexFromLine(_linesinwindow - 1)).Y;
            }
            else
            {
                _wintop = txtSourceText.Bounds.Bottom;
            }


            // Loads segment 0 into the empty buffer, then shows the first window. keepCurrent true
            // skips the first-press guard.
            ReadPreamble(0, 0, readDirectionDown);

            ReadSegment(readDirectionDown, true, false);
        }

        /// <summary>
        /// Only the first dropped path is used. The current stream is closed and SetForm loads the
        /// new file; a failure leaves a closed stream, which the CanRead test below catches.
        /// </summary>
        private void FileDragDrop(object sender, DragEventArgs e)
        {
            string[] files;
            string previous = _filename;

            files = (string[])e.Data.GetData(DataFormats.FileDrop);
            _filename = files[0];
            fs.Close();
            fs.Dispose();

            txtSourceText.Clear();
            SetForm();
            // A file that cannot be shown leaves the previous one in view.
            if (!fs.CanRead)
            {
                _filename = previous;
                SetForm();
            }
        }

        /// <summary>
        /// Only file drops get an effect; other data keep the default effect of None and cannot be
        /// dropped.
        /// </summary>
        private void FileDragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, false) == true)
            {
                e.Effect = DragDropEffects.All;
            }
        }


        /// <summary>
        /// The wheel only moves the caret within the loaded text and never calls ReadSegment. Down
        /// moves it to the bottom-right visible character, and up to one before the top-left one.
        /// Each of the three passes reads the visible edge again, and deltas between -120 and 120
        /// do nothing.
        /// </summary>
        private void txtSourceText_MouseWheel(object sender, MouseEventArgs e)
        {
            txtSourceText.SelectionLength = 0;
            int res = 0;
            int checkpoint = 0;
            int i;

            try
            {
                if (e.Delta <= -120)
                {
         
                        for (i = 0; i < 3; i++)
                        {
                            checkpoint = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.ClientSize.Width, txtSourceText.ClientSize.Height));
                            txtSourceText.SelectionStart = checkpoint;

                        }
                }
                else if (e.Delta >= 120)
                {
                        for (i = 0; i < 3; i++)
                        {
                            res = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.Bounds.X, txtSourceText.Bounds.Y));
                            txtSourceText.SelectionStart = res - 1;
                        }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles the separate scroll bar. Line and page events move within the text box when
        /// enough text lies on that side, and otherwise call ReadSegment with byDirectiveCommands
        /// true. When the value did not change, only ThumbPosition is handled: the thumb jumps to
        /// the start, the end or a computed offset.
        /// </summary>
        private void VScrollBar1_Scroll(object sender, ScrollEventArgs e)
        {
            int mod = 0;
            int unusedTextBytes = 0;
            int charindex;
            int i, res;
            long checkpoint;
            if (e.OldValue != e.NewValue)
            {
                if (e.Type == ScrollEventType.LargeDecrement)
                {
                    // Pages within the text box while a screenful lies above the view; otherwise
                    // loads the window above.
                    if (!ScreenOfLinesAbove())
                        ReadSegment(readDirectionUp, false, true);
                    else
                    {
                        txtSourceText.SuspendLayout();
                        // SuspendLayout and ResumeLayout bracket the caret steps. The caret starts
                        // at the top-left character and then moves _linesinwindow - 2 times.
                        int cols = _linesinwindow - 2;
                        charindex = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.Bounds.X, txtSourceText.Bounds.Y));
                        txtSourceText.SelectionStart = charindex;
                        for (i = 0; i < cols; i++)
                        {
                            // The character before the first one of the top row is on the row
                            // above it.
                            charindex = txtSourceText.GetCharIndexFromPosition(new Point(0, 0));
                            txtSourceText.SelectionStart = Math.Max(charindex - 1, 0);
                        }
                        txtSourceText.ResumeLayout();
                    }
                    // The bar is set from the new top of the view; a 0 result, from an
                    // out-of-range value or an exception, keeps the bar's own new value.
                    mod = VScrollBarValue();
                    if (mod > 0)
                    {
                        e.NewValue = mod;
                    }

                }
                else if (e.Type == ScrollEventType.LargeIncrement)
                {
                    // With less than a screenful below the view, the start moves back by the
                    // characters from the bottom-right visible one to the end, in bytes, so
                    // ReadSegment shows that unseen tail first.
                    if (!ScreenOfLinesBelow())
                    {
                        unusedTextBytes = txtSourceText.GetCharIndexFromPosition(new Point(
                          txtSourceText.ClientSize.Width, txtSourceText.ClientSize.Height));
                        _visiblestartbyte -= (txtSourceText.TextLength - unusedTextBytes) * BYTEOFFSET;
                        ReadSegment(readDirectionDown, false, true);
                    }
                    else
                    {

                        // Otherwise the caret goes to the bottom-right visible character and is
                        // scrolled into view, then goes to whatever is now top-left.
                        unusedTextBytes = txtSourceText.GetCharIndexFromPosition(new Point(
                          txtSourceText.ClientSize.Width, txtSourceText.ClientSize.Height));
                        txtSourceText.SelectionStart = unusedTextBytes;
                        txtSourceText.ScrollToCaret();
                        charindex = txtSourceText.GetCharIndexFromPosition(new Point(0, 0));
                        txtSourceText.SelectionStart = charindex;
                        txtSourceText.ScrollToCaret();
                    }
                    mod = VScrollBarValue();
                    if (mod > 0)
                    {
                        e.NewValue = mod;
                    }

                }
                else if (e.Type == ScrollEventType.SmallIncrement)
                {
                    // Loads only when the view's bottom is the text end and the file end is not
                    // shown. Otherwise, including CharsAfterBottom's -1, the caret moves to the
                    // bottom-right visible character.
                    if (_atEndOfFile || CharsAfterBottom() != 0)
                    {
                        unusedTextBytes = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.ClientSize.Width, txtSourceText.ClientSize.Height));
                        txtSourceText.SelectionStart = unusedTextBytes;
                    }
                    else
                    {
                        ReadSegment(readDirectionDown, false, true);
                    }
                }
                else if (e.Type == ScrollEventType.SmallDecrement)
                {
                    // Loads the window above when there is data before it, either a later segment
                    // or a window start past 0, and nothing is above the top of the view.
                    // Otherwise the caret moves to the top-left character.
                    if ((_currentsegment > 0 || _lastSegmentStart > 0) && CharsAboveTop(false) == 0)
                    {
                        ReadSegment(readDirectionUp, false, true);
                    }
                    else
                    {
                        unusedTextBytes = txtSourceText.GetCharIndexFromPosition(new Point(txtSourceText.Bounds.X, txtSourceText.Bounds.Y));
                        txtSourceText.SelectionStart = unusedTextBytes;
                    }
                }
            }
            else
            {/* user clicked on the thumb so reposition */
                if (e.Type == ScrollEventType.ThumbPosition)
                {
                    // Near the top, a later segment reloads segment 0 into a fresh buffer and
                    // shows its start. In segment 0 the window simply restarts at buffer index 0.
                    if (e.NewValue <= (_vScrollBar1.LargeChange - _vScrollBar1.Minimum))
                    {
                        if (_currentsegment >= 1)
                        {

                            this.Cursor = Cursors.WaitCursor;
                            _segmentlist.Clear();
                            _visibleBytes = new byte[0];
                            res = ReadPreamble(0, 0, readDirectionDown);
                            if (res > 0)
                            {
                                txtSourceText.Clear();
                                _visiblestartbyte = 0;
                                _visibleendbyte = 0;
                                ReadSegment(readDirectionDown, true, false);
                            }
                        }
                        else
                        {
                            _visiblestartbyte = 0;
                            ReadSegment(readDirectionDown, true, false);
                        }
                    }
                    else if (e.NewValue >= (_vScrollBar1.Maximum - _vScrollBar1.LargeChange))
                    {
                        if (_currentsegment < LASTSEGMENT)
                        {
                            this.Cursor = Cursors.WaitCursor;
                            _segmentlist.Clear();
                            _visibleBytes = new byte[0];
                            res = ReadPreamble(_currentsegment, LASTSEGMENT, readDirectionDown);
                            ShowLastPage();
                        }
                        else
                        {
                            ShowLastPage();
                        }
                    }
                    else
                    {
                        // In between, value × _lineheight × _xaxismod is a file offset, and its
                        // segment is offset / WINDOWSIZE clamped to 0..LASTSEGMENT. For example,
                        // value 100,000 at line height 17 gives 1,700,000, which is segment 1 for
                        // UTF-8.
                        int segment = 0;
                        checkpoint = 0;

                        checkpoint = (long)e.NewValue * _lineheight * _xaxismod;
                        segment = (int)(checkpoint / WINDOWSIZE);
                        if (segment < 0)
                            segment = 0;
                        else if (segment > LASTSEGMENT)
                            segment = LASTSEGMENT;

                        // A different segment is loaded fresh into an empty list and shown from
                        // its start.
                        if (segment != _currentsegment)
                        {
                            this.Cursor = Cursors.WaitCursor;
                            _segmentlist.Clear();
                            res = ReadPreamble(segment, segment, readDirectionDown);
                            if (res > 0)
                            {
                                _visiblestartbyte = 0;
                                _visibleendbyte = 0;
                                ReadSegment(readDirectionDown, false, true);
                            }
                        }
                        else
                        {
                            // In the same segment the offset becomes a buffer index. Segment 0
                            // uses it directly, and the last segment measures back from the file
                            // end. For example, a 1,500,000-byte buffer, a 3,500,000-byte file and
                            // an offset of 2,550,000 give 1,500,000 - 950,000 = 550,000; a middle
                            // segment measures back from _lastsegmentend.
                            if (segment == 0)
                            {
                                checkpoint = e.NewValue * _lineheight * _xaxismod;
                            }
                            else if (segment == LASTSEGMENT)
                            {
                                checkpoint = _visibleBytes.Length - (_filelength - (long)e.NewValue * _lineheight * _xaxismod);
                            }
                            else
                            {
                                checkpoint = _visibleBytes.Length - (_lastsegmentend - (long)e.NewValue * _lineheight * _xaxismod);
                                if (checkpoint <= 0)
                                    checkpoint = _visibleBytes.Length;
                            }

                            // An index past the buffer falls back to 0. With two-byte units an odd
                            // index is made even, so decoding starts on a code unit.
                            if (checkpoint >= _visibleBytes.Length)
                            {
                                checkpoint = 0;
                            }

                            if ((BYTEOFFSET == 2) && ((checkpoint % 2) != 0))
                                checkpoint -= 1;

                            _visiblestartbyte = (int)checkpoint;
                            ReadSegment(readDirectionDown, false, true);
                        }
                    }
                }

            }
            this.Cursor = Cursors.Default;
        }

        private void ViewSource_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.Cursor = Cursors.Default;
            if (fs != null)
            {
                fs.Close();
                fs.Dispose();
            }
        }
        /// <summary>
        /// Wired to the text box's Resize. It is skipped until SetForm has measured the font, then
        /// refreshes rows, columns and the page step.
        /// </summary>
        private void ViewSource_Resize(object sender, EventArgs e)
        {
            if (_lineheight == 0)
                return;

            _linesinwindow = txtSourceText.Height / _lineheight;
            _displaycolumns = txtSourceText.Width / _charwidth;
            _vScrollBar1.LargeChange = _linesinwindow;
        }

        /// <summary>
        /// handle the keyboard defined for the viewer: 
        /// arrow keys, ctrl-end = end of file, ctrl-home = beginning of file
        /// </summary>
        private void txtSourceText_KeyUp(object sender, KeyEventArgs e)
        {
            // KeyUp runs after the text box has moved the caret, so ReadSegment sees the new
            // position. Nothing is loaded once AtEndOfBuffer is true, and after each move the bar
            // is synced to the view.
            if (e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Down) //ctrlkeys.pagedown || ctrlKeys.linedown
            {
                e.Handled = true;
                if (AtEndOfBuffer())
                    return;
             
                ScrollDown();
                SetVScrollBarValue();
            }
            else if (e.KeyCode == Keys.PageUp || e.KeyCode == Keys.Up)  //ctrlKeys.pageup || ctrlKeys.lineup
            {
                e.Handled = true;
                ScrollUp();
                SetVScrollBarValue();
            }
            else if (e.KeyCode == Keys.End && e.Modifiers == Keys.Control)
            {
              // Clears the buffer, loads the last segment fresh, shows its last page, moves the
              // bar to Maximum and passes the file length back through Form1.textSearchPosition.
              e.Handled = true;
              _visiblestartbyte = 0;
              _visibleendbyte = 0;
              this.Cursor = Cursors.WaitCursor;
              _segmentlist.Clear();
              _visibleBytes = new byte[0];
              _res = ReadPreamble(_currentsegment, LASTSEGMENT, readDirectionDown);
              if (_res > 0)
              {
                  _currentsegment = LASTSEGMENT;
                  ShowLastPage();
              }
              this.Cursor = Cursors.Default;
              _vScrollBar1.Value = _vScrollBar1.Maximum;
              Form1.textSearchPosition = _filelength;
            }
            else if (e.KeyCode == Keys.Home && e.Modifiers == Keys.Control)
            {
              e.Handled = true;
              _visiblestartbyte = 0;
              _visibleendbyte = 0;
              _segmentlist.Clear();
              this.Cursor = Cursors.WaitCursor;
              _visibleBytes = new byte[0];
              // With the list empty, an upward read of segment 0 gets the range 0..WINDOWSIZE,
              // extended to a newline, which matches a downward read of segment 0. The first
              // window is then shown and the bar and Form1.textSearchPosition go back to the
              // start.
              _res = ReadPreamble(1, 0, readDirectionUp);
              if (_res > 0)
              {
                  _currentsegment = 0;
                  txtSourceText.Clear();
                  ReadSegment(readDirectionDown, true, false);
              }
              this.Cursor = Cursors.Default;
              _vScrollBar1.Value = _vScrollBar1.Minimum;
              Form1.textSearchPosition = 0;
            }
        }

        /// <summary>
        /// Wrap on hides the text box's scroll bars; wrap off forces a horizontal one. When a later
        /// segment is current, segment 0 is read fresh and ReadSegment is called, then the caret
        /// and the bar go back to the start.
        /// </summary>
        private void chkWordWrap_CheckedChanged(object sender, EventArgs e)
        {            

            if (chkWordWrap.Checked)
            {
                txtSourceText.WordWrap = true;
                txtSourceText.ScrollBars = RichTextBoxScrollBars.None;
            }
            else if (chkWordWrap.Checked == false)
            {
                txtSourceText.WordWrap = false;
                txtSourceText.ScrollBars = RichTextBoxScrollBars.ForcedHorizontal;
            }

            if (_currentsegment > 0)
            {
                _segmentlist.Clear();
                ReadPreamble(1, 0, readDirectionUp);

                ReadSegment(readDirectionDown, false, false);
            }

            txtSourceText.SelectionStart = 0;
            txtSourceText.Focus();
            // Column count uses the fixed 7-pixel width here, not the measured _charwidth.
            _displaycolumns = txtSourceText.Width / _defaultcharwidth;
            // The page step uses the same line-height formula as SetForm, applied to ClientSize.
            _vScrollBar1.LargeChange = txtSourceText.ClientSize.Height /
                 ((int)txtSourceText.Font.GetHeight() * (txtSourceText.Font.Height / (int)txtSourceText.Font.SizeInPoints) + 2);
            _vScrollBar1.Value = _vScrollBar1.Minimum;
        }

        /// <summary>
        /// The chosen file must parse as XML for two reads, and a missing path or a parse error
        /// shows a message and keeps the current file. The files are then swapped as in
        /// FileDragDrop, and if SetForm cannot show the new file the previous one is loaded again.
        /// </summary>
        private void menuFileOpen_Click(object sender, System.EventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            openFileDialog1.InitialDirectory = _path;
            openFileDialog1.DefaultExt = ".xml";
            openFileDialog1.CheckFileExists = false;
            openFileDialog1.CheckPathExists = false;
            openFileDialog1.Filter = "xml files (*.xml)|*.xml|xsl files (*.xsl;*.xslt)|*.xsl;*.xslt|xsd files (*.xsd)|*.xsd|wsdl files (*.wsdl)|*.wsdl|All files (*.*)|*.*";
            openFileDialog1.FilterIndex = 0;

            System.Windows.Forms.DialogResult res = openFileDialog1.ShowDialog();
            if (res == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    using (XmlTextReader reader = new XmlTextReader(openFileDialog1.FileName))
                    {
                        reader.ProhibitDtd = false;
                        reader.XmlResolver = null;
                        reader.WhitespaceHandling = WhitespaceHandling.None;
                        reader.Read();
                        reader.Read();
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show("This does not appear to be an XML file.");
                    return;
                }
                string previous = _filename;
                _filename = openFileDialog1.FileName;
                fs.Close();
                fs.Dispose();
                txtSourceText.Clear();

                SetForm();
                // A file that cannot be shown leaves the previous one in view.
                if (!fs.CanRead)
                {
                    _filename = previous;
                    SetForm();
                }
            }
        }

        /// <summary>
        /// Sets DialogResult to Cancel, closes the shared stream and closes the form.
        /// </summary>
        private void menuFileExit_Click(object sender, System.EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            if (fs != null)
            {
                fs.Close();
                fs.Dispose();
            }
            this.Close();
        }

        private void Test_HelpRequested(object sender, EventArgs e)
        {
            System.Windows.Forms.RichTextBox rich = new RichTextBox();
            System.Windows.Forms.Help.ShowHelp(rich, Application.StartupPath + "\\taltenex.chm", HelpNavigator.KeywordIndex, "sourceeditor");
        }
        public long errorLineOffset(long lineNumber)
        {

            long fileLength = fs.Length;
            long offset = -1;
            long stop = 0;
            int linecount = 0;

            for (stop = 0; stop < fileLength; stop++)
            {
                if (fs.ReadByte() == 10)
                {
                    linecount++;
                    offset = stop;
                    if (linecount == lineNumber)
                        break;
                }
            }
            return offset;
        }
        #endregion
    }
}
