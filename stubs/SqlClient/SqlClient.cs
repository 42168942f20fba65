// Stand-in for Microsoft's System.Data.SqlClient, since SQL Server cannot run here.
// Only the members that SyriZa calls; each hands its call on to MariaDB through MySqlConnector,
// after turning the few T-SQL forms that SyriZa sends into MariaDB's.
using System.Data.Common;
using MySqlConnector;

namespace System.Data.SqlClient
{
	public class SqlConnection
	{
		internal MySqlConnection inner;

		public SqlConnection(string connectionString)
		{
			DbConnectionStringBuilder given = new DbConnectionStringBuilder();
			given.ConnectionString = connectionString;
			MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
			// (local) is the MariaDB server on this machine, reached over its Unix socket.
			builder.Server = "/run/mysqld/mysqld.sock";
			builder.Database = (string) given["Database"];
			builder.UserID = (string) given["User ID"];
			builder.Password = (string) given["Password"];
			inner = new MySqlConnection(builder.ConnectionString);
		}

		public void Open()
		{
			inner.Open();
		}

		public void Close()
		{
			inner.Close();
		}

		public SqlCommand CreateCommand()
		{
			SqlCommand command = new SqlCommand();
			command.Connection = this;
			return command;
		}

		public SqlTransaction BeginTransaction()
		{
			return new SqlTransaction(inner.BeginTransaction());
		}
	}

	public class SqlTransaction
	{
		internal MySqlTransaction inner;

		internal SqlTransaction(MySqlTransaction transaction)
		{
			inner = transaction;
		}

		public void Commit()
		{
			inner.Commit();
		}

		public void Rollback()
		{
			inner.Rollback();
		}
	}

	public class SqlCommand
	{
		private MySqlCommand inner = new MySqlCommand();

		public SqlCommand()
		{
			Parameters = new SqlParameterCollection(inner.Parameters);
		}

		public SqlCommand(string commandText, SqlConnection connection) : this()
		{
			CommandText = commandText;
			Connection = connection;
		}

		public SqlParameterCollection Parameters { get; }

		// T-SQL to MariaDB: no schema in three-part names, no brackets, a GUID is kept as CHAR(36),
		// and a read that holds its rows for an update (UPDLOCK) ends in FOR UPDATE.
		public string CommandText {
			// Only a setter here; in System.Data.SqlClient, CommandText can also be read back.
			set {
				string sql = value.Replace(".dbo.", ".").Replace("[", "").Replace("]", "").Replace("UNIQUEIDENTIFIER", "CHAR(36)");
				inner.CommandText = sql.Contains(" WITH (UPDLOCK)") ? sql.Replace(" WITH (UPDLOCK)", "") + " FOR UPDATE" : sql;
			}
		}

		public SqlConnection Connection {
			set { inner.Connection = value.inner; }
		}

		public SqlTransaction Transaction {
			set { inner.Transaction = value.inner; }
		}

		public SqlDataReader ExecuteReader()
		{
			return new SqlDataReader(inner.ExecuteReader());
		}

		public int ExecuteNonQuery()
		{
			return inner.ExecuteNonQuery();
		}
	}

	public class SqlParameterCollection
	{
		private MySqlParameterCollection inner;

		internal SqlParameterCollection(MySqlParameterCollection parameters)
		{
			inner = parameters;
		}

		public MySqlParameter this[int index] {
			get { return inner[index]; }
		}

		public MySqlParameter AddWithValue(string parameterName, object value)
		{
			return inner.AddWithValue(parameterName, value);
		}

		// MariaDB takes the parameter's type from the value that is set later.
		public MySqlParameter Add(string parameterName, SqlDbType sqlDbType)
		{
			return inner.AddWithValue(parameterName, null);
		}

		public void Clear()
		{
			inner.Clear();
		}
	}

	/// <summary>
	/// Not disposable here, unlike SqlClient's SqlDataReader, so it cannot go in a using block.
	/// </summary>
	public class SqlDataReader
	{
		private MySqlDataReader inner;

		internal SqlDataReader(MySqlDataReader reader)
		{
			inner = reader;
		}

		public bool HasRows {
			get { return inner.HasRows; }
		}

		public bool Read()
		{
			return inner.Read();
		}

		public long GetInt64(int i)
		{
			return inner.GetInt64(i);
		}

		public string GetString(int i)
		{
			return inner.GetString(i);
		}

		public Guid GetGuid(int i)
		{
			return inner.GetGuid(i);
		}

		public void Close()
		{
			inner.Close();
		}
	}
}
