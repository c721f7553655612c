/*
 * Runs the program only when no other process already holds the named mutex, then calls Start and
 * runs a message loop that has no main form.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace sbPopper
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.SetCompatibleTextRenderingDefault(false);
			bool createdNew;
			Mutex mutex = new Mutex(true, "SYNOREN-sbPopper", out createdNew);
			if (!createdNew)
			{
				MessageBox.Show("Another instance of sbPopper is already running.");
				return;
			}

			Main m = new Main();
			m.Start();

			Application.Run();
			// Keeps the mutex reachable until the message loop ends.
			GC.KeepAlive(mutex);
		}
	}
}
