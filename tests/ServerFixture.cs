using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SyriZa.NNTP;
using Xunit;

namespace SyriZa.Tests
{
	/// <summary>
	/// One server for all tests: drops the SyriZa database, then starts the listener as the program does.
	/// </summary>
	public class ServerFixture : IDisposable
	{
		private NNTPListener listener;

		// A connection string to the given database, with the server's login.
		internal static string Database(string name)
		{
			return "Server=(local)\\SyriZa;Database=" + name + ";" + NNTPServer.dbLogin;
		}

		public ServerFixture()
		{
			SqlConnection conn = new SqlConnection(Database("master"));
			conn.Open();
			// Dropping the database makes the listener build it anew, which
			// StartCreatesDatabaseAndGreets checks.
			new SqlCommand("DROP DATABASE IF EXISTS [SyriZa]", conn).ExecuteNonQuery();
			conn.Close();

			listener = new NNTPListener();
			// Polls up to 300 times, 100 ms apart, about 30 seconds, for port 119 to accept. If it
			// never does, the constructor still returns and the tests fail on connect.
			for (int i = 0; i < 300; i++) {
				try {
					new TcpClient("127.0.0.1", 119).Close();
					return;
				} catch (SocketException) {
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose()
		{
			listener.StopService();
		}
	}

	[CollectionDefinition("Server")]
	public class ServerCollection : ICollectionFixture<ServerFixture>
	{
	}

	/// <summary>
	/// A news reader connected to 127.0.0.1 port 119, from the given local address.
	/// </summary>
	internal class NewsClient : IDisposable
	{
		private TcpClient tcp;
		private StreamReader reader;
		private StreamWriter writer;
		public string Greeting;

		public NewsClient(string localAddress = "127.0.0.1")
		{
			// Port 0 takes any free port. Binding sets the source address, by which the server
			// tells local from remote.
			tcp = new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), 0));
			tcp.Connect("127.0.0.1", 119);
			// A missing reply fails the test after 10 s instead of hanging it.
			tcp.GetStream().ReadTimeout = 10000;
			reader = new StreamReader(tcp.GetStream(), Encoding.ASCII);
			writer = new StreamWriter(tcp.GetStream(), Encoding.ASCII);
			writer.NewLine = "\r\n";
			writer.AutoFlush = true;
			Greeting = reader.ReadLine();
		}

		public string Send(string line)
		{
			writer.WriteLine(line);
			return reader.ReadLine();
		}

		public string ReadLine()
		{
			return reader.ReadLine();
		}

		// The lines of a multi-line reply, up to its closing dot.
		public List<string> ReadList()
		{
			List<string> lines = new List<string>();
			for (string line = reader.ReadLine(); line != "."; line = reader.ReadLine()) lines.Add(line);
			return lines;
		}

		// POST, or IHAVE when a message-id is given, of an article with these header lines; returns the last reply.
		public string Post(string headers, string ihave = null)
		{
			string reply = Send(ihave == null ? "POST" : "IHAVE " + ihave);
			// 340 invites a POST article and 335 an IHAVE one; any other reply is returned as it
			// is.
			if (!reply.StartsWith("340") && !reply.StartsWith("335")) return reply;
			// The whole article goes as one write, ending in the lone dot; the reply read is the
			// one after it.
			return Send(headers + "\r\nFrom: tester@example.org\r\n\r\nHello.\r\n.");
		}

		// Article number range of a group: first and last from the GROUP reply.
		public long[] Group(string name)
		{
			string[] reply = Send("GROUP " + name).Split(' ');
			// The GROUP reply is "211 count first last name", so fields 2 and 3 are first and
			// last.
			return new long[] { long.Parse(reply[2]), long.Parse(reply[3]) };
		}

		public void Dispose()
		{
			tcp.Close();
		}
	}
}
