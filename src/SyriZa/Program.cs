using System;
using SyriZa.NNTP;

namespace SyriZa
{
	/// <summary>
	/// Starts the SyriZa News Server; Ctrl+C stops it.
	/// </summary>
	internal class Program
	{
		static void Main()
		{
			NNTPListener listener = new NNTPListener();
			Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) {
				e.Cancel = true;
				listener.StopService();
			};
		}
	}
}
