/*
 * Serves one NNTP news client over a socket on a worker thread, keeping articles and newsgroup
 * records in a SQL Server database. Start stores the accepted socket and starts the thread, which
 * runs Run. Run reads the server configuration, sends the greeting, then cuts the incoming bytes
 * into lines. Each line goes to MessageHandler, which parses a command word and its parameters
 * into shared fields and calls one cmd method. While the posting flag is set, lines are collected
 * into the article buffer instead, and a lone "." hands the buffer to cmdPostArticle. Connection
 * state lives in instance fields (selected group, current article number, posting flags), and each
 * database command opens and closes its own connection.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Data.SqlClient;
using SyriZa.Logfile;

namespace SyriZa.NNTP
{
	/// <summary>
	/// A worker thread serving one news client connection.
	/// </summary>
	internal class NNTPServer 
	{
		/// <summary>
		/// Static, so one Log instance is shared by the worker threads of every connection.
		/// </summary>
		private static Log log = new Log();
			
		/// <summary>
		/// Text of the article row most recently read; getHeader parses this field, so a caller
		/// must assign it before calling getHeader.
		/// </summary>
		private string article;
		/// <summary>
		/// Upper-cased command word of the latest line, set by MessageHandler before dispatch.
		/// </summary>
		private string cmd;
		/// <summary>
		/// Controls Run's receive loop; cmdQuit clears it, and the loop ends after the lines
		/// already buffered are handled.
		/// </summary>
		private bool running;

		// The database login comes from the settings SYRIZA_DB_USER and SYRIZA_DB_PASSWORD.
		internal static string dbLogin = "User ID=" + Environment.GetEnvironmentVariable("SYRIZA_DB_USER") +
			";Password=" + Environment.GetEnvironmentVariable("SYRIZA_DB_PASSWORD");
		/// <summary>
		/// Built per instance from the static login; points at the named instance SyriZa on the
		/// local machine and the database SyriZa.
		/// </summary>
		private string dbConnstring = "Server=(local)\\SyriZa;Database=SyriZa;" + dbLogin;

		/// <summary>
		/// Group name as stored in the database, set by GROUP; empty until then, and article
		/// commands answer 412 while it is empty.
		/// </summary>
		private string currentGroup = "";
		/// <summary>
		/// Current article number; 0 means none is selected. GROUP sets it to the group's first
		/// article, and LAST, NEXT, STAT, ARTICLE, HEAD and BODY move it.
		/// </summary>
		private long currentArticleNum = 0;

		/// <summary>
		/// Highest article number known to this connection, loaded from Config at connect and
		/// raised by each post made here. XOVER and XHDR use it as the upper bound of an open range
		/// such as "5-".
		/// </summary>
		private long lastKnownArticleNum = 0;

		/// <summary>
		/// Accepted socket, set by Start before the thread runs and closed by Run when the session
		/// ends.
		/// </summary>
		private Socket client;
		private Thread workerThread;
		
		/// <summary>
		/// While true, Run appends incoming lines to articleToPost instead of parsing them as
		/// commands.
		/// </summary>
		private bool posting = false;
		/// <summary>
		/// Set by IHAVE. cmdPostArticle then keeps the offered Message-ID and answers 235 or 436
		/// instead of 240 or 441.
		/// </summary>
		private bool ihavetransfer = false;
		/// <summary>
		/// Posting flag of the selected group, set by GROUP and by XPosting for that group; it is
		/// true before any group is chosen.
		/// </summary>
		private bool postingallowed = true;
		/// <summary>
		/// Server-wide posting flag read from Config at connect; it gates POST, IHAVE and the MODE
		/// READER reply.
		/// </summary>
		private bool serverpostingallowed = true;
		/// <summary>
		/// Lines of the article being received, each followed by CRLF, without the terminating ".".
		/// </summary>
		private string articleToPost = "";

		/// <summary>
		/// Holds up to ten parameters. An eleventh token would index past the end and throw, and
		/// Run's catch then closes the connection.
		/// </summary>
		private string[] cmdParam = new string[10];
		/// <summary>
		/// Number of tokens after the command word, set by MessageHandler.
		/// </summary>
		private int cmdParamCount = 0;

		private bool localConnection = false;

		public NNTPServer()
		{
			// The thread is created here but not started; Start must be called once, with the
			// accepted socket.
			workerThread = new Thread(new ThreadStart(this.Run));
		}

		public void Start(Socket param)
		{
			// The socket is stored before the thread starts because Run uses client at once.
			client = param;
			workerThread.Start();
		}
		# region Protocol handling functions

	   private void sendMessage(string message)
		{
			// Each reply is ASCII-encoded and gets one CRLF appended. A multi-line text passed in
			// is sent as it is, with the terminator added only at its end.
			client.Send(System.Text.Encoding.ASCII.GetBytes(message + "\r\n"));
		}

		private void cmdHelp()
		{
			sendMessage("100 List of recognized commands follows.");
			sendMessage("Help");
			sendMessage("List");
			sendMessage("Group");
			sendMessage("Post");
			sendMessage("Slave");
			sendMessage("Mode reader | stream");
			sendMessage("XOver");
			sendMessage("XHDR");
			sendMessage("Article");
			sendMessage("Stat");
			sendMessage("Head");
			sendMessage("Body");
			sendMessage("Last");
			sendMessage("Next");
			sendMessage("Ihave");
			sendMessage("Newgroups");
			sendMessage("Newnews");
			sendMessage("Date");
			sendMessage("Quit");
			// The administration commands are listed only to local connections, which matches the
			// checks in their handlers.
			if (localConnection) {
				sendMessage("XDeleteMessage msgid articleid");
				sendMessage("XCreateGroup groupname [y | n]");
				sendMessage("XDeleteGroup groupname firstarticle lastarticle");
				sendMessage("XPosting server | groupname y | n");
			}
			sendMessage(".");   
		}

		private void cmdXDeleteMessage()
		{
			if (!localConnection) {
				sendMessage("503 This command requires a local connection to the server.");
				return;
			}
			if (cmdParamCount!=2) {
				sendMessage("500 Syntax error in command. Usage: XDeleteMessage messageid articleid");
				return;
			}
			
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();

			SqlCommand cmd = new SqlCommand();
			cmd.Connection=conn;

			cmd.CommandText = "DELETE FROM news WHERE ( articleid = @articleid ) and ( messageid = @messageid )";
			cmd.Parameters.AddWithValue("@articleid", cmdParam[1]);
			cmd.Parameters.AddWithValue("@messageid", cmdParam[0]);
			cmd.ExecuteNonQuery();

			// Without an "@", IndexOf returns -1, so the whole id is taken and only its last
			// character is dropped.
			string groupname = cmdParam[0].Substring(cmdParam[0].IndexOf("@")+1);
			groupname = groupname.Substring(0, groupname.Length-1);
			cmd.CommandText="SELECT * FROM newsgroups WHERE groupname = @groupname";
			// The parameter is added to the same command, so @articleid and @messageid stay in its
			// collection beside @groupname.
			cmd.Parameters.AddWithValue("@groupname", groupname);
			SqlDataReader reader = cmd.ExecuteReader();
			reader.Read();

	
			if (!reader.HasRows) {
				conn.Close();
				sendMessage("221 Delete command sent, but unable to decrement messagecounter.");
				return;
			}

			// In the newsgroups rows read by this class, column 0 is GroupID, 1 the name, 3 the
			// posting flag, 4 the first article, 5 the last article and 6 the article count. The
			// count is floored at 0.
			long articlecounter = reader.GetInt64(6); articlecounter--;
			if (articlecounter<0) articlecounter=0;

			reader.Close();

			string sql;
			// The count is written as a literal number, while @groupname is still bound from the
			// SELECT above.
			sql = "UPDATE newsgroups SET NumberOfArticles = " + articlecounter.ToString() + " ";
			sql = sql+"WHERE groupname = @groupname";

			cmd.CommandText=sql;
			cmd.ExecuteNonQuery();
			
			conn.Close();

			sendMessage("221 Delete command executed.");
		}

		private void cmdXCreateGroup()
		{
			// Creates a group row with a new GUID, the lower-cased name, posting flag Y or N
			// (default Y), zero counters and a creation stamp. MessageHandler upper-cases
			// parameters, so "y" arrives here as "Y".
			if (!localConnection) {
				sendMessage("503 This command requires a local connection to the server.");
				return;
			}
			if (cmdParamCount<1 || cmdParamCount>2) {
				sendMessage("500 Syntax error in command. Usage: XCreateGroup groupname [y | n].");
				return;
			}
			if (cmdParamCount==2) {
				// The test is a substring test on "YN", so any token that occurs in "YN" is
				// accepted.
				if (("YN").IndexOf(cmdParam[1]) == -1) {
					sendMessage("500 Syntax error in command. Usage: XCreateGroup groupname [y | n].");
					return;
				}
			} else cmdParam[1]="Y";
			try {
				SqlConnection conn = new SqlConnection(dbConnstring);
				conn.Open();
	
	
				SqlCommand cmdexists = new SqlCommand("SELECT * FROM newsgroups WHERE groupname = @Groupname", conn);
				cmdexists.Parameters.AddWithValue("@Groupname", cmdParam[0].ToLower());
				SqlDataReader reader = cmdexists.ExecuteReader();
				reader.Read();
				// The duplicate check uses the lower-cased name, the same form that is inserted
				// below.
				if (reader.HasRows) {		
					sendMessage("411 That group already exists.");
					conn.Close();
					return;
				}
				reader.Close();
	
				string sql;
				sql = "INSERT INTO newsgroups (GroupID, Groupname, Created, Postingallowed, FirstArticleID, LastArticleID, Numberofarticles) ";
				sql = sql + "VALUES( @GroupID, @Groupname, @Created, @Postingallowed, @FirstArticleID, @LastArticleID, @Numberofarticles )";
			
				cmdexists.CommandText = sql;
				cmdexists.Parameters.Clear();
	
				cmdexists.Parameters.Add("@GroupID",System.Data.SqlDbType.UniqueIdentifier);
				cmdexists.Parameters.Add("@Groupname",System.Data.SqlDbType.VarChar);
				cmdexists.Parameters.Add("@Created",System.Data.SqlDbType.VarChar);
				cmdexists.Parameters.Add("@Postingallowed",System.Data.SqlDbType.VarChar);
				cmdexists.Parameters.Add("@FirstArticleID",System.Data.SqlDbType.BigInt);
				cmdexists.Parameters.Add("@LastArticleID",System.Data.SqlDbType.BigInt);
				cmdexists.Parameters.Add("@Numberofarticles",System.Data.SqlDbType.BigInt);
				
				cmdexists.Parameters[0].Value = System.Guid.NewGuid();
				cmdexists.Parameters[1].Value = cmdParam[0].ToLower();
				// Created is stored as yyMMddHHmmss local time, with each part after the year
				// padded to two digits (month 7 becomes "07"). Value is an object, so +=
				// concatenates strings. NEWGROUPS compares this text against the client's date and
				// time.
				cmdexists.Parameters[2].Value = DateTime.Now.Year.ToString().Substring(2,2);
			
				string dt = DateTime.Now.Month.ToString();
				while (dt.Length < 2) dt = "0"+dt;
				cmdexists.Parameters[2].Value += dt;

				dt = DateTime.Now.Day.ToString();
				while (dt.Length < 2) dt = "0"+dt;
				cmdexists.Parameters[2].Value += dt;

				dt = DateTime.Now.Hour.ToString();
				while (dt.Length < 2) dt = "0"+dt;
				cmdexists.Parameters[2].Value += dt;

				dt = DateTime.Now.Minute.ToString();
				while (dt.Length < 2) dt = "0"+dt;
				cmdexists.Parameters[2].Value += dt;

				dt = DateTime.Now.Second.ToString();
				while (dt.Length < 2) dt = "0"+dt;
				cmdexists.Parameters[2].Value += dt;

				cmdexists.Parameters[3].Value = cmdParam[1];
				// New groups start with first, last and count at 0. cmdPostArticle treats a first
				// article of 0 as an empty group.
				cmdexists.Parameters[4].Value = 0L;
				cmdexists.Parameters[5].Value = 0L;
				cmdexists.Parameters[6].Value = 0L;

				cmdexists.ExecuteNonQuery();
	
				conn.Close();

				sendMessage("211 Group created.");
			} catch (Exception e) {
				// On a database error the exception is only logged and the client gets no reply.
				log.WriteLine("Exception caught: " + e.Message);
			}
		}

		private void cmdXDeleteGroup()
		{
			// Removes a group only when the caller repeats its stored first and last article
			// numbers, which acts as a confirmation.
			if (!localConnection) {
				sendMessage("503 This command requires a local connection to the server.");
				return;
			}
			if (cmdParamCount!=3) {
				sendMessage("500 Syntax error in command. Usage: XDeleteGroup groupname firstarticle lastarticle");
				return;
			}
			
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();
		
			SqlCommand cmdexists = new SqlCommand("SELECT * FROM newsgroups WHERE groupname = @groupname", conn);
			cmdexists.Parameters.AddWithValue("@groupname", cmdParam[0]);
			SqlDataReader reader = cmdexists.ExecuteReader();
			reader.Read();
			
			if (!reader.HasRows) {		
				sendMessage("411 No such newsgroup available.");
				conn.Close();
				return;
			}
			Guid groupid = reader.GetGuid(0);
			long firstarticlenum = reader.GetInt64(4);
			long lastarticlenum = reader.GetInt64(5);

			// The numbers are compared as text: stored values 1 and 57 need the parameters "1" and
			// "57", and "01" is refused.
			if ((firstarticlenum.ToString()!=cmdParam[1]) || 
				(lastarticlenum.ToString()!=cmdParam[2])) {
				sendMessage("411 Provided article numbers out of boundary.");
				conn.Close();
				return;
			}
			reader.Close();

			// @groupname is still attached from the SELECT, so the DELETE reuses it.
			cmdexists.CommandText = "DELETE FROM newsgroups WHERE (groupname = @groupname)";

			cmdexists.ExecuteNonQuery();

			conn.Close();

			sendMessage("211 Newsgroup and all related messages deleted.");
		}

		private void cmdXPosting()
		{
			// A first parameter of SERVER (any case, since parameters are upper-cased) updates
			// Config row 1 and this connection's flag. Any other value is taken as a group name,
			// and that group's PostingAllowed is updated.
			if (!localConnection) {
				sendMessage("503 This command requires a local connection to the server.");
				return;
			}
			if(cmdParamCount!=2) {
				sendMessage("500 Syntax error in command. Usage: XPosting Server | Groupname y | n.");
				return;
			}
			if (("YN").IndexOf(cmdParam[1]) == -1) {
				sendMessage("500 Syntax error in command. Usage: XPosting Server | Groupname y | n.");
				return;
			}
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();

			SqlCommand cmd = new SqlCommand();
			cmd.Connection = conn;
			
			string sql;

			if (cmdParam[0]=="SERVER") {
				sql = "UPDATE Config SET serverpostingallowed = @serverpostingallowed ";
				sql = sql + "WHERE ID = 1";
				
				cmd.CommandText = sql;
				cmd.Parameters.Clear();
	
				cmd.Parameters.Add("serverpostingallowed",System.Data.SqlDbType.VarChar);
				cmd.Parameters[0].Value = cmdParam[1];

				cmd.ExecuteNonQuery();
				// Only this connection's cached flag changes now; other workers read Config only
				// when their connection starts.
				serverpostingallowed = (cmdParam[1]=="Y");
			} else {
				cmd.CommandText="SELECT * FROM newsgroups WHERE groupname = @groupname";
				cmd.Parameters.AddWithValue("@groupname", cmdParam[0]);
				SqlDataReader reader = cmd.ExecuteReader();
				reader.Read();
	
				if (!reader.HasRows) {
					sendMessage("411 There is no such group.");
					conn.Close();
					return;
				}
				reader.Close();
				sql = "UPDATE newsgroups SET  PostingAllowed = @Postingallowed ";
				sql = sql+"WHERE groupname = @groupname";

				cmd.CommandText = sql;
				cmd.Parameters.Clear();
	
				cmd.Parameters.Add("Postingallowed",System.Data.SqlDbType.VarChar);
				cmd.Parameters[0].Value = cmdParam[1];
				cmd.Parameters.AddWithValue("@groupname", cmdParam[0]);

				cmd.ExecuteNonQuery();

				// currentGroup holds the stored name while cmdParam[0] is upper-cased, so the
				// cached flag is refreshed only when the two strings are exactly equal.
				if (currentGroup == cmdParam[0]) postingallowed = (cmdParam[1]=="Y");
			}
			conn.Close();
			sendMessage("241 Setting changed.");
		}

		private void cmdDate()
		{
			// Replies 111 with UTC time as yyyyMMddHHmmss, padding each part after the year to two
			// digits. Each part reads UtcNow separately.
			string outstr = System.DateTime.UtcNow.Year.ToString();

			string dt = System.DateTime.UtcNow.Month.ToString();
			while (dt.Length < 2) dt ="0"+dt;
			outstr +=dt;

			dt = System.DateTime.UtcNow.Day.ToString();
			while (dt.Length < 2) dt ="0"+dt;
			outstr +=dt;

			dt = System.DateTime.UtcNow.Hour.ToString();
			while (dt.Length < 2) dt ="0"+dt;
			outstr +=dt;

			dt = System.DateTime.UtcNow.Minute.ToString();
			while (dt.Length < 2) dt ="0"+dt;
			outstr +=dt;

			dt = System.DateTime.UtcNow.Second.ToString();
			while (dt.Length < 2) dt ="0"+dt;
			outstr +=dt;

			sendMessage("111 "+outstr);
		}

		private void cmdQuit()
		{
			sendMessage("205 Closing connection. Catch you on the next run!");			
			// Lines that arrived in the same receive as QUIT are still dispatched before Run's
			// loop checks this flag.
			running = false;
		}

		private void cmdSlave()
		{
			// Only acknowledged; no state changes.
			sendMessage("202 Slave status noted.");
		}

		private void cmdNewGroups()
		{
			// Joins the date and time parameters and lists groups whose Created text sorts after
			// them. A six-digit yyMMdd plus a six-digit HHmmss lines up with the twelve-character
			// stored stamp. Further parameters are ignored.
			if (cmdParamCount<2) {
				sendMessage("500 Syntax error in newgroups command, invalid amount of parameters.");
				return;
			}

			string subscript = cmdParam[0]+cmdParam[1];
			
			sendMessage("231 List of new newsgroups follows.");			
			
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();
	
			// created is compared as a string, so the order is lexical.
			SqlCommand cmdexists = new SqlCommand("SELECT * FROM newsgroups WHERE created > @created", conn);
			cmdexists.Parameters.AddWithValue("@created", subscript);
			SqlDataReader reader = cmdexists.ExecuteReader();
			while (reader.Read()) {
				// Each line gives the name, first and last article numbers, and y or n for
				// posting.
				string ngroup = reader.GetString(1)+" ";
				ngroup=ngroup+reader.GetInt64(4).ToString()+" ";
				ngroup=ngroup+reader.GetInt64(5).ToString()+" ";
				if (reader.GetString(3)=="Y") ngroup=ngroup+"y"; else ngroup=ngroup+"n";
				sendMessage(ngroup);	
			}
			conn.Close();
			sendMessage(".");
		}

		private void cmdNewNews()
		{
			// NEWNEWS takes a group pattern, a date and a time. It lists the message ids of
			// articles posted after date plus time whose Newsgroups header fits the pattern.
			if (cmdParamCount<3) {
				sendMessage("500 Syntax error in newnews command, invalid amount of parameters.");
				return;
			}
			sendMessage("230 List of new articles by message-id follows.");

			string subscript = cmdParam[1]+cmdParam[2];
			
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();

			SqlCommand cmdexists = new SqlCommand("SELECT * FROM news WHERE posted > @posted", conn);
			cmdexists.Parameters.AddWithValue("@posted", subscript);
			SqlDataReader reader = cmdexists.ExecuteReader();
		
			// "*" alone matches every article. A pattern with a star is cut at the star and its
			// prefix is looked for anywhere in the upper-cased header, so "COMP.*" becomes "COMP."
			// and matches "alt.x,comp.lang". Without a star the whole header must equal the
			// pattern.
			string ngroup = cmdParam[0].ToUpper(); int posstr = ngroup.IndexOf("*");
			if (posstr!=-1) ngroup=ngroup.Substring(0,posstr);
			while (reader.Read()) {
				bool doit=false;
				// Column 4 of News holds the article text; assigning it here lets getHeader read
				// this row.
				article = reader.GetString(4);
				string groups = getHeader("newsgroups").ToUpper();
				if (cmdParam[0] == "*") doit=true;
					else {
						if (posstr != -1) {
							if (groups.IndexOf(ngroup) != -1) doit=true;
							} else {
							if (groups == ngroup) doit=true;
						}
				}
				// Column 3 of News is the message id.
				if (doit) sendMessage(reader.GetString(3));
			}
			conn.Close();
			sendMessage(".");
		}

		private void cmdLast()
		{	// RFC977 has it that last and next do not use the overview database.

			// Do we have a current newsgroup?
			if (currentGroup == "") {
				sendMessage("412 Please select a news group first.");
				return;
			}
			
			// Is amount of parameters ok?
			if (cmdParamCount!=0) {
				sendMessage("500 Syntax error in article command.");
				return;
			}
			if (currentArticleNum==0) {
				sendMessage("420 No current article selected.");
				return;
			}
			// Article numbers come from one server-wide counter, so neighbouring numbers may
			// belong to other groups. The loop therefore walks down one number at a time until it
			// finds a row whose Newsgroups header contains the current group name.
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();
	
			SqlCommand cmd = new SqlCommand("SELECT * FROM newsgroups WHERE groupname = @groupname", conn);
			cmd.Parameters.AddWithValue("@groupname", currentGroup);
			SqlDataReader reader = cmd.ExecuteReader();
			reader.Read();

			if (!reader.HasRows) {
				conn.Close();
				sendMessage("411 No such newsgroup.");
				return;
			}
			long firstArticleCounter = reader.GetInt64(4);
			long lastArticleCounter = reader.GetInt64(5);
			long numberOfArticles = reader.GetInt64(6);

			// Already at the group's first article, so there is nothing earlier.
			if (currentArticleNum == firstArticleCounter) {
				conn.Close();
				sendMessage("422 No previous article in this group.");
				return;
			}

			reader.Close();

			bool doit = false;
			long foundArticleNum = 0;
			string foundMessageId = "";

			// The comparison uses the value before the decrement: from 10 with first 5 the loop
			// tries 9, 8 and so on down to 5. If nothing matches, currentArticleNum ends one below
			// the first article.
			while (!doit && (currentArticleNum-- > firstArticleCounter)) {

				string sql = "SELECT * FROM News WHERE ArticleID = " + currentArticleNum.ToString();
				cmd = new SqlCommand(sql, conn);
				reader = cmd.ExecuteReader();
				reader.Read();

				if (reader.HasRows) {
					article = reader.GetString(4);
					string checkstr = getHeader("newsgroups");
					// A plain substring test on the raw header text.
					if (checkstr.IndexOf(currentGroup) != -1) {
						doit = true;
						// News columns: 2 is ArticleID and 3 is MessageID.
						foundArticleNum = reader.GetInt64(2);
						foundMessageId = reader.GetString(3);
					}
				}
				reader.Close();
			}
			conn.Close();
			if (doit) sendMessage("223 " + foundArticleNum + " " + foundMessageId + " Article retrieved, request text separately.");
				else sendMessage("422 No previous article in this group.");
		}

		private void cmdNext()
		{	// RFC977 has it that last and next do not use the overview database.

			// Do we have a current newsgroup?
			if (currentGroup == "") {
				sendMessage("412 Please select a news group first.");
				return;
			}
			
			// Is amount of parameters ok?
			if (cmdParamCount!=0) {
				sendMessage("500 Syntax error in article command.");
				return;
			}
			if (currentArticleNum==0) {
				sendMessage("420 No current article selected.");
				return;
			}
			// Mirrors cmdLast, walking upward through article numbers until a row belongs to the
			// current group.
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();
	
			SqlCommand cmd = new SqlCommand("SELECT * FROM newsgroups WHERE groupname = @groupname", conn);
			cmd.Parameters.AddWithValue("@groupname", currentGroup);
			SqlDataReader reader = cmd.ExecuteReader();
			reader.Read();

			if (!reader.HasRows) {
				conn.Close();
				sendMessage("411 No such newsgroup.");
				return;
			}
			long firstArticleCounter = reader.GetInt64(4);
			long lastArticleCounter = reader.GetInt64(5);
			long numberOfArticles = reader.GetInt64(6);

			// Already at the group's last article, so there is nothing later.
			if (currentArticleNum == lastArticleCounter) {
				conn.Close();
				sendMessage("422 No next article in this group.");
				return;
			}

			reader.Close();

			bool doit = false;
			long foundArticleNum = 0;
			string foundMessageId = "";

			// The increment follows the comparison: from 5 with last 8 the loop tries 6, 7 and 8.
			// If nothing matches, currentArticleNum ends one above the last article.
			while (!doit && (currentArticleNum++ < lastArticleCounter)) {

				string sql = "SELECT * FROM News WHERE ArticleID = " + currentArticleNum.ToString();
				cmd = new SqlCommand(sql, conn);
				reader = cmd.ExecuteReader();
				reader.Read();

				if (reader.HasRows) {
					article = reader.GetString(4);
					string checkstr = getHeader("newsgroups");
					if (checkstr.IndexOf(currentGroup) != -1) {
						doit = true;
						foundArticleNum = reader.GetInt64(2);
						foundMessageId = reader.GetString(3);
					}
				}
				reader.Close();
			}
			conn.Close();

			if (doit) sendMessage("223 " + foundArticleNum + " " + foundMessageId + " Article retrieved, request text separately.");
				else sendMessage("422 No next article in this group.");
		}

		private void cmdStat()
		{
			// Do we have a current newsgroup?
			if (currentGroup == "") {
				sendMessage("412 Please select a news group first.");
				return;
			}
			
			// Is amount of parameters ok?
			if (cmdParamCount > 1) {
				sendMessage("500 Syntax error in stat command, too many parameters.");
				return;
			}

			// No messageid was provided, but a article has been selected.
			if ((cmdParamCount == 0) && (currentArticleNum != 0)) cmdParam[0]=currentArticleNum.ToString();
		
			// No messageid provided, no article selected.
			if ((cmdParamCount == 0) && (currentArticleNum == 0)) {
				sendMessage("423 No such article number in this group.");
				return;
			}
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();
	
			SqlCommand cmd;
			SqlDataReader reader;
			string sql = "SELECT ArticleID, MessageID FROM News WHERE ";
			// A parameter counts as a message id only if it contains "<"; otherwise it is used as
			// an article number.
			if (cmdParam[0].IndexOf("<") == -1) sql = sql + "ArticleID = @id";
				else sql = sql + "MessageID = @id";
			cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@id", cmdParam[0]);
			reader = cmd.ExecuteReader();
			reader.Read();

			if (reader.HasRows) {
				sendMessage("223 " + cmdParam[0] + " Article retrieved, request text separately.");
				// Only an article-number lookup moves the current article; a message-id lookup
				// leaves it unchanged.
				if (cmdParam[0].IndexOf("<") == -1) currentArticleNum = reader.GetInt64(0);
			} else {	// More can be found here, like a bad database.
				if (cmdParam[0].IndexOf("<") == -1) sendMessage("423 No such article number in this group.");
					else sendMessage("430 No such article could be found.");
			}
			conn.Close();
		}

		private void cmdArticle()
		{
			// The outputformat is:
			// ArticleID Status Content.
			// article folows... 

			// Do we have a current newsgroup?
			if (currentGroup == "") {
				sendMessage("412 Please select a news group first.");
				return;
			}
			
			// Is amount of parameters ok?
			if (cmdParamCount > 1) {
				sendMessage("500 Syntax error in article command, too many parameters.");
				return;
			}

			// No messageid was provided, but a article has been selected.
			if ((cmdParamCount == 0) && (currentArticleNum != 0)) cmdParam[0]=currentArticleNum.ToString();
		
			// No messageid provided, no article selected.
			if ((cmdParamCount == 0) && (currentArticleNum == 0)) {
				sendMessage("423 No such article number in this group.");
				return;
			}
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();
	
			SqlCommand cmd;
			SqlDataReader reader;
			string sql = "SELECT * FROM News WHERE ";
			if (cmdParam[0].IndexOf("<") == -1) sql = sql + "ArticleID = @id";
				else sql = sql + "MessageID = @id";
			cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@id", cmdParam[0]);
			reader = cmd.ExecuteReader();
			reader.Read();

			if (reader.HasRows) {
				// The reply echoes the parameter as given, which is a number or a message id.
				sendMessage("220 " + cmdParam[0] + " Article retrieved, head and body follow.");
				article = reader.GetString(4);
				// The stored text is sent in one block, followed by the terminating dot line.
				sendMessage(article);
				sendMessage(".");
				if (cmdParam[0].IndexOf("<") == -1) currentArticleNum = reader.GetInt64(2);
			} else {	// More can be found here, like a bad database.
				if (cmdParam[0].IndexOf("<") == -1) sendMessage("423 No such article number in this group.");
					else sendMessage("430 No such article could be found.");
			}
			conn.Close();
		}

		private void cmdHead()
		{
			// The outputformat is:
			// ArticleID Status Content.
			// article folows... 

			// Do we have a current newsgroup?
			if (currentGroup == "") {
				sendMessage("412 Please select a news group first.");
				return;
			}
			
			// Is amount of parameters ok?
			if (cmdParamCount > 1) {
				sendMessage("500 Syntax error in head command, too many parameters.");
				return;
			}

			// No messageid was provided, but a article has been selected.
			if ((cmdParamCount == 0) && (currentArticleNum != 0)) cmdParam[0]=currentArticleNum.ToString();
		
			// No messageid provided, no article selected.
			if ((cmdParamCount == 0) && (currentArticleNum == 0)) {
				sendMessage("423 No such article number in this group.");
				return;
			}
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();
	
			SqlCommand cmd;
			SqlDataReader reader;
			string sql = "SELECT * FROM News WHERE ";
			if (cmdParam[0].IndexOf("<") == -1) sql = sql + "ArticleID = @id";
				else sql = sql + "MessageID = @id";
			cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@id", cmdParam[0]);
			reader = cmd.ExecuteReader();
			reader.Read();

			if (reader.HasRows) {
				sendMessage("221 " + cmdParam[0] + " Article retrieved, head follows.");
				article = reader.GetString(4);
				// The head is everything before the first blank line (CRLF CRLF). Without one,
				// IndexOf returns -1, Substring throws, and Run's catch ends the connection.
				string h = article.Substring(0,article.IndexOf("\r\n\r\n"));
				sendMessage(h);
				sendMessage(".");
				if (cmdParam[0].IndexOf("<") == -1) currentArticleNum = reader.GetInt64(2);
			} else {	// More can be found here, like a bad database.
				if (cmdParam[0].IndexOf("<") == -1) sendMessage("423 No such article number in this group.");
					else sendMessage("430 No such article could be found.");
			}
			conn.Close();
		}

		private void cmdBody()
		{
			// The outputformat is:
			// ArticleID Status Content.
			// article folows... 

			// Do we have a current newsgroup?
			if (currentGroup == "") {
				sendMessage("412 Please select a news group first.");
				return;
			}
			
			// Is amount of parameters ok?
			if (cmdParamCount > 1) {
				sendMessage("500 Syntax error in body command, too many parameters.");
				return;
			}

			// No messageid was provided, but a article has been selected.
			if ((cmdParamCount == 0) && (currentArticleNum != 0)) cmdParam[0]=currentArticleNum.ToString();
		
			// No messageid provided, no article selected.
			if ((cmdParamCount == 0) && (currentArticleNum == 0)) {
				sendMessage("423 No such article number in this group.");
				return;
			}
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();
	
			SqlCommand cmd;
			SqlDataReader reader;
			string sql = "SELECT * FROM News WHERE ";
			if (cmdParam[0].IndexOf("<") == -1) sql = sql + "ArticleID = @id";
				else sql = sql + "MessageID = @id";
			cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@id", cmdParam[0]);
			reader = cmd.ExecuteReader();
			reader.Read();

			if (reader.HasRows) {
				sendMessage("222 " + cmdParam[0] + " Article retrieved, body follows.");
				article = reader.GetString(4);
				// The body starts four characters after the blank-line separator. Without a
				// separator IndexOf returns -1 and the text is sent from index 3.
				string b = article.Substring(article.IndexOf("\r\n\r\n")+4);
				sendMessage(b);
				sendMessage(".");
				if (cmdParam[0].IndexOf("<") == -1) currentArticleNum = reader.GetInt64(2);
			} else {	// More can be found here, like a bad database.
				if (cmdParam[0].IndexOf("<") == -1) sendMessage("423 No such article number in this group.");
					else sendMessage("430 No such article could be found.");
			}
			conn.Close();
		}

		/// <summary>
		/// This function retrieves header-strings from an article. The currently sent article is assumed to be in place.
		/// </summary>
		/// <param name="whichOne">The header string ID. It will be upcased before processing.</param>
		/// <returns>The value of the header string.</returns>
		private string getHeader(string whichOne)
		{
			// Looks for "NAME:" anywhere in the upper-cased text, including the body, and returns
			// the value from there up to the next "\n", trimmed. "Subject:  Hi\r\n" yields "Hi".
			// The first occurrence wins, so "X-Subject:" placed earlier would match first. An
			// absent header gives "". A match on a last line without "\n" makes Substring throw.
			whichOne = whichOne.ToUpper()+":";
			int pos = article.ToUpper().IndexOf(whichOne);

			if (pos != -1) {
				int p = article.IndexOf("\n", pos);
				string headerstr = article.Substring(pos+whichOne.Length, p-pos-whichOne.Length);
				headerstr = headerstr.TrimStart();
				headerstr = headerstr.TrimEnd();
				return headerstr;
			} else return "";
		}

		private void cmdXOVER()
		{
			// Do we have a current newsgroup?
			if (currentGroup == "") {
				sendMessage("412 Please select a news group first.");
				return;
			}
			long firstArticleNum = 0;
			long lastArticleNum = 0;

			if (cmdParamCount>1) {
				sendMessage("500 Syntax error in XOVER command. Too many parameters.");
				return;
			}
			// Accepts "n", "n-m" or "n-": "3-5" gives 3 to 5, and "10-" gives 10 up to
			// lastKnownArticleNum. With no parameter only the current article is used. A token
			// that is not a number makes long.Parse throw, which ends the connection in Run.
			if (cmdParamCount==1) {
				int p= cmdParam[0].IndexOf("-");
				if (p == -1) {
					firstArticleNum = long.Parse(cmdParam[0]);
					lastArticleNum = firstArticleNum;
				} else {
					firstArticleNum = long.Parse(cmdParam[0].Substring(0,p));
					if (p == cmdParam[0].Length-1) lastArticleNum = lastKnownArticleNum;
						else lastArticleNum = long.Parse(cmdParam[0].Substring(p+1));
				}
			} else {
				firstArticleNum = currentArticleNum;
				lastArticleNum = currentArticleNum;
			}
 
			// outfmt is :	<Article nr>	<Subject>	<Author>	<date>	<message-id>	<references>	<bytes>		<lines>
			// delim char is	0x0009 which is a tab.
			
			SqlConnection conn = new SqlConnection(dbConnstring);
			SqlCommand cmd;
			SqlDataReader reader;
			
			string ov = "";
			conn.Open();

			sendMessage("224 Overview information follows.");
			// Each number is queried on its own and missing rows are skipped. The rows are not
			// filtered by group, so a range can include articles of other groups.
			for (long i = firstArticleNum; i <= lastArticleNum; i++) {
				cmd = new SqlCommand("SELECT * FROM News WHERE ArticleID = "+i.ToString(), conn);
				reader = cmd.ExecuteReader();
				reader.Read();

				if (reader.HasRows) {
					// Fields are tab-separated in the order that LIST OVERVIEW.FMT announces.
					ov = reader.GetInt64(2)+"\t";
					article = reader.GetString(4);
					ov = ov+getHeader("Subject")+"\t";
					ov = ov+getHeader("From")+"\t";
					ov = ov+getHeader("Date")+"\t";
					ov = ov+getHeader("Message-ID")+"\t";	// Not supported by RFC but generated anyway.
					ov = ov+getHeader("References")+"\t";
					ov = ov+getHeader("Bytes")+"\t";	// Not supported by RFC but generated anyway.
					ov = ov+getHeader("Lines");
					sendMessage(ov);
				}
				reader.Close();
			}
			conn.Close();
			sendMessage(".");
		}

		private void cmdXHDR()
		{
			// Do we have a current newsgroup?
			if (currentGroup == "") {
				sendMessage("412 Please select a news group first.");
				return;
			}
			long firstArticleNum = 0;
			long lastArticleNum = 0;

			if (cmdParamCount>2) {
				sendMessage("500 Syntax error in XHDR command. Too many parameters.");
				return;
			}
			// The first parameter is the header name and the optional second one is a range,
			// parsed the same way as in XOVER.
			if (cmdParamCount==2) {
				int p= cmdParam[1].IndexOf("-");
				if (p == -1) {
					firstArticleNum = long.Parse(cmdParam[1]);
					lastArticleNum = firstArticleNum;
				} else {
					firstArticleNum = long.Parse(cmdParam[1].Substring(0,p));
					if (p == cmdParam[1].Length-1) lastArticleNum = lastKnownArticleNum;
					else lastArticleNum = long.Parse(cmdParam[1].Substring(p+1));
				}
			} else {
				firstArticleNum = currentArticleNum;
				lastArticleNum = currentArticleNum;
			}
 
			SqlConnection conn = new SqlConnection(dbConnstring);
			SqlCommand cmd;
			SqlDataReader reader;
			
			string hl = "";
			conn.Open();

			sendMessage("221 Header follows.");
			for (long i = firstArticleNum; i <= lastArticleNum; i++) {
				cmd = new SqlCommand("SELECT * FROM News WHERE ArticleID = "+i.ToString(), conn);
				reader = cmd.ExecuteReader();
				reader.Read();

				if (reader.HasRows) {
					hl = reader.GetInt64(2)+" ";
					article = reader.GetString(4);
					// getHeader upper-cases the name, so the upper-cased parameter still matches.
					hl = hl+getHeader(cmdParam[0]);	
					sendMessage(hl);
				}
				reader.Close();
			}
			conn.Close();
			sendMessage(".");

		}

		private void cmdMode()
		{
			if (cmdParamCount == 0 || cmdParamCount > 1) {
				sendMessage("500 Syntax Error in mode command.");
				return;
			}
			// Parameters are upper-cased by MessageHandler, so "mode reader" reaches the READER
			// case.
			switch (cmdParam[0]) {
				case "STREAM":	sendMessage("500 Sorry, I do not yet support streaming.");
									break;
				case "READER":	if (serverpostingallowed) sendMessage("200 Welcome, reader. You also may post here.");
										else sendMessage("201 Welcome reader, please read only.");
									break;
				default:				sendMessage("500 Unknown parameter in mode command.");
									break;
			}
		}

		private void cmdPostArticle()
		{
			// Stores the buffered article inside one transaction. It takes the first group from
			// the Newsgroups header, locks that group row and Config row 1 with UPDLOCK, and
			// checks the group's posting flag. It then increments the server-wide counter, updates
			// the group's counters and inserts the News row. The locks keep two posters from
			// reading the same counter value before the first one commits.
			SqlConnection conn = new SqlConnection(dbConnstring);
			
			conn.Open();

			SqlCommand cmd = conn.CreateCommand();
			SqlTransaction transaction = conn.BeginTransaction();
			
			cmd.Connection = conn;
			cmd.Transaction = transaction;

			try {
				// "Newsgroups:  Alt.Test,comp.x\r\n" trims to "Alt.Test,comp.x", is cut at the
				// comma and lower-cased to "alt.test", so only the first listed group receives the
				// article. 11 is the length of "NEWSGROUPS:". A missing header makes the IndexOf
				// below throw, and the catch answers with a failure code.
				int newsgroupspos=articleToPost.ToUpper().IndexOf("NEWSGROUPS:");
				int p = articleToPost.IndexOf("\n",newsgroupspos);
				string newsgroup = articleToPost.Substring(newsgroupspos+11,p-newsgroupspos-11);
				newsgroup = newsgroup.TrimStart();
				newsgroup = newsgroup.TrimEnd();
				int c = newsgroup.IndexOf(",");
				if (c!=-1) newsgroup = newsgroup.Substring(0,c);
				newsgroup = newsgroup.ToLower();
				cmd.CommandText="SELECT * FROM newsgroups WITH (UPDLOCK) WHERE groupname = @groupname";
				cmd.Parameters.AddWithValue("@groupname", newsgroup);
				SqlDataReader reader = cmd.ExecuteReader();
				reader.Read();

				if (!reader.HasRows) {
					// Closing the connection with the transaction still open discards its work,
					// and resetting the flags returns Run to command mode.
					conn.Close();
					posting = false;
					articleToPost = "";
					ihavetransfer = false;
					sendMessage("441 Posting failed. No such newsgroup available.");
					return;
				}
				Guid Groupid = reader.GetGuid(0);
				long firstarticle = reader.GetInt64(4);
				long lastarticle = reader.GetInt64(5);
				long numberofarticles = reader.GetInt64(6);
				bool newsgroupPostingAllowed = (reader.GetString(3)=="Y");
				reader.Close();

				if (!newsgroupPostingAllowed) {
					conn.Close();
					posting = false;
					articleToPost = "";
					ihavetransfer = false;
					sendMessage("440 You may not post to this newsgroup.");
					return;
				}

				cmd.CommandText = "SELECT messageIDCounter FROM Config WITH (UPDLOCK) WHERE ID = 1";
				reader = cmd.ExecuteReader();
				reader.Read();

				if (!reader.HasRows) {
					conn.Close();
					posting = false;
					articleToPost = "";
					ihavetransfer = false;
					sendMessage("441 Posting failed. Configuration file broken.");
					return;
				}

				// The incremented counter becomes both the group's new ArticleID and the number in
				// the generated Message-ID.
				lastKnownArticleNum = reader.GetInt64(0);
				lastKnownArticleNum++;

				reader.Close();
				
				string sql = "UPDATE Config SET messageIDCounter = "+lastKnownArticleNum.ToString()+" ";
				sql = sql+"WHERE ID = 1";

				// A new command object loses the transaction and the parameters, so the
				// transaction is set again and @groupname is added again below.
				cmd = new SqlCommand (sql, conn);
				cmd.Transaction = transaction;

				cmd.ExecuteNonQuery();
			
				numberofarticles++;
				lastarticle = lastKnownArticleNum;
				// A group still at first article 0, as XCreateGroup leaves it, gets the new number
				// as both first and last.
				if (firstarticle == 0) firstarticle = lastKnownArticleNum;

				sql = "UPDATE newsgroups SET NumberOfArticles = " + numberofarticles.ToString() + ", ";
				sql = sql + "LastArticleID = " + lastarticle.ToString() + ", ";
				sql = sql + "FirstArticleID = " + firstarticle.ToString() + " ";
				sql = sql + "WHERE groupname = @groupname";

				cmd.CommandText = sql;
				cmd.Parameters.AddWithValue("@groupname", newsgroup);
				cmd.ExecuteNonQuery();

				reader.Close();
				Console.WriteLine("Article counter increased.");

				if (!ihavetransfer) articleToPost = articleToPost.Substring(0,newsgroupspos)+
					"Message-ID: <" + lastarticle.ToString() + "@" + newsgroup + ">\r\n" +
					articleToPost.Substring(newsgroupspos);

				sql = "INSERT INTO news (NewsGUID, GroupID, ArticleID, MessageID, Message, Posted) ";
				sql = sql + "VALUES( @NewsGUID, @GroupID, @ArticleID, @MessageID, @Message, @Posted)";

				cmd.CommandText = sql;
				cmd.Parameters.Clear();
	
				cmd.Parameters.Add("@NewsGUID",System.Data.SqlDbType.UniqueIdentifier);
				cmd.Parameters.Add("@GroupID",System.Data.SqlDbType.UniqueIdentifier);
				cmd.Parameters.Add("@ArticleID",System.Data.SqlDbType.BigInt);
				cmd.Parameters.Add("@MessageID",System.Data.SqlDbType.VarChar);
				cmd.Parameters.Add("@Message",System.Data.SqlDbType.Text);
				cmd.Parameters.Add("@Posted",System.Data.SqlDbType.VarChar);

				cmd.Parameters[0].Value = System.Guid.NewGuid();
				cmd.Parameters[1].Value = Groupid;
				cmd.Parameters[2].Value = lastarticle;
				cmd.Parameters[3].Value = "<" + lastarticle + "@" + newsgroup + ">";
				// cmdParam still holds IHAVE's message id because the article lines in between
				// never pass through MessageHandler.
				if (ihavetransfer) cmd.Parameters[3].Value = cmdParam[0];
				cmd.Parameters[4].Value = articleToPost;

				// Posted uses the same yyMMddHHmmss local format as Created, and NEWNEWS compares
				// against it as text.
				cmd.Parameters[5].Value = DateTime.Now.Year.ToString().Substring(2,2);
			
				string dt = DateTime.Now.Month.ToString();
				while (dt.Length < 2) dt = "0"+dt;
				cmd.Parameters[5].Value += dt;

				dt = DateTime.Now.Day.ToString();
				while (dt.Length < 2) dt = "0"+dt;
				cmd.Parameters[5].Value += dt;

				dt = DateTime.Now.Hour.ToString();
				while (dt.Length < 2) dt = "0"+dt;
				cmd.Parameters[5].Value += dt;

				dt = DateTime.Now.Minute.ToString();
				while (dt.Length < 2) dt = "0"+dt;
				cmd.Parameters[5].Value += dt;

				dt = DateTime.Now.Second.ToString();
				while (dt.Length < 2) dt = "0"+dt;
				cmd.Parameters[5].Value += dt;

				cmd.ExecuteNonQuery();

				// The commit comes only after all three writes, so an exception before this point
				// rolls them all back.
				transaction.Commit();

				posting = false;
				articleToPost="";
				if (ihavetransfer != true) {
					sendMessage("240 Article posted ok.");
				} else {
					sendMessage("235 Article transferred ok.");
					ihavetransfer = false;
				}
			} catch (Exception e) {

				// Resets the posting state so that Run goes back to treating lines as commands.
				transaction.Rollback();
				log.WriteLine("Exception caught: " + e.Message);
				posting = false;
				articleToPost = "";
				if (!ihavetransfer) sendMessage("441 Posting failed, server exception.");
				else {
					sendMessage("436 Article transfer failed - please try again later.");
					ihavetransfer = false;
				}
			} finally {
				conn.Close();
			}
		}

		private void cmdPost()
		{
			// POST only switches to posting mode. The article arrives line by line in Run and is
			// stored by cmdPostArticle when the lone "." line comes.
			if (cmdParamCount>0) {
				sendMessage("500 Syntax error in post command.");
				return;
			}
			// Here only the server flag and the selected group's flag are checked; cmdPostArticle
			// checks the flag of the group named in the article.
			if (!serverpostingallowed || !postingallowed) {
				sendMessage("440 Posting not allowed.");
				return;
			}
			posting = true;
			sendMessage("340 send article to be posted. End with <CR-LF>.<CR-LF>");
		}

		private void cmdIhave()
		{
			// Refuses an id already in News. Otherwise it enters posting mode with ihavetransfer
			// set, and cmdPostArticle later stores the offered id.
			if (cmdParamCount != 1) {
				sendMessage("500 Syntax error in ihave command.");
				return;
			}
			if (!serverpostingallowed)  {
				sendMessage("435 Article not wanted, do not send it.");
				return;
			}
			SqlConnection conn = new SqlConnection(dbConnstring);
			conn.Open();

			SqlCommand cmd;
			SqlDataReader reader;
			
			string sql = "SELECT * FROM News WHERE MessageID = @MessageID";
			cmd = new SqlCommand(sql, conn);
			cmd.Parameters.AddWithValue("@MessageID", cmdParam[0]);
			reader = cmd.ExecuteReader();
			reader.Read();


			if (reader.HasRows) {
				sendMessage("435 Article not wanted, do not send it.");
				conn.Close();
				return;
			}
			conn.Close();
			posting=true; ihavetransfer=true;
			sendMessage("335 Send article to be transferred. End with <CR-LF>.<CR-LF>");
		}

		private void cmdGroup()
		{
			// Looks the group up by its lower-cased name and replies "211 count first last name".
			// It then selects the group as stored and makes its first article current.
			if (cmdParamCount == 0 || cmdParamCount > 1) {
				sendMessage("500 Syntax error in group command, one parameter is required.");
				return;
			}
			try {
				SqlConnection conn = new SqlConnection(dbConnstring);
				conn.Open();
	
				SqlCommand cmd = new SqlCommand("SELECT * FROM newsgroups WHERE groupname = @groupname", conn);
				cmd.Parameters.AddWithValue("@groupname", cmdParam[0].ToLower());
				SqlDataReader reader = cmd.ExecuteReader();
				reader.Read();
				if (!reader.HasRows) {		
					sendMessage("411 No such newsgroup available.");
					conn.Close();
					return;
				}
				string reply = "211 ";
				reply=reply+reader.GetInt64(6).ToString()+" ";
				reply=reply+reader.GetInt64(4).ToString()+" ";
				reply=reply+reader.GetInt64(5).ToString()+" ";
				reply=reply+reader.GetString(1)+" ";
				currentGroup = reader.GetString(1);
				currentArticleNum = reader.GetInt64(4);		// FirstArticleNum is defined at group selection.
				// The selected group's posting flag, which cmdPost uses.
				postingallowed = (reader.GetString(3) == "Y");

				conn.Close();

				sendMessage(reply);
			} catch (Exception e) {
				// On a database error the exception is only logged and the client gets no reply.
				log.WriteLine("Exception caught: " + e.Message);
			}
		}

		private void cmdList()
		{
			if (cmdParamCount>1) {
				sendMessage("500 Only RFC 977 compliant implementation of LIST is available.");
				return;
			}
			// "LIST OVERVIEW.FMT" (any case) announces the field order that cmdXOVER emits. LIST
			// with no parameter lists every group, and any other parameter is refused.
			if (cmdParamCount==1 && cmdParam[0].ToUpper()=="OVERVIEW.FMT") {
				sendMessage("215 Order of fields in overview database.");
				sendMessage("Subject:");
				sendMessage("From:");
				sendMessage("Date:");
				sendMessage("Message-ID:");
				sendMessage("References:");
				sendMessage("Bytes:");
				sendMessage("Lines:");
				sendMessage(".");
				return;
			}
			if (cmdParamCount==1) {
				sendMessage("500 Syntax error in list command, not supported parameter passed.");
				return;
			}

			try {
				SqlConnection conn = new SqlConnection(dbConnstring);
				conn.Open();
	
				SqlCommand cmd = new SqlCommand("SELECT * FROM newsgroups", conn);
				SqlDataReader reader = cmd.ExecuteReader();
				sendMessage("215 List of available newsgroups follows.");
				while (reader.Read()) {
					string ngroup = reader.GetString(1)+" ";
					ngroup=ngroup+reader.GetInt64(4).ToString()+" ";
					ngroup=ngroup+reader.GetInt64(5).ToString()+" ";
					if (reader.GetString(3)=="Y") ngroup=ngroup+"y"; else ngroup=ngroup+"n";
					sendMessage(ngroup);	
				}
				conn.Close();
				sendMessage(".");
			} catch (Exception e) {
				log.WriteLine("Exception caught: " + e.Message);
			}
		}
		#endregion

		private void clearParams()
		{
			// Clears all ten slots so values from an earlier line cannot be read when this line
			// has fewer parameters.
			for (long i = 0; i < cmdParam.Length; i++) {
				cmdParam[i]="";
			}
			cmdParamCount=0;
		}
		
		private void MessageHandler(string message)
		{
			// Splits on single spaces: the first token is the command and the rest are parameters,
			// all upper-cased. "GROUP  alt" gives the command GROUP, the parameters "" and "ALT",
			// and a count of 2. An empty line leaves the command empty and falls through to 500.
			int paramPos = -1;
			cmd = "";
			clearParams();

			while (message.Length > 0) {
				int pos = message.IndexOf(" ");
				if (pos == -1) pos = message.Length;
				if (paramPos == -1) cmd = message.Substring(0,pos).ToUpper();
					else cmdParam[paramPos] = message.Substring(0, pos).ToUpper();
				// For the last token pos equals the length, so pos+1 is past the end and the
				// remaining text becomes empty.
				if (pos+1 <= message.Length) message = message.Substring(pos+1);
					else message = "";
				paramPos++;
			}
			// paramPos starts at -1 and also counted the command word, so here it equals the
			// number of parameters.
			cmdParamCount=paramPos;
			switch (cmd)
			{
				case "HELP": cmdHelp(); return;
				case "QUIT": cmdQuit(); return;
				case "SLAVE": cmdSlave(); return;
				case "LIST": cmdList(); return;
				case "GROUP": cmdGroup(); return;
				case "POST": cmdPost(); return;
				case "MODE": cmdMode(); return;
				case "XOVER": cmdXOVER(); return;
				case "XHDR": cmdXHDR(); return;
				case "ARTICLE": cmdArticle(); return;
				case "STAT": cmdStat(); return;
				case "LAST": cmdLast(); return;
				case "NEXT": cmdNext(); return;
				case "HEAD": cmdHead(); return;
				case "BODY": cmdBody(); return;
				case "IHAVE": cmdIhave(); return;
				case "NEWNEWS": cmdNewNews(); return;
				case "NEWGROUPS": cmdNewGroups(); return;
				case "DATE": cmdDate(); return;
				case "XDELETEMESSAGE": cmdXDeleteMessage(); return;
				case "XCREATEGROUP": cmdXCreateGroup(); return;
				case "XDELETEGROUP": cmdXDeleteGroup(); return;
				case "XPOSTING": cmdXPosting(); return;
				default: sendMessage("500 Command not recognized."); return;
			}
		}
		
		/// <summary>
		/// Implementation of the NNTP protocol.
		/// </summary>
		private void Run()
		{
			try {
				System.Text.Encoding asciiEncoding=System.Text.Encoding.ASCII;
				// A 512-byte buffer per receive; text after the last "\n" stays in receivedData
				// until the next receive completes the line.
				byte[] receivedBytes=new byte[512];

				int recs=0;
				int p=-1;

				string receivedData="";
				string message = "";
				running=true;

				// Postingallowed.
				SqlConnection conn = new SqlConnection(dbConnstring);
				conn.Open();
	
				// In Config row 1, column 1 is the article counter and column 2 the server posting
				// flag. Without that row the defaults remain (posting allowed, counter 0).
				SqlCommand cmd = new SqlCommand("SELECT * FROM Config WHERE ID = 1", conn);
				SqlDataReader reader = cmd.ExecuteReader();
				reader.Read();
				if (reader.HasRows) {		
					lastKnownArticleNum=reader.GetInt64(1);
					serverpostingallowed = (reader.GetString(2) == "Y");
				}
				conn.Close();
				if (serverpostingallowed) sendMessage("200 Welcome to the SyriZa News Server (GPL version).");
					else sendMessage("201 Welcome to the SyriZa News Server (GPL version), read only.");
					
				string myname = System.Net.Dns.GetHostName();
				string myip = System.Net.Dns.GetHostByName(myname).AddressList[0].ToString();

				// Only the loopback address and the first address of this host are counted as
				// local.
				if ( (((IPEndPoint) client.RemoteEndPoint).Address.ToString()=="127.0.0.1") ||
					(((IPEndPoint) client.RemoteEndPoint).Address.ToString()==myip) ) localConnection = true;

				// This should be enough data to receive, each step of the protocol is single line only.
				do {
					// Receive returns 0 when the peer closes, which ends the loop.
					recs=client.Receive(receivedBytes, receivedBytes.Length, 0);
					receivedData += asciiEncoding.GetString(receivedBytes,0,recs);
					p=receivedData.IndexOf("\n");
					while (p>=0) {
						message = receivedData.Substring(0,p);
						// Accepts both LF and CRLF line endings.
						if (message.EndsWith("\r")) message=message.Substring(0,message.Length-1);
						receivedData=receivedData.Substring(p+1);
						if (posting) {
							// During posting no line is parsed as a command; only an exact "."
							// ends the article.
							if (message != ".") articleToPost += message+"\r\n";
								else cmdPostArticle();
						} else {
							MessageHandler(message);
						}
						p=receivedData.IndexOf("\n");
					}
					
				} while (recs>0 && running==true);
		
				client.Close();
				
			} catch (Exception e) {
				// Any exception from a handler that does not catch it ends this connection here,
				// after it is logged.
				log.WriteLine("SyriZa News Server Worker Thread Exception: " + e.Message);
				client.Close();
			}
		}
	}
}
