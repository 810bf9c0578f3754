/*
 * Starts the Windows Forms application: builds the main form, hooks its idle handler to the
 * application's idle event, then runs the message loop.
 */
using System;
using System.Windows.Forms;

namespace IO
{
	static class Program
	{
		/// <summary>
		/// アプリケーションのメインエントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Form1 form = new Form1();
			Application.Idle += new EventHandler(form.OnApplicationIdle);
			Application.Run(form);
		}
	}
}
