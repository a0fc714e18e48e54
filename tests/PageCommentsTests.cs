/*
 * Drives the comment pages through a Browser against the shared running Site and reads each weblog
 * entry's comment block out of the rendered HTML. Entries cuts the page into one slice per entry,
 * so each assertion stays inside one entry's comments and links. OpenPostLink leaves the browser
 * on an entry's submit form, so the next Post goes to that form. All tests write to the site's
 * single copy of the comments file, so they check against a snapshot or a fresh lookup rather than
 * fixed file contents.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace Jalmera.Net.Tests
{
	/// <summary>
	/// Joining the "site" collection gives this class the one Site instance shared with the other
	/// classes in that collection.
	/// </summary>
	[Collection( "site" )]
	public class PageCommentsTests
	{
		private readonly Site site;
		public PageCommentsTests( Site site ) { this.site = site; }

		/// <summary>
		/// Captures each comment title, the bold text that opens a comment div, matched lazily so
		/// one match never spans two comments.
		/// </summary>
		private const string Titles = "<div class=\"comment\">\\s*<b>(.*?)</b>";

		// The weblog entries on the browser's page, in order.
		private static string[] Entries( Browser browser )
		{
			// Splitting on the entry opening and skipping the first piece drops the page header.
			// Each slice runs up to the next entry, so index 0 is the top entry with its comments
			// and post link.
			return browser.Page.Split( new[] { "<div class=\"weblogs_entry\">" }, System.StringSplitOptions.None ).Skip( 1 ).ToArray();
		}

		private static void OpenPostLink( Browser browser, string page, int entry )
		{
			browser.Get( page );
			// The post link is taken from the chosen entry's slice, and Browser.Get decodes its
			// &amp; before requesting it.
			browser.Get( Browser.All( "<A href=\"([^\"]*)\">post a comment</A>", Entries( browser )[entry] )[0] );
		}

		[Fact]
		public void Count_ShowsVisibleCommentsAndThePostLink()
		{
			Browser browser = new Browser( site );
			browser.Get( "/Default.aspx" );
			Assert.Contains( ">2 comment(s)</a>", Entries( browser )[0] );
			Assert.Contains( ">1 comment(s)</a>", Entries( browser )[1] );
			// The link carries the data file name in x, the entry's category in cat and the
			// URL-encoded return page in go; the &amp; separators are as written in the HTML.
			Assert.Contains( "<A href=\"/weblogs/PageComments/SubmitComment.aspx?x=weblog_comments&amp;cat=6f1c0a52-3b1e-4c55-9a57-1d2f8c3e0a01&amp;go=%2fDefault.aspx\">post a comment</A>", Entries( browser )[0] );
			browser.Get( "/Default.aspx?blog_page=2" );
			Assert.Contains( ">no comments</a>", Entries( browser )[0] );
		}

		[Fact]
		public void List_ShowsVisibleCommentsNewestFirst()
		{
			Browser browser = new Browser( site );
			browser.Get( "/Default.aspx" );
			// Titles come newest first and only visible comments are listed.
			Assert.Equal( new[] { "Re: Comments are open", "First" }, Browser.All( Titles, Entries( browser )[0] ) );
			Assert.Contains( "by Ann, 12/12/2026 10:30:00\n<div>Glad to see them.</div>", Entries( browser )[0] );
			Assert.Equal( new[] { "Approved" }, Browser.All( Titles, Entries( browser )[1] ) );
			browser.Get( "/Default.aspx?blog_page=2" );
			Assert.Matches( "class=\"comments_none\">\\s*no comments", Entries( browser )[0] );
		}

		[Fact]
		public void Post_ValidatesSavesEscapedAndModerates()
		{
			string file = site.Data( "weblog_comments.xml" ), before = File.ReadAllText( file );
			Browser browser = new Browser( site );
			OpenPostLink( browser, "/Default.aspx?blog_page=2", 1 );
			// An invalid address and an empty title must both be reported, and the file must stay
			// byte for byte the same.
			browser.Post( "email", "not an address", "author", "Zed", "title", "", "message", "Hi", "Submit", "Post" );
			Assert.Contains( "That is not an e-mail address.", browser.Page );
			Assert.Contains( "A title is required.", browser.Page );
			Assert.Equal( before, File.ReadAllText( file ) );

			browser.Post( "email", "zed@localhost", "author", "Zed", "title", "Hello <b>", "message", "Hi", "Submit", "Post" );
			// A valid post redirects to the go page, where the new title appears HTML-escaped.
			Assert.Equal( "/Default.aspx?blog_page=2", browser.Location );
			Assert.Contains( ">1 comment(s)</a>", Entries( browser )[1] );
			Assert.Equal( new[] { "Hello &lt;b&gt;" }, Browser.All( Titles, Entries( browser )[1] ) );

			OpenPostLink( browser, "/Default.aspx", 1 );
			// This entry's category is moderated, so the post still redirects but the comment is
			// stored with visible False and not shown.
			browser.Post( "email", "mo@localhost", "author", "Mo", "title", "Held back", "message", "Hi", "Submit", "Post" );
			Assert.Equal( "/Default.aspx", browser.Location );
			Assert.DoesNotContain( "Held back", browser.Page );
			XmlDocument comments = new XmlDocument();
			comments.Load( file );
			Assert.Equal( "False", comments.SelectSingleNode( "//comment[@title='Held back']/@visible" ).Value );
		}

		[Fact]
		public void Post_RefusesRequestsWithoutFileCategoryOrReturnAddress()
		{
			// A real file outside App_Data makes the ../outside case fail on the folder rule
			// rather than on a missing file.
			File.Copy( site.Data( "weblog_comments.xml" ), Path.Combine( site.Root, "site", "outside.xml" ), true );
			Browser browser = new Browser( site );
			// Each query lacks x, names no file, leaves the data folder, lacks cat, lacks go, or
			// sends go to another host; every one must give a 500 with a not found message.
			foreach ( string query in new[] { "cat=a&go=%2f", "x=none&cat=a&go=%2f", "x=../outside&cat=a&go=%2f", "x=weblog_comments&go=%2f", "x=weblog_comments&cat=a", "x=weblog_comments&cat=a&go=http%3a%2f%2fexample.com%2f" } )
			{
				browser.Get( "/weblogs/PageComments/SubmitComment.aspx?" + query );
				Assert.Equal( HttpStatusCode.InternalServerError, browser.Status );
				Assert.Contains( "not found.", browser.Page );
			}
		}

		[Fact]
		public void EmailCheck_SavesTheCommentOnlyWithTheMailedCode()
		{
			string file = site.Data( "weblog_comments.xml" );
			Browser browser = new Browser( site );
			OpenPostLink( browser, "/Default.aspx?blog_page=3", 0 );
			browser.Post( "email", "val@localhost", "author", "Val", "title", "Checked", "message", "Check me", "Submit", "Post" );
			// With an e-mail check, the first post saves nothing: it locks the address field and
			// adds a code field.
			Assert.Contains( "disabled=\"disabled\" id=\"email\"", browser.Page );
			Assert.Contains( "id=\"email_validation\"", browser.Page );
			string before = File.ReadAllText( file );
			// The code is read from the mail kept for this address, as the digits after
			// "comment:".
			string code = Regex.Match( site.MailTo( "val@localhost" ), "comment: (\\d+)" ).Groups[1].Value;
			// Decoding the view state from base64 shows that the code is not sent back inside the
			// page.
			Assert.DoesNotContain( code, Encoding.UTF8.GetString( System.Convert.FromBase64String( Browser.All( "id=\"__VIEWSTATE\" value=\"([^\"]*)\"", browser.Page )[0] ) ) );

			// Appending a digit gives a wrong code, which is refused without touching the file.
			browser.Post( "email_validation", code + "1", "Submit", "Post" );
			Assert.Contains( "That code is not the one that was sent.", browser.Page );
			Assert.Equal( before, File.ReadAllText( file ) );

			browser.Post( "email_validation", code, "Submit", "Post" );
			Assert.Equal( "/Default.aspx?blog_page=3", browser.Location );
			Assert.Equal( new[] { "Checked" }, Browser.All( Titles, Entries( browser )[0] ) );
		}
	}
}
