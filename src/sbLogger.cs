/*
 * Switches a file trace listener on and off, and records environment details through Trace each
 * time it is switched on. Enable(bool) keeps the current setting in a static flag, so a repeated
 * call with the same value does nothing. Switching on first closes any earlier listener and
 * stream, creates the log file, adds a listener for it and only then writes the details, so they
 * reach the new file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Globalization;

namespace sbPopper
{
	class sbLogger
	{
		// DATA
		static private Stream mLogFile;
		static private TextWriterTraceListener mTextListener;

		static private bool state = false;

		public static void Enable(bool b)
		{
			if (b == state)
			{ return; }
			if (b == true)
			{ Enable(); state = true; return; }
			Disable(); state = false;
		}

		static private void Enable()
		{
			Disable();

			Trace.AutoFlush = true;

			try
			{
				// File.Create overwrites an existing log, so each switch-on starts an empty file
				// in the working directory.
				mLogFile = File.Create("sbLogger.log");
			}
			catch (System.Exception e)
			{
				Trace.TraceError("sbLogger Create - " + e.ToString());
			}

			// If the file could not be created, no listener is added and the details below reach
			// only the other configured listeners.
			if (mLogFile != null)
			{
				mTextListener = new TextWriterTraceListener(mLogFile);
				mTextListener.Name = "sbLogger";
				Trace.Listeners.Add(mTextListener);
			}

			// must be EXECUTED after(!) the listener has been added!
			WriteEnvironmentInfoToTrace();
		}

		static private void Disable()
		{
			if (mTextListener != null)
			{
				// The listener is taken out of the collection before it is closed, so later Trace
				// calls do not write to it.
				if (Trace.Listeners.Contains(mTextListener))
				{
					Trace.Listeners.Remove(mTextListener);
				}
				mTextListener.Close();
				mTextListener = null;
			}

			if (mLogFile != null)
			{
				mLogFile.Close();
				mLogFile = null;
			}
		}

		public static void WriteEnvironmentInfoToTrace()
		{
			Trace.TraceInformation(DateTime.Now.ToString() + " - Start of sbLogger");

			// version of this program
			Version v = Assembly.GetExecutingAssembly().GetName().Version;
			Trace.TraceInformation("Version: " + v.ToString());

			// OS version
			Trace.TraceInformation("Operating system: " + Environment.OSVersion.ToString());

			// name of computer and user
			Trace.TraceInformation("Computer name: " + Environment.MachineName);
			Trace.TraceInformation("User name: " + Environment.UserName);

			// version of .NET runtime
			Trace.TraceInformation("CLR runtime version: " + Environment.Version.ToString());

			// command-line
			Trace.TraceInformation("Command line: " + Environment.CommandLine);

			// trace listeners
			Trace.TraceInformation("Number of configured trace listeners = " +
										Trace.Listeners.Count.ToString(CultureInfo.CurrentCulture));
			foreach (TraceListener tl in Trace.Listeners)
			{
				Trace.TraceInformation("Trace listener name = " + tl.Name);
				Trace.TraceInformation("               type = " + tl.GetType().ToString());
			}
		}
	}
}
