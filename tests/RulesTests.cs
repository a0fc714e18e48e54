/*
 * Calls WebLogsDataXml and PageComments directly on small XML files written to temp paths. The
 * tests check paging, comment visibility, category lookup and the settings a new category
 * inherits, without starting the site.
 */
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;
using Jalmera.Net.WebLogs;
using Xunit;
using Comments = Jalmera.Net.PageComments.PageComments;

namespace Jalmera.Net.Tests
{
	// The rules the jobs rest on, called directly on data files the tests write.
	public class RulesTests
	{
		/// <summary>
		/// Each call makes a new temp file, so no two tests share data.
		/// </summary>
		private static string Write( string xml )
		{
			string file = Path.GetTempFileName();
			File.WriteAllText( file, xml );
			return file;
		}

		private static string CommentsFile( string categories )
		{
			// Wraps the given categories markup in a comments root whose settings turn HTML off.
			return Write( "<page_comments version=\"1.1\"><settings><allow_html>0</allow_html></settings>" + categories + "</page_comments>" );
		}

		private static string[] Guids( WebLogsDataXml data )
		{
			return data.GetWebLogs().Rows.Cast<System.Data.DataRow>().Select( row => (string)row["guid"] ).ToArray();
		}

		[Fact]
		public void Paging_KeepsTheCurrentPageInRangeAndSlicesIt()
		{
			// Five entries at two per page give three pages: 1 and 2, then 3 and 4, then 5.
			string items = string.Concat( Enumerable.Range( 1, 5 ).Select( i => "<item><guid>" + i + "</guid><pubDate>Mon, 07 Dec 2026 09:00:00 GMT</pubDate></item>" ) );
			WebLogsDataXml data = new WebLogsDataXml( Write( "<weblogs><settings><logs_per_page>2</logs_per_page></settings><channel>" + items + "</channel></weblogs>" ) );
			Assert.Equal( 3, data.total_pages );
			// Setting the page out of range clamps it, so 0 becomes 1 and 9 becomes 3.
			data.current_page = 0;
			Assert.Equal( 1, data.current_page );
			data.current_page = 9;
			Assert.Equal( 3, data.current_page );
			Assert.Equal( new[] { "5" }, Guids( data ) );
			data.current_page = 2;
			Assert.Equal( new[] { "3", "4" }, Guids( data ) );
			// After entry 1 is deleted, four entries remain on two pages, so asking for page 3
			// lands on page 2 and returns 4 and 5.
			data.DeleteLog( "1" );
			data.current_page = 3;
			Assert.Equal( new[] { "4", "5" }, Guids( data ) );
		}

		[Fact]
		public void Paging_OfAnEmptyWeblogIsOneEmptyPage()
		{
			WebLogsDataXml data = new WebLogsDataXml( Write( "<weblogs><settings><logs_per_page>2</logs_per_page></settings><channel /></weblogs>" ) );
			// An empty channel still counts as one page, and that page holds no rows.
			data.current_page = 1;
			Assert.Equal( 1, data.total_pages );
			Assert.Empty( Guids( data ) );
		}

		[Fact]
		public void Get_OnlyVisibleLeavesOutHiddenComments()
		{
			Comments comments = new Comments( CommentsFile( "<categories><category name=\"a\"><comment title=\"plain\" /><comment title=\"approved\" visible=\"True\" /><comment title=\"held\" visible=\"False\" /></category></categories>" ) );
			// A comment without a visible attribute counts as visible and only visible False is
			// left out; passing false returns all three.
			Assert.Equal( new[] { "plain", "approved" }, comments.Get( "a", true ).Select( c => c["title"] ) );
			Assert.Equal( 3, comments.Get( "a", false ).Length );
		}

		[Fact]
		public void Add_FindsACategoryNameWithBothQuotes()
		{
			Comments comments = new Comments( CommentsFile( "<categories />" ) );
			comments.Add( "It's \"quoted\"", new NameValueCollection { { "title", "q" } } );
			// The same name in another case finds the category the first Add created, even with
			// both quote kinds in it, and Get returns the newer comment first.
			comments.Add( "it's \"quoted\"", new NameValueCollection { { "title", "r" } } );
			Assert.Equal( new[] { "r", "q" }, comments.Get( "it's \"quoted\"", false ).Select( c => c["title"] ) );
		}

		[Fact]
		public void CreateCategory_TakesModerationAndEmailCheckFromCategories()
		{
			string file = CommentsFile( "<categories moderate=\"true\" validate_email=\"true\" />" );
			Comments comments = new Comments( file );
			// The new category copies moderate and validate_email from the categories element, so
			// its first comment is stored hidden.
			comments.Add( "new", new NameValueCollection { { "title", "t" } } );
			comments.Save();
			XmlDocument saved = new XmlDocument();
			saved.Load( file );
			XmlNode category = saved.SelectSingleNode( "//category[@name='new']" );
			Assert.Equal( "true", category.Attributes["moderate"].Value );
			Assert.Equal( "true", category.Attributes["validate_email"].Value );
			Assert.Equal( "False", category.SelectSingleNode( "comment/@visible" ).Value );
		}

		[Fact]
		public void RequiresValidEmail_FallsBackToCategoriesForANewCategory()
		{
			Comments comments = new Comments( CommentsFile( "<categories validate_email=\"true\"><category name=\"own\" validate_email=\"false\" /></categories>" ) );
			// A category that does not exist takes the categories setting, a category's own
			// attribute wins, and names match without regard to case. With no setting anywhere,
			// the answer is false.
			Assert.True( comments.RequiresValidEmail( "New" ) );
			Assert.False( comments.RequiresValidEmail( "OWN" ) );
			Assert.False( new Comments( CommentsFile( "<categories />" ) ).RequiresValidEmail( "new" ) );
		}
	}
}
