/*
 * Exercises the weblog page, its editor and its RSS view through a Browser on the shared Site.
 * LogIn follows the admin link that Admin finds and posts the login form; after that, a test can
 * follow edit and delete links or post the edit form. The write test compares the weblog data file
 * before and after each request to show which requests change it, and the RSS tests check both the
 * feed and the refusals.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Jalmera.Net.Tests
{
	[Collection( "site" )]
	public class WebLogsTests
	{
		private readonly Site site;
		public WebLogsTests( Site site ) { this.site = site; }

		/// <summary>
		/// Each entry's title is the text of an h2.
		/// </summary>
		private const string Titles = "<h2>(.*?)</h2>";
		/// <summary>
		/// Captures the contents of the navigation div, which holds the back link on a single-entry
		/// view.
		/// </summary>
		private const string Navigation = "weblogs_navigation\">(.*?)</div>";

		private static void LogIn( Browser browser, string pass )
		{
			browser.Get( "/Default.aspx" );
			browser.Get( Admin( browser ) );
			// Control names carry the blog$ prefix of the weblog control, and pass chooses a right
			// or wrong password.
			browser.Post( "blog$login", "admin", "blog$password", pass, "blog$submit_login", "Log in" );
		}

		private static string Admin( Browser browser )
		{
			return Browser.All( "id=\"blog_hlWebLogsAdmin\" href=\"(.*?)\"", browser.Page )[0];
		}

		[Fact]
		public void Read_PagesNewestFirstAndShowsOneEntry()
		{
			Browser browser = new Browser( site );
			browser.Get( "/Default.aspx" );
			// The first page shows the two newest entries and links the stylesheet and the RSS
			// feed.
			Assert.Equal( new[] { "Comments are open", "Moderated comments" }, Browser.All( Titles, browser.Page ) );
			Assert.Contains( "href=\"/weblogs/WebLogs.css\"", browser.Page );
			Assert.Contains( "type=\"application/rss+xml\" title=\"RSS\" href=\"/weblogs/weblogs_rss.aspx?x=weblog&t=rss\"", browser.Page );

			browser.Get( Browser.All( "<A href=\"([^\"]*)\">next &gt;&gt;</A>", browser.Page )[0] );
			Assert.Equal( new[] { "A quiet entry", "Paging through the weblog" }, Browser.All( Titles, browser.Page ) );
			browser.Get( Browser.All( "<A href=\"([^\"]*)\">next &gt;&gt;</A>", browser.Page )[0] );
			Assert.Equal( new[] { "Welcome" }, Browser.All( Titles, browser.Page ) );
			// On page 3 the other page numbers are links and the current page is plain text.
			Assert.Contains( "1</A> <A href=\"/Default.aspx?blog_page=2\">2</A> 3 </B>", browser.Page );
			browser.Get( Browser.All( "<A href=\"([^\"]*)\">&lt;&lt; back </A>", browser.Page )[0] );
			Assert.Equal( new[] { "A quiet entry", "Paging through the weblog" }, Browser.All( Titles, browser.Page ) );

			// The second permalink shows that entry alone, with a back link to the page it sits
			// on.
			browser.Get( Browser.All( "href=\"([^\"]*)\">permalink", browser.Page )[1] );
			Assert.Equal( new[] { "Paging through the weblog" }, Browser.All( Titles, browser.Page ) );
			Assert.Equal( "<A href=\"/Default.aspx?blog_page=2\">&lt;&lt; back</A>", Browser.All( Navigation, browser.Page )[0] );

			// Other query parameters survive in the back link while blog_show is dropped; q comes
			// back re-encoded, with the space as + and %2b and %26 kept.
			browser.Get( "/Default.aspx?q=a%20b%2bc%26d&blog_show=6f1c0a52-3b1e-4c55-9a57-1d2f8c3e0a01" );
			Assert.Equal( "<A href=\"/Default.aspx?q=a+b%2bc%26d\">&lt;&lt; back</A>", Browser.All( Navigation, browser.Page )[0] );
			browser.Get( "/Default.aspx?q=a%20b%2bc%26d" );
			// Paging links keep q and add blog_page after it.
			Assert.Contains( "<A href=\"/Default.aspx?q=a+b%2bc%26d&blog_page=2\">next &gt;&gt;</A>", browser.Page );
		}

		[Fact]
		public void LogInAndOut_ShowsTheEditorOnlyToAValidUser()
		{
			Browser browser = new Browser( site );
			// A wrong password leaves the login form up and shows no edit panel and no edit or
			// delete links.
			LogIn( browser, "wrong" );
			Assert.Contains( "blog$password", browser.Page );
			Assert.Contains( "id=\"blog_hlRSS\" href=\"/weblogs/weblogs_rss.aspx?x=weblog&amp;t=rss\"", browser.Page );
			Assert.DoesNotContain( "blog_pnlEdit", browser.Page );
			Assert.DoesNotContain( "blog_edit=", browser.Page );

			LogIn( browser, "weblogs" );
			Assert.Equal( "/Default.aspx", browser.Location );
			Assert.Contains( "blog_pnlEdit", browser.Page );
			// Once logged in, each of the two entries on the page gets an edit link and a delete
			// link.
			Assert.Equal( 2, Browser.All( "href=\"/Default.aspx\\?blog_edit=", browser.Page ).Length );
			Assert.Equal( 2, Browser.All( "href=\"/Default.aspx\\?blog_delete=", browser.Page ).Length );

			// Following the admin link again logs out.
			browser.Get( Admin( browser ) );
			Assert.DoesNotContain( "blog_pnlEdit", browser.Page );
			LogIn( browser, "weblogs" );
			// The edit panel's log-out button also logs out.
			browser.Post( "blog$edit_cancel", "Log out" );
			Assert.DoesNotContain( "blog_pnlEdit", browser.Page );
		}

		[Fact]
		public void Write_AddsEditsAndDeletesOnlyWhenLoggedIn()
		{
			string file = site.Data( "weblog.xml" ), before = File.ReadAllText( file );
			Browser browser = new Browser( site );
			// Without a login, neither a delete link nor a posted edit form may change the file.
			browser.Get( "/Default.aspx?blog_delete=6f1c0a52-3b1e-4c55-9a57-1d2f8c3e0a01" );
			browser.Post( "blog$edit_id", "new", "blog$edit_date", "12/12/2026 08:00:00", "blog$edit_subject", "Not added", "blog$edit_weblog", "x", "blog$edit_submit", "Save" );
			Assert.Equal( before, File.ReadAllText( file ) );

			LogIn( browser, "weblogs" );
			browser.Get( "/Default.aspx?blog_delete=6f1c0a52-3b1e-4c55-9a57-1d2f8c3e0a01" );
			// Even after login, a delete URL typed by hand leaves the file as it was; the delete
			// link taken from the page, used below, does remove the entry.
			Assert.Equal( before, File.ReadAllText( file ) );
			// An edit_id of new adds an entry, and its HTML body is shown as markup on the page
			// but stored escaped in the XML file.
			browser.Post( "blog$edit_id", "new", "blog$edit_date", "12/12/2026 08:00:00", "blog$edit_subject", "Added", "blog$edit_weblog", "<p>An <i>added</i> entry</p>", "blog$edit_submit", "Save" );
			Assert.Equal( new[] { "Added", "Comments are open" }, Browser.All( Titles, browser.Page ) );
			Assert.Contains( "<p>An <i>added</i> entry</p>", browser.Page );
			Assert.Contains( "&lt;p&gt;An &lt;i&gt;added", File.ReadAllText( file ) );

			browser.Get( Browser.All( "href=\"([^\"]*)\">edit", browser.Page )[0] );
			Assert.Contains( "value=\"Added\" size=\"60\" name=\"blog$edit_subject\"", browser.Page );
			// The edit form shows the body escaped inside the textarea.
			Assert.Contains( "&lt;p&gt;An &lt;i&gt;added&lt;/i&gt; entry&lt;/p&gt;</textarea>", browser.Page );
			// The guid given to the new entry comes from the form's edit_id field and is posted
			// back so the entry is replaced in place.
			string guid = Browser.All( "value=\"([^\"]*)\" name=\"blog\\$edit_id\"", browser.Page )[0];
			browser.Post( "blog$edit_id", guid, "blog$edit_date", "12/12/2026 08:00:00", "blog$edit_subject", "Changed", "blog$edit_weblog", "Changed body", "blog$edit_submit", "Save" );
			Assert.Equal( new[] { "Changed", "Comments are open" }, Browser.All( Titles, browser.Page ) );

			browser.Get( Browser.All( "href=\"([^\"]*)\">delete", browser.Page )[0] );
			Assert.Equal( new[] { "Comments are open", "Moderated comments" }, Browser.All( Titles, browser.Page ) );
			Assert.DoesNotContain( guid, File.ReadAllText( file ) );
		}

		[Fact]
		public void Rss_TransformsTheWeblogFile()
		{
			Browser browser = new Browser( site );
			browser.Get( "/weblogs/weblogs_rss.aspx?x=weblog&t=rss" );
			Assert.Equal( "text/xml", browser.ContentType );
			XmlDocument rss = new XmlDocument();
			// Trim drops surrounding whitespace that would stop the XML from loading.
			rss.LoadXml( browser.Page.Trim() );
			// The feed lists all five entries, not just one page of them.
			Assert.Equal( 5, rss.SelectNodes( "/rss/channel/item" ).Count );
			Assert.Equal( "Comments are open", rss.SelectSingleNode( "/rss/channel/item/title" ).InnerText );
			Assert.StartsWith( "Jalmera.Net.WebLogs", rss.SelectSingleNode( "/rss/channel/generator" ).InnerText );
		}

		[Fact]
		public void Rss_RefusesMissingFilesAndFilesOutsideTheDataFolder()
		{
			// A real copy outside App_Data makes ../outside fail on the folder rule rather than on
			// a missing file.
			File.Copy( site.Data( "weblog.xml" ), Path.Combine( site.Root, "site", "outside.xml" ), true );
			Browser browser = new Browser( site );
			// The cases are an unknown file, a file outside the data folder, an unknown transform
			// and no file name.
			foreach ( string query in new[] { "x=none&t=rss", "x=../outside&t=rss", "x=weblog&t=none", "t=rss" } )
			{
				browser.Get( "/weblogs/weblogs_rss.aspx?" + query );
				Assert.Equal( System.Net.HttpStatusCode.InternalServerError, browser.Status );
				Assert.Contains( "not found.", browser.Page );
				Assert.DoesNotContain( "<rss", browser.Page );
			}
		}
	}
}
