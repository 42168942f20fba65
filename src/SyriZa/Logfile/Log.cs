using System;
using System.IO;

namespace SyriZa.Logfile
{
	/// <summary>
	/// Appends time-stamped lines to SyriZa.log in the working directory.
	/// </summary>
	internal class Log
	{
		private static object fileLock = new object();

		public void WriteLine(string message)
		{
			lock (fileLock) {
				File.AppendAllText("SyriZa.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
			}
		}
	}
}
