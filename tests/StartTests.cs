/*
 * Runs the main form's message loop with its idle handler and a second one that clicks the File
 * menu's Exit item on the first idle turn. The test then checks the window title, that exactly one
 * idle turn passed, and that the form was disposed.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace IO.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowIdlesAndExitCloses()
        {
            Form1 form = new Form1();
            int idleTurns = 0;
            // Hooked as Program.Main hooks it; the second handler runs only once the first returns.
            EventHandler afterIdle = delegate
            {
                if (++idleTurns == 1)
                {
                    // The first top-level menu item is taken to be File, and Single throws unless
                    // exactly one item reads E&xit.
                    ToolStripMenuItem file = (ToolStripMenuItem)form.MainMenuStrip.Items[0];
                    file.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == "E&xit").PerformClick();
                }
            };
            Application.Idle += form.OnApplicationIdle;
            Application.Idle += afterIdle;
            try
            {
                Application.Run(form);
            }
            finally
            {
                // Application.Idle is static, so both handlers are unhooked to keep them from
                // running in later tests.
                Application.Idle -= form.OnApplicationIdle;
                Application.Idle -= afterIdle;
            }

            Assert.Equal("Open Texture Dialog Demo", form.Text);
            Assert.Equal(1, idleTurns);
            Assert.True(form.IsDisposed);
        }
    }
}
