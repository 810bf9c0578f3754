/*
 * Runs each Open3DFileDialog scenario in a child mono process that re-enters this assembly's Main
 * with the scenario's method name, and turns a nonzero exit code into a failed fact that shows the
 * child's output. ShowAndSelect opens a dialog modally and lets a WinForms timer feed it file
 * selections, draw one frame, run the assertions and cancel every open form. A failure caught
 * inside that tick is kept and rethrown once ShowDialog has returned. Image and Broken write a
 * blank PNG or a text file under an image or model name into the temp folder, and one fact runs
 * in-process against renderers left without their effect file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using CustomControls;
using Xunit;

namespace IO.Tests
{
    /// <summary>
    /// The renderers load 3DDialog.fxo beside the running executable, and the test host runs from
    /// the SDK's folder, so each dialog test runs apart as this assembly's own Main under Mono.
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// args[0] must name a private static scenario method of this class, which is called by
        /// reflection. A scenario's exception arrives wrapped in TargetInvocationException, and its
        /// inner exception is printed to standard output for RunApart to report, with exit code 1.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                typeof(DialogTests).GetMethod(args[0], BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
                return 1;
            }
        }

        static void RunApart(string scenario)
        {
            // The assembly path is quoted so that a path with spaces stays one argument, and the
            // scenario name follows it as args[0].
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(DialogTests).Assembly.Location + "\" " + scenario);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before WaitForExit, because waiting first
                // could block for good once the child fills the pipe's buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The child's output becomes the assertion message, so a failing scenario shows
                // the exception text that Main printed.
                Assert.True(process.ExitCode == 0, output);
            }
        }

        /// <summary>
        /// Shows the dialog; once it is open, hands it each path as the selection notification
        /// does, runs the check, draws a frame, and cancels the dialog.
        /// </summary>
        static void ShowAndSelect(Open3DFileDialog dialog, Action check, params string[] paths)
        {
            // Mono's dialog opens in the folder used last and makes thumbnails of its images on a
            // thread that can deadlock with closing it, so it opens here, where there are none.
            dialog.OpenDialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The tick runs inside the dialog's modal loop, so an exception there is caught and
            // held, then rethrown on the test's own stack after ShowDialog returns.
            Exception failure = null;
            // This is the WinForms timer, so its ticks run on the UI thread while ShowDialog pumps
            // messages.
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                // Stopping first makes the body run once, even though closing the forms takes
                // further message pumping.
                timer.Stop();
                try
                {
                    foreach (string path in paths)
                    {
                        dialog.OnFileSelected(path);
                    }
                    // Render is called directly with a null sender, so a frame is drawn without
                    // waiting for a paint.
                    dialog.Render(null, EventArgs.Empty);
                    check();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                // The forms are copied to an array because cancelling them closes them and changes
                // OpenForms. This runs after a failure too, so ShowDialog still returns.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    form.DialogResult = DialogResult.Cancel;
                }
            };
            timer.Start();
            // ShowDialog blocks until the tick cancels the forms, and a Cancel result shows that
            // the tick's close took effect.
            Assert.Equal(DialogResult.Cancel, dialog.ShowDialog(null));
            timer.Dispose();
            if (failure != null) throw new Exception("In the dialog", failure);
        }

        /// <summary>
        /// Writes a blank 32-bit ARGB PNG of the given size to the temp folder, overwriting an
        /// earlier file of that name, and returns its path.
        /// </summary>
        static string Image(string name, int width, int height)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// The file holds plain text under whatever extension the name gives, so a loader expecting
        /// an image or model cannot read it.
        /// </summary>
        static string Broken(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, "not what it says");
            return path;
        }

        /// <summary>
        /// Each fact passes RunApart a string that must equal the name of its scenario method.
        /// </summary>
        [Fact]
        public void TextureSelectionShowsItsSizeAndFormat() { RunApart("Texture"); }

        static void Texture()
        {
            using (Open3DFileDialog dialog = new Open3DFileDialog(Open3DFileDialog.Type.Texture, null))
            {
                // The expected text follows from the 64 by 32 ARGB PNG that Image writes.
                ShowAndSelect(dialog, () => Assert.Equal("64 x 32 , A8R8G8B8", dialog.imageRenderer.Usage), Image("texture.png", 64, 32));
                // Checked after the dialog has closed.
                Assert.False(dialog.imageRenderer.isAvailable());
            }
        }

        [Fact]
        public void NormalMapSelectionKeepsTheTexture() { RunApart("NormalMap"); }

        static void NormalMap()
        {
            // The existing texture is given to the constructor, and selecting normal.png in
            // NormalMap mode must leave it in place with no Usage text.
            string texture = Image("kept.png", 16, 16);
            using (Open3DFileDialog dialog = new Open3DFileDialog(Open3DFileDialog.Type.NormalMap, texture))
            {
                ShowAndSelect(dialog, () =>
                {
                    Assert.Equal(texture, dialog.imageRenderer.TextureImageFile);
                    Assert.Null(dialog.imageRenderer.Usage);
                }, Image("normal.png", 8, 8));
                // The chosen normal map is still held once the dialog has closed.
                Assert.EndsWith("normal.png", dialog.imageRenderer.NormalMapFile);
            }
        }

        [Fact]
        public void ModelSelectionLoadsTheModel() { RunApart("Model"); }

        static object LoadedModel(Open3DFileDialog dialog)
        {
            // Reads the private field named "loader" by reflection, so renaming that field in
            // ModelPreviewRenderer breaks these tests.
            return typeof(ModelPreviewRenderer).GetField("loader", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog.modelRenderer);
        }

        static void Model()
        {
            string model = Path.Combine(Path.GetTempPath(), "model.mqo");
            File.WriteAllText(model, MetasequoiaTests.Model);
            using (Open3DFileDialog dialog = new Open3DFileDialog(Open3DFileDialog.Type.Mesh, null))
            {
                // The shared Model text declares two materials.
                ShowAndSelect(dialog, () => Assert.Equal(2, ((MQOMeshLoader)LoadedModel(dialog)).getMaterialCount()), model);
            }
        }

        [Fact]
        public void RenderersWhoseEffectFailedStillTerminate()
        {
            // The test host runs where there is no 3DDialog.fxo, so each renderer shows why the
            // effect failed; the timer closes that message.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "3DDialog.fxo")));
            // Unlike the timer in ShowAndSelect, this one is never stopped, so it keeps answering
            // OK every 50 ms while each renderer in turn reports its failed effect.
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    form.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            // A bare Control is enough as the render target, and it is disposed after both
            // renderers have terminated.
            using (Control control = new Control())
            {
                ImagePreviewRenderer image = new ImagePreviewRenderer();
                image.InitializeGraphics(control);
                image.TerminateGraphics();
                ModelPreviewRenderer model = new ModelPreviewRenderer();
                model.InitializeGraphics(control);
                model.TerminateGraphics();
                // Neither renderer reports itself available after it has terminated.
                Assert.False(image.isAvailable() || model.isAvailable());
            }
            timer.Dispose();
        }

        [Fact]
        public void UnreadableFilesLeaveThePreviewEmpty() { RunApart("Unreadable"); }

        static void Unreadable()
        {
            // Both dialogs run one after the other in the same child process.
            using (Open3DFileDialog dialog = new Open3DFileDialog(Open3DFileDialog.Type.Texture, null))
            {
                // An unreadable PNG leaves Usage null.
                ShowAndSelect(dialog, () => Assert.Null(dialog.imageRenderer.Usage), Broken("broken.png"));
            }
            using (Open3DFileDialog dialog = new Open3DFileDialog(Open3DFileDialog.Type.Mesh, null))
            {
                // An unreadable model leaves the renderer's loader field null.
                ShowAndSelect(dialog, () => Assert.Null(LoadedModel(dialog)), Broken("broken.mqo"));
            }
        }
    }
}
