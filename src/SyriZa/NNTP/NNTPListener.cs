/*
 * Starts a background thread that, on first run, creates the SyriZa database and its Config,
 * newsgroups and news tables on the local SQL Server instance, then listens for NNTP clients on
 * port 119. The constructor sets the shared static running flag and launches Run. StopService
 * clears that flag, which the accept loop checks every 10 ms; the TcpListener is not stopped in
 * this code. Each accepted socket goes to a new NNTPServer, which also supplies the database login
 * string. Any exception during setup or listening is logged and ends the thread.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.IO;

using SyriZa.Logfile;

namespace SyriZa.NNTP
{
    internal class NNTPListener
    {
        // The Log object
        private static Log log = new Log();
        /// <summary>
        /// Static, so one flag is shared by every NNTPListener instance, and StopService on any
        /// instance ends the loop of all of them.
        /// </summary>
        private static Boolean NNTPListenerIsRunning;

        public NNTPListener()
        {
            NNTPListenerIsRunning = true;
            // Run executes on its own thread, so the constructor returns at once.
            Thread thrListener = new Thread( new ThreadStart(Run) );
            thrListener.Start();
        }

        public void StopService()
        {
            NNTPListenerIsRunning = false;
        }

        public void Run()
        {
            try
            {
                log.WriteLine("SyriZa News Server (GPL version) started in working directory "+
                    Directory.GetCurrentDirectory()+".");

                // Create the Connection
                string conString = "Server=(local)\\SyriZa;Database=master;" + NNTPServer.dbLogin;
                SqlConnection icSQLCon = new SqlConnection(conString);
                icSQLCon.Open();

                // Create Command object
                SqlCommand icSQLCmd = new SqlCommand();
                icSQLCmd.Connection = icSQLCon;
                icSQLCmd.CommandText = "SELECT name FROM master.dbo.sysdatabases "+
                    "WHERE name = N'SyriZa'";
                SqlDataReader dr = icSQLCmd.ExecuteReader();
                // Read only moves to the first row; HasRows below is what decides whether the
                // database exists.
                dr.Read();

                // The schema is created only when no database named SyriZa is listed; an existing
                // database is reused unchanged, even if its tables differ.
                if (!dr.HasRows)
                {
                    // Close the Data Reader
                    dr.Close();

                    icSQLCmd.CommandText = "CREATE DATABASE [SyriZa]";
                    icSQLCmd.ExecuteNonQuery();

                    icSQLCmd.CommandText =
                        " CREATE TABLE SyriZa.dbo.Config (" +
                        "   id BigInt NOT NULL DEFAULT '0'," +
                        "   messageIDCounter BigInt NOT NULL DEFAULT '0'," +
                        "   serverpostingallowed Varchar(1) NOT NULL DEFAULT 'Y'," +
                        "   CONSTRAINT PK_id PRIMARY KEY  (id)" +
                        " ) ";
                    icSQLCmd.ExecuteNonQuery();

                    icSQLCmd.CommandText =
                        "CREATE TABLE SyriZa.dbo.newsgroups (" +
                        "   GroupID UNIQUEIDENTIFIER NOT NULL," +
                        "   Groupname Varchar(80) NOT NULL default ''," +
                        "   Created Varchar(12) NOT NULL default ''," +
                        "   PostingAllowed Varchar(1) default 'Y'," +
                        "   FirstArticleID BigInt NOT NULL default '0'," +
                        "   LastArticleID BigInt NOT NULL default '0'," +
                        "   NumberOfArticles BigInt NOT NULL default '0'," +
                        "   CONSTRAINT PK_GroupID PRIMARY KEY  (GroupID)" +
                        " ) ";
                    icSQLCmd.ExecuteNonQuery();

                    icSQLCmd.CommandText =
                        "CREATE UNIQUE INDEX Newsgroups_Groupname ON SyriZa.dbo.newsgroups (Groupname)";
                    icSQLCmd.ExecuteNonQuery();

                    // Deleting a newsgroup also removes its articles through the cascading GroupID
                    // foreign key.
                    icSQLCmd.CommandText =
                        "CREATE TABLE SyriZa.dbo.news (" +
                        "   NewsGUID UNIQUEIDENTIFIER NOT NULL," +
                        "   GroupID UNIQUEIDENTIFIER NOT NULL," +
                        "   ArticleID BigInt NOT NULL default '0'," +
                        "   MessageID Varchar(80) NOT NULL default ''," +
                        "   Message Text NOT NULL," +
                        "   Posted Varchar(12) NOT NULL default ''," +
                        "   CONSTRAINT PK_NewsGUID PRIMARY KEY (NewsGUID)," +
                        "   CONSTRAINT FK_GroupGUID FOREIGN KEY (GroupID) REFERENCES SyriZa.dbo.newsgroups(GroupID) ON DELETE CASCADE" +
                        " ) ";
                    icSQLCmd.ExecuteNonQuery();

                    // Article numbers and message IDs must be unique across the whole table, not
                    // just within a group.
                    icSQLCmd.CommandText =
                        "CREATE UNIQUE INDEX News_ArticleID ON SyriZa.dbo.news (ArticleID)";
                    icSQLCmd.ExecuteNonQuery();

                    icSQLCmd.CommandText =
                        "CREATE UNIQUE INDEX News_MessageID ON SyriZa.dbo.news (MessageID)";
                    icSQLCmd.ExecuteNonQuery();

               // Seeds the single Config row with id 1, a zero message counter and posting
               // allowed.
               icSQLCmd.CommandText =
"INSERT INTO SyriZa.dbo.Config (id, messageidcounter, serverpostingallowed) VALUES " +
"(1, 0, 'Y')";
                icSQLCmd.ExecuteNonQuery();
                }
     
                // Clean up
                icSQLCon.Close();

                NNTPServer Svr;
                int port = 119;
                string localhost = Dns.GetHostName();
                // The listener binds to the first address the host name resolves to, not to all
                // interfaces, so clients must connect on that address.
                string localIP = Dns.GetHostByName(localhost).AddressList[0].ToString();

                log.WriteLine("SyriZa News Server is listening on IP address "+localIP+".");
                TcpListener icTCPListener = new TcpListener( IPAddress.Parse(localIP), port );
                icTCPListener.Start();

                while(NNTPListenerIsRunning)
                    {
                    // Pending checks for a connection without blocking, so the loop keeps seeing
                    // the stop flag; the 10 ms sleep keeps the poll from spinning.
                    if( icTCPListener.Pending() )
                        {
                        Svr = new NNTPServer();
                        // AcceptSocket returns at once here because a connection is already
                        // pending; the new NNTPServer then handles that socket.
                        Svr.Start( icTCPListener.AcceptSocket() );
                        }
                    Thread.Sleep(10);
                    }
            }
            catch(Exception ex)
            {
                log.WriteLine("SyriZa News Server cannot start due to exception: "+ex.Message);
            }
        }

    }

}
