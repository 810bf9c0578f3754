/*
 * Demo window whose File menu opens Open3DFileDialog instances for texture images, normal maps and
 * .mqo meshes, each starting in its own folder under the application directory. OnApplicationIdle
 * raises SubIdle in a loop while the message queue is empty. Each dialog's Render is subscribed to
 * SubIdle only while that dialog is shown, so it receives idle calls only during that time. The
 * path picked in the texture dialog is kept and handed to the other two dialogs when they are
 * created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.IO;
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace IO
{
    /// <summary>
    /// Example Demo used to demonstrate the use/implementation
    /// of the OpenTextureDialog
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        #region Message structure

        /// <summary>
        /// Matches the native MSG layout (window, message id, wParam, lParam, time, cursor point)
        /// so PeekMessage can fill it.
        /// </summary>
        public struct Message
        {
            public IntPtr hWnd;
            public int msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public System.Drawing.Point p;
        }
        #endregion
        #region P/Invoke
        [SuppressUnmanagedCodeSecurity]
        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern bool PeekMessage(out Message msg, IntPtr hWnd, uint messageFilterMin, uint messageFilterMax, uint flags);
        /// <summary>
        /// Declares the high-resolution timer calls: one gives counts per second, the other the
        /// current count.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("kernel32")]
        public static extern bool QueryPerformanceFrequency(out long PerformanceFrequency);
        [SuppressUnmanagedCodeSecurity]
        [DllImport("kernel32")]
        public static extern bool QueryPerformanceCounter(out long PerformanceCount);
        #endregion
        private event EventHandler SubIdle;	// This field is effectively a list of all listening delegates
        /// <summary>
        /// True while no message is waiting for this thread. A null window and a 0 to 0 filter
        /// match every message, and flags 0 peeks without removing anything, so any message stays
        /// queued for normal processing.
        /// </summary>
        bool AppStillIdle
        {
            get
            {
                Message msg;
                return !PeekMessage(out msg, IntPtr.Zero, 0, 0, 0);
            }
        }
        /// <summary>
        /// Does nothing while the form is hidden or minimized. Otherwise it raises SubIdle about
        /// once per millisecond until a message arrives, then returns so that message can be
        /// handled.
        /// </summary>
        public void OnApplicationIdle(object sender, EventArgs e)
        {
            if (!Visible) return;
            if (WindowState == FormWindowState.Minimized) return;
            while (AppStillIdle)
            {
                // The event is null while nothing is subscribed.
                if (SubIdle != null) SubIdle(sender, e);   // Raise the event
                System.Threading.Thread.Sleep(1);
            }
        }
     
        #region form controls

        private MenuStrip mainMenu;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openTextureImageMenu;
        private System.Windows.Forms.ToolStripMenuItem openNormalMapImageMenu;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem openMQOMenu;
        #endregion


        #region component designer methods

        private System.ComponentModel.IContainer components = null;
        #endregion

        public Form1()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Null until a texture dialog closes with OK; passed as the second constructor argument of
        /// the normal-map and mesh dialogs.
        /// </summary>
        private string textureImageFile; 

        #region event callback methods

        private void openTextureImageMenu_Click(object sender, EventArgs e)
        {
            using (CustomControls.Open3DFileDialog textureTest = new CustomControls.Open3DFileDialog(CustomControls.Open3DFileDialog.Type.Texture,null))
            {
                textureTest.StartLocation = CustomControls.Controls.AddonWindowLocation.Right;
                textureTest.DefaultViewMode = CustomControls.OS.FolderViewMode.Thumbnails;

                textureTest.OpenDialog.AddExtension = true;

                textureTest.OpenDialog.InitialDirectory = Path.Combine(Application.StartupPath,"textures");
                textureTest.OpenDialog.Filter = "TextureImage File |*.bmp;*.gif;*.jpeg;*.jpg;*.png;*.tif;*.tiff;*.tga;*.dds;*.hdr;*.exr";
                // Render is subscribed before ShowDialog, which blocks until the dialog closes. It
                // is removed after ShowDialog returns and before the using block disposes the
                // dialog.
                SubIdle += textureTest.Render;
                // Only show this dialog if the user didn't cancel out of it
                if (textureTest.ShowDialog(this) == DialogResult.OK)
                {
                    textureImageFile = textureTest.OpenDialog.FileName;
                }
                SubIdle -= textureTest.Render;
            }
        }

        private void openNormalMapImageMenu_Click(object sender, EventArgs e)
        {
            using (CustomControls.Open3DFileDialog textureTest = new CustomControls.Open3DFileDialog(CustomControls.Open3DFileDialog.Type.NormalMap,textureImageFile))
            {
                textureTest.StartLocation = CustomControls.Controls.AddonWindowLocation.Right;
                textureTest.DefaultViewMode = CustomControls.OS.FolderViewMode.Thumbnails;

                textureTest.OpenDialog.AddExtension = true;
                textureTest.OpenDialog.InitialDirectory = Path.Combine(Application.StartupPath, "normalmaps");
                textureTest.OpenDialog.Filter = "NormalMap File |*.bmp;*.gif;*.jpeg;*.jpg;*.png;*.tif;*.tiff;*.tga;*.dds;*.hdr;*.exr";
                SubIdle += textureTest.Render;
                // The result is not read here; only the texture dialog records the chosen file.
                textureTest.ShowDialog(this);
                SubIdle -= textureTest.Render;
            }
        }

        private void openMQOMenu_Click(object sender, EventArgs e)
        {
            using (CustomControls.Open3DFileDialog mqoTest = new CustomControls.Open3DFileDialog(CustomControls.Open3DFileDialog.Type.Mesh,textureImageFile))
            {
                mqoTest.StartLocation = CustomControls.Controls.AddonWindowLocation.Right;
                // Meshes are listed in the details view instead of as thumbnails.
                mqoTest.DefaultViewMode = CustomControls.OS.FolderViewMode.Details;

                mqoTest.OpenDialog.AddExtension = true;
                mqoTest.OpenDialog.InitialDirectory = Path.Combine(Application.StartupPath, "meshes");
                mqoTest.OpenDialog.Filter = "Metasequpoa File |*.mqo";

                SubIdle += mqoTest.Render;
                mqoTest.ShowDialog(this);
                SubIdle -= mqoTest.Render;
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }
        #endregion

        #region component designer generated code



        /// <summary>
        /// components is disposed only when it is set and disposing is true; the base class then
        /// releases the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the File menu in the order texture, normal map, mesh, exit, wires each item's
        /// Click handler and makes the form an MDI container.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openTextureImageMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.openNormalMapImageMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openMQOMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.mainMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu
            // 
            this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
            this.mainMenu.Location = new System.Drawing.Point(0, 0);
            this.mainMenu.Name = "mainMenu";
            this.mainMenu.Size = new System.Drawing.Size(632, 26);
            this.mainMenu.TabIndex = 1;
            this.mainMenu.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openTextureImageMenu,
            this.openNormalMapImageMenu,
            this.openMQOMenu,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(40, 22);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // openTextureImageMenu
            // 
            this.openTextureImageMenu.Name = "openTextureImageMenu";
            this.openTextureImageMenu.Size = new System.Drawing.Size(241, 22);
            this.openTextureImageMenu.Text = "Open &Texture Image";
            this.openTextureImageMenu.Click += new System.EventHandler(this.openTextureImageMenu_Click);
            // 
            // openNormalMapImageMenu
            // 
            this.openNormalMapImageMenu.Name = "openNormalMapImageMenu";
            this.openNormalMapImageMenu.Size = new System.Drawing.Size(241, 22);
            this.openNormalMapImageMenu.Text = "Open &NormalMap Image";
            this.openNormalMapImageMenu.Click += new System.EventHandler(this.openNormalMapImageMenu_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(241, 22);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // openMQOMenu
            // 
            this.openMQOMenu.Name = "openMQOMenu";
            this.openMQOMenu.Size = new System.Drawing.Size(241, 22);
            this.openMQOMenu.Text = "Open &Metasequoia 3D Model";
            this.openMQOMenu.Click += new System.EventHandler(this.openMQOMenu_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(632, 611);
            this.Controls.Add(this.mainMenu);
            this.IsMdiContainer = true;
            this.MainMenuStrip = this.mainMenu;
            this.Name = "Form1";
            this.Text = "Open Texture Dialog Demo";
            this.mainMenu.ResumeLayout(false);
            this.mainMenu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
