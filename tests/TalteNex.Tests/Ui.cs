using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using TalteNex;
using Xunit;

// Form1 keeps the open file in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalteNex.Tests
{
    /// <summary>
    /// Writes the test files and drives the windows as a user would.
    /// </summary>
    static class Ui
    {
        public static string Write(string name, string xml, Encoding encoding = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "taltenex-tests");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.Delete(path + ".mta");
            File.WriteAllText(path, xml, encoding ?? new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// A catalog of count books, five rows each; with bufferSize 1000 the first segment ends
        /// after bk199. The book at badBook, if any, has a price element that is never closed.
        /// </summary>
        public static string Books(string name, int count, int badBook = -1)
        {
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<catalog>\n");
            for (int i = 0; i < count; i++)
            {
                sb.Append("  <book id=\"bk" + i + "\">\n    <author>Author " + i + "</author>\n    <title>Title &amp; " + i + "</title>\n");
                sb.Append(i == badBook ? "    <price>1.95</prize>\n" : "    <price>" + i % 100 + ".95</price>\n");
                sb.Append("  </book>\n");
            }
            return Write(name, sb.Append("</catalog>\n").ToString());
        }

        /// <summary>
        /// Runs action while closing every message box that it opens; returns their texts.
        /// </summary>
        public static List<string> Messages(Action action)
        {
            List<string> texts = new List<string>();
            using (Timer timer = new Timer())
            {
                timer.Interval = 50;
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in new ArrayList(Application.OpenForms))
                    {
                        if (f.GetType().Name == "MessageBoxForm")
                        {
                            texts.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                            f.Close();
                        }
                    }
                };
                timer.Start();
                action();
            }
            return texts;
        }

        /// <summary>
        /// Shows the main window with path opened as through File > Open.
        /// </summary>
        public static Form1 Open(string path, List<string> messages = null)
        {
            Form1 form = new Form1();
            form.Show();
            List<string> texts = Messages(() => form.OpenFile(path));
            if (messages == null)
            {
                Assert.Empty(texts);
            }
            else
            {
                messages.AddRange(texts);
            }
            return form;
        }

        public static void Press(Control control, Keys keys, string handler = "OnKeyDown")
        {
            Raise(control, handler, new KeyEventArgs(keys));
        }

        /// <summary>
        /// Raises an event of the control, such as OnDragDrop or OnScroll, as Windows Forms does.
        /// </summary>
        public static void Raise(Control control, string handler, EventArgs e)
        {
            control.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// Drops a file or folder on the control.
        /// </summary>
        public static void Drop(Control control, string path)
        {
            Raise(control, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.All, DragDropEffects.All));
        }

        /// <summary>
        /// Presses a key on the selected row.
        /// </summary>
        public static void Press(Form1 form, Keys keys)
        {
            Press(form.treeView.SelectedNode, keys);
        }

        public static void PageDownTo(Form1 form, int segment)
        {
            for (int i = 0; i < 1000 && Form1.currentSegment < segment; i++)
            {
                Press(form, Keys.PageDown);
            }
            Assert.Equal(segment, Form1.currentSegment);
        }

        public static string Selected(Form1 form)
        {
            return form.treeView.SelectedNode.Text;
        }
    }
}
