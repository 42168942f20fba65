/*
 * Checks the administrative commands XCREATEGROUP, XPOSTING, XDELETEGROUP and XDELETEMESSAGE by
 * their exact reply lines, each test opening its own NewsClient connections to the one server that
 * ServerFixture starts. Every test works on groups under its own names, since all tests share that
 * server's database and nothing is reset between them.
 */
using Xunit;

namespace SyriZa.Tests
{
	/// <summary>
	/// Joins the xUnit collection whose fixture is ServerFixture, so these tests share its listener
	/// and do not run in parallel with the other classes of that collection.
	/// </summary>
	[Collection("Server")]
	public class AdminTests
	{
		[Fact]
		public void XCreateGroup()
		{
			using (NewsClient client = new NewsClient()) {
				Assert.Equal("211 Group created.", client.Send("XCREATEGROUP test.create y"));
				client.Send("LIST");
				// A new group is listed with two zero article numbers, followed by the posting
				// flag it was created with.
				Assert.Contains("test.create 0 0 y", client.ReadList());
				Assert.Equal("411 That group already exists.", client.Send("XCREATEGROUP test.create"));
				// Only y or n is taken as the flag, and a missing group name is refused the same
				// way.
				Assert.StartsWith("500 ", client.Send("XCREATEGROUP test.flag x"));
				Assert.StartsWith("500 ", client.Send("XCREATEGROUP"));
			}
		}

		[Fact]
		public void XPosting()
		{
			using (NewsClient client = new NewsClient()) {
				client.Send("XCREATEGROUP test.closed");
				Assert.Equal("241 Setting changed.", client.Send("XPOSTING test.closed n"));
				Assert.Equal("440 You may not post to this newsgroup.", client.Post("Newsgroups: test.closed"));
				Assert.Equal("411 There is no such group.", client.Send("XPOSTING test.none n"));
				// The name server switches posting off for the whole server rather than for one
				// group.
				Assert.Equal("241 Setting changed.", client.Send("XPOSTING server n"));
			}
			// The finally turns server posting back on even when an assertion fails, so later
			// tests on the shared server are greeted with 200 and may post.
			try {
				using (NewsClient client = new NewsClient()) {
					// A connection opened while server posting is off gets the read-only 201
					// greeting, and both POST and IHAVE are refused.
					Assert.Equal("201 Welcome to the SyriZa News Server (GPL version), read only.", client.Greeting);
					Assert.Equal("440 Posting not allowed.", client.Send("POST"));
					Assert.Equal("435 Article not wanted, do not send it.", client.Send("IHAVE <new@remote>"));
				}
			} finally {
				using (NewsClient client = new NewsClient()) {
					client.Send("XPOSTING server y");
				}
			}
			using (NewsClient client = new NewsClient()) {
				Assert.StartsWith("200 ", client.Greeting);
			}
		}

		[Fact]
		public void XDeleteGroup()
		{
			using (NewsClient client = new NewsClient()) {
				client.Send("XCREATEGROUP test.gone");
				client.Post("Newsgroups: test.gone");
				long[] range = client.Group("test.gone");
				// The group holds one article, so range[0] equals range[1]; a range starting at 0
				// lies below it and is refused, leaving the group for the next delete.
				Assert.Equal("411 Provided article numbers out of boundary.", client.Send("XDELETEGROUP test.gone 0 " + range[1]));
				Assert.Equal("411 No such newsgroup available.", client.Send("XDELETEGROUP test.none 0 0"));
				Assert.Equal("211 Newsgroup and all related messages deleted.", client.Send("XDELETEGROUP test.gone " + range[0] + " " + range[1]));
				Assert.StartsWith("411 ", client.Send("GROUP test.gone"));
				// Message-ids take the form <number@group>, so the deleted article can no longer
				// be found by its id.
				Assert.Equal("430 No such article could be found.", client.Send("STAT <" + range[0] + "@test.gone>"));
			}
		}

		[Fact]
		public void XDeleteMessage()
		{
			using (NewsClient client = new NewsClient()) {
				client.Send("XCREATEGROUP test.delete");
				client.Post("Newsgroups: test.delete");
				client.Post("Newsgroups: test.delete");
				long[] range = client.Group("test.delete");
				// The article is named both by message-id and by number; afterwards GROUP counts
				// one article and that number is gone.
				Assert.Equal("221 Delete command executed.", client.Send("XDELETEMESSAGE <" + range[0] + "@test.delete> " + range[0]));
				Assert.StartsWith("211 1 ", client.Send("GROUP test.delete"));
				Assert.Equal("423 No such article number in this group.", client.Send("ARTICLE " + range[0]));
				// Without both arguments the command is refused with 500.
				Assert.StartsWith("500 ", client.Send("XDELETEMESSAGE " + range[1]));
			}
		}

		[Fact]
		public void OnlyLocalConnections()
		{
			using (NewsClient client = new NewsClient("127.0.0.2")) {
				client.Send("HELP");
				// HELP leaves out the administrative commands for such a connection, and each of
				// them gets 503 even when its group does not exist.
				Assert.DoesNotContain("XCreateGroup groupname [y | n]", client.ReadList());
				foreach (string command in new[] { "XCREATEGROUP test.remote", "XPOSTING server n", "XDELETEGROUP test.remote 0 0", "XDELETEMESSAGE <1@test.remote> 1" }) {
					Assert.Equal("503 This command requires a local connection to the server.", client.Send(command));
				}
			}
		}
	}
}
