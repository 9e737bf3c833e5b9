/*
 * Runs the program's own entry point and checks which windows it shows, and in what order. A
 * Windows Forms timer acts on each window as it becomes visible: it presses the welcome window's
 * button and closes the main window, so that Main can return.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace TalteNex.Tests
{
    public class StartTests
    {
        [Fact]
        public void Main_ShowsTheWelcomeWindow_ThenAfterItsButtonTheMainWindow()
        {
            List<string> seen = new List<string>();
            // A Windows Forms timer, so its Tick runs on the message loop that ShowDialog and
            // Application.Run keep going.
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                timer.Tick += (s, e) =>
                {
                    // A copy of the open forms, because clicking or closing a form inside the loop
                    // changes Application.OpenForms.
                    foreach (Form f in new ArrayList(Application.OpenForms))
                    {
                        // Each visible form is handled only once, on the first tick that finds it.
                        if (!f.Visible || seen.Contains(f.Name))
                        {
                            continue;
                        }
                        seen.Add(f.Name);
                        if (f is Intro)
                        {
                            ((Button)f.Controls.Find("btnContinue", true)[0]).PerformClick();
                        }
                        else
                        {
                            // Closing the main window ends Application.Run, so the call to Main
                            // below returns.
                            f.Close();
                        }
                    }
                };
                timer.Start();
                // Main takes no parameters, so it is invoked with null arguments.
                typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
            }
            // The welcome window must come first, then the main window.
            Assert.Equal(new[] { "Intro", "Form1" }, seen);
        }
    }
}
