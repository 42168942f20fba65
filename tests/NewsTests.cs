using System.Data.SqlClient;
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
			SqlConnection conn = new SqlConnection("Server=(local)\\SyriZa;Database=SyriZa;User ID=sa;Password=<password>");
			conn.Open();
			SqlDataReader reader = new SqlCommand("SELECT * FROM Config WHERE ID = 1", conn).ExecuteReader();
			Assert.True(reader.Read());
			conn.Close();
		}
	}
}
