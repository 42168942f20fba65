/*
 * Drives the reader side of the server over NNTP through NewsClient: greeting and database
 * creation at start, session commands, group lists, POST and IHAVE, two posts at once, moving
 * between articles, XOVER and XHDR, and NEWNEWS. Expected replies are built from the first and
 * last article numbers that NewsClient.Group reads from a GROUP reply, and message-ids from those
 * numbers as <number@group>, so no test assumes fixed numbers. Each test creates groups under its
 * own names, as the database is shared with AdminTests and kept between tests.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SyriZa.Tests
{
	[Collection("Server")]
	public class NewsTests
	{
		[Fact]
		public void StartCreatesDatabaseAndGreets()
		{
			using (NewsClient client = new NewsClient()) {
				Assert.Equal("200 Welcome to the SyriZa News Server (GPL version).", client.Greeting);
			}
			// ServerFixture dropped the SyriZa database before starting the listener, so a Config
			// row with ID 1 shows that starting the server created the database and its settings.
			SqlConnection conn = new SqlConnection(ServerFixture.Database("SyriZa"));
			conn.Open();
			SqlDataReader reader = new SqlCommand("SELECT * FROM Config WHERE ID = 1", conn).ExecuteReader();
			Assert.True(reader.Read());
			conn.Close();
		}

		[Fact]
		public void Session()
		{
			using (NewsClient client = new NewsClient()) {
				Assert.StartsWith("100 ", client.Send("HELP"));
				Assert.Contains("XPosting server | groupname y | n", client.ReadList());
				Assert.StartsWith("200 ", client.Send("MODE READER"));
				Assert.Equal("500 Sorry, I do not yet support streaming.", client.Send("MODE STREAM"));
				Assert.Equal("500 Unknown parameter in mode command.", client.Send("MODE WRITER"));
				Assert.Matches("^111 [0-9]{14}$", client.Send("DATE"));
				Assert.Equal("202 Slave status noted.", client.Send("SLAVE"));
				Assert.Equal("500 Command not recognized.", client.Send("FOO"));
				// After the 205 reply to QUIT the server closes the connection, so the next read
				// reaches end of stream and returns null.
				Assert.StartsWith("205 ", client.Send("QUIT"));
				Assert.Null(client.ReadLine());
			}
		}

		[Fact]
		public void Groups()
		{
			// NEWGROUPS takes a two-digit-year date and time; one minute back lies before the
			// group created below, so that group counts as new.
			string before = DateTime.Now.AddMinutes(-1).ToString("yyMMdd HHmmss");
			using (NewsClient client = new NewsClient()) {
				client.Send("XCREATEGROUP test.groups n");
				Assert.StartsWith("215 ", client.Send("LIST"));
				Assert.Contains("test.groups 0 0 n", client.ReadList());
				Assert.StartsWith("215 ", client.Send("LIST OVERVIEW.FMT"));
				Assert.Equal(new[] { "Subject:", "From:", "Date:", "Message-ID:", "References:", "Bytes:", "Lines:" }, client.ReadList());
				// Group names match regardless of case; the reply gives the lower-case name with a
				// trailing space, and 0 0 0 for count, first and last of an empty group.
				Assert.Equal("211 0 0 0 test.groups ", client.Send("GROUP Test.Groups"));
				Assert.Equal("411 No such newsgroup available.", client.Send("GROUP test.none"));
				Assert.StartsWith("231 ", client.Send("NEWGROUPS " + before));
				Assert.Contains("test.groups 0 0 n", client.ReadList());
				// Send reads only the 231 status line, so ReadList gets just the list, which is
				// empty for a date one minute ahead.
				client.Send("NEWGROUPS " + DateTime.Now.AddMinutes(1).ToString("yyMMdd HHmmss"));
				Assert.Empty(client.ReadList());
			}
		}

		[Fact]
		public void PostAndIhave()
		{
			using (NewsClient client = new NewsClient()) {
				client.Send("XCREATEGROUP test.post");
				Assert.Equal("240 Article posted ok.", client.Post("Newsgroups: test.post\r\nSubject: posted"));
				// With a message-id Post sends IHAVE instead of POST, and the article is answered
				// with 235 instead of 240.
				Assert.Equal("235 Article transferred ok.", client.Post("Newsgroups: test.post\r\nSubject: sent", "<x@remote>"));
				long[] range = client.Group("test.post");
				Assert.Equal("211 2 " + range[0] + " " + range[1] + " test.post ", client.Send("GROUP test.post"));
				Assert.StartsWith("220 ", client.Send("ARTICLE " + range[0]));
				// The server gives the POSTed article, the first one here, a Message-ID of the
				// form <number@group>.
				Assert.Contains("Message-ID: <" + range[0] + "@test.post>", client.ReadList());

				Assert.Equal("441 Posting failed. No such newsgroup available.", client.Post("Newsgroups: test.none"));
				// An article without a Newsgroups header fails with the server-exception reply
				// rather than the missing-group reply.
				Assert.Equal("441 Posting failed, server exception.", client.Post("Subject: no group"));
				// IHAVE refuses with 435 both the id the server assigned and the id an earlier
				// IHAVE transferred.
				Assert.Equal("435 Article not wanted, do not send it.", client.Send("IHAVE <" + range[0] + "@test.post>"));
				Assert.Equal("435 Article not wanted, do not send it.", client.Send("IHAVE <x@remote>"));
			}
		}

		[Fact]
		public void PostsAtOnceGetTheirOwnNumbers()
		{
			using (NewsClient first = new NewsClient())
			using (NewsClient second = new NewsClient()) {
				first.Send("XCREATEGROUP test.once");
				// Hold the counter row, so that both posts wait for it.
				SqlConnection conn = new SqlConnection(ServerFixture.Database("SyriZa"));
				conn.Open();
				// The UPDATE in an open transaction locks the Config row holding messageIDCounter
				// until the transaction ends, without changing its value.
				SqlTransaction transaction = conn.BeginTransaction();
				SqlCommand cmd = new SqlCommand("UPDATE Config SET messageIDCounter = messageIDCounter WHERE ID = 1", conn);
				cmd.Transaction = transaction;
				cmd.ExecuteNonQuery();
				Task<string> one = Task.Run(() => first.Post("Newsgroups: test.once\r\nSubject: one"));
				Task<string> two = Task.Run(() => second.Post("Newsgroups: test.once\r\nSubject: two"));
				// One second gives both posts time to arrive and block; Rollback then releases the
				// lock and leaves the counter as it was.
				Thread.Sleep(1000);
				transaction.Rollback();
				conn.Close();
				Assert.Equal("240 Article posted ok.", one.Result);
				Assert.Equal("240 Article posted ok.", two.Result);
				long[] range = first.Group("test.once");
				// A count of 2 shows that both posts, let through at the same moment, were stored
				// as separate articles.
				Assert.Equal("211 2 " + range[0] + " " + range[1] + " test.once ", first.Send("GROUP test.once"));
			}
		}

		[Fact]
		public void Reading()
		{
			using (NewsClient client = new NewsClient()) {
				// Article commands need a selected group first, and in an empty group NEXT has no
				// current article to move from.
				Assert.Equal("412 Please select a news group first.", client.Send("ARTICLE 1"));
				client.Send("XCREATEGROUP test.read");
				client.Group("test.read");
				Assert.Equal("420 No current article selected.", client.Send("NEXT"));
				client.Post("Newsgroups: test.read\r\nSubject: one");
				client.Post("Newsgroups: test.read\r\nSubject: two");
				// Selecting the group again makes the first article current, so ARTICLE with no
				// argument returns range[0].
				long[] range = client.Group("test.read");
				// The group part is upper case to check that message-ids match regardless of case;
				// the HEAD reply begins with the id as sent.
				string id = "<" + range[1] + "@TEST.READ>";

				Assert.Equal("220 " + range[0] + " Article retrieved, head and body follow.", client.Send("ARTICLE"));
				Assert.Contains("Subject: one", client.ReadList());
				Assert.StartsWith("221 " + id, client.Send("HEAD " + id));
				Assert.Contains("Subject: two", client.ReadList());
				Assert.StartsWith("222 " + range[1], client.Send("BODY " + range[1]));
				// The body comes back as the line Hello. followed by an empty line.
				Assert.Equal(new[] { "Hello.", "" }, client.ReadList());
				// BODY by number made range[1] current, so STAT without an argument reports it,
				// and NEXT from there has nowhere to go.
				Assert.StartsWith("223 " + range[1], client.Send("STAT"));
				Assert.StartsWith("223 " + id, client.Send("STAT " + id));
				Assert.Equal("422 No next article in this group.", client.Send("NEXT"));
				// LAST steps back to the first article and then fails at the start; NEXT steps
				// forward again.
				Assert.StartsWith("223 " + range[0] + " <" + range[0] + "@test.read>", client.Send("LAST"));
				Assert.Equal("422 No previous article in this group.", client.Send("LAST"));
				Assert.StartsWith("223 " + range[1], client.Send("NEXT"));

				// An unknown number gives 423 within the group, an unknown message-id 430.
				Assert.Equal("423 No such article number in this group.", client.Send("ARTICLE 999"));
				Assert.Equal("430 No such article could be found.", client.Send("BODY <999@test.read>"));
			}
		}

		[Fact]
		public void Overview()
		{
			long[] range;
			using (NewsClient client = new NewsClient()) {
				client.Send("XCREATEGROUP test.over");
				for (int i = 0; i < 3; i++) client.Post("Newsgroups: test.over\r\nSubject: over " + i);
				range = client.Group("test.over");
			}
			// A new connection reads the last article number from Config.
			using (NewsClient client = new NewsClient()) {
				client.Group("test.over");
				// A range ending in a dash runs to the group's last article, so all three posts
				// are listed.
				Assert.StartsWith("224 ", client.Send("XOVER " + range[0] + "-"));
				Assert.Equal(3, client.ReadList().Count);
				client.Send("XOVER " + range[1]);
				// Overview fields are separated by tabs: number, subject, from, date, message-id,
				// references, bytes and lines; here date, references, bytes and lines come back
				// empty.
				Assert.Equal(range[1] + "\tover 2\ttester@example.org\t\t<" + range[1] + "@test.over>\t\t\t", client.ReadList()[0]);
				// XHDR gives the number, a space and the header value for each article in the
				// range, both ends included.
				Assert.StartsWith("221 ", client.Send("XHDR subject " + range[0] + "-" + (range[0] + 1)));
				Assert.Equal(new[] { range[0] + " over 0", (range[0] + 1) + " over 1" }, client.ReadList());
				client.Send("XHDR subject " + (range[0] + 1) + "-");
				Assert.Equal(new[] { (range[0] + 1) + " over 1", range[1] + " over 2" }, client.ReadList());
				// A command that fails on its input ends the connection.
				Assert.Null(client.Send("XOVER abc"));
			}
		}

		[Fact]
		public void NewNews()
		{
			string before = DateTime.Now.AddMinutes(-1).ToString("yyMMdd HHmmss");
			using (NewsClient client = new NewsClient()) {
				client.Send("XCREATEGROUP test.new");
				client.Send("XCREATEGROUP other.new");
				client.Post("Newsgroups: test.new\r\nSubject: new");
				client.Post("Newsgroups: other.new\r\nSubject: other");
				// Each group holds one article, so its last number builds that article's
				// message-id.
				string mine = "<" + client.Group("test.new")[1] + "@test.new>";
				string other = "<" + client.Group("other.new")[1] + "@other.new>";

				// NEWNEWS takes a group pattern: * matches every group, test.* only names with
				// that prefix, and a plain name one group.
				Assert.StartsWith("230 ", client.Send("NEWNEWS * " + before));
				List<string> all = client.ReadList();
				Assert.Contains(mine, all);
				Assert.Contains(other, all);
				client.Send("NEWNEWS test.* " + before);
				List<string> prefixed = client.ReadList();
				Assert.Contains(mine, prefixed);
				Assert.DoesNotContain(other, prefixed);
				client.Send("NEWNEWS other.new " + before);
				Assert.Equal(new[] { other }, client.ReadList());
				// A date one minute ahead lists nothing.
				client.Send("NEWNEWS * " + DateTime.Now.AddMinutes(1).ToString("yyMMdd HHmmss"));
				Assert.Empty(client.ReadList());
			}
		}
	}
}
