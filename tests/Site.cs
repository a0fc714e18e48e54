/*
 * Starts the site for the integration tests. It copies the repository's site folder into a fresh
 * temp root, finds two free adjacent ports, runs start.sh in the background and polls the home
 * page until it answers. Data and MailTo resolve paths inside that copy, and Dispose stops the
 * process and deletes the copy. Browser plays one user against the site, keeping cookies and
 * carrying the last page's hidden fields into the next post.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Jalmera.Net.Tests
{
	// The site as the README's start command serves it, on a free port and a copy of site/.
	public sealed class Site : IDisposable
	{
		public readonly string Root, Url;
		private readonly Process start;

		public Site()
		{
			// Walks up from the test binaries to the folder that holds start.sh, which is taken as
			// the repository root.
			string repo = AppDomain.CurrentDomain.BaseDirectory;
			while ( !File.Exists( Path.Combine( repo, "start.sh" ) ) ) repo = Path.GetDirectoryName( repo.TrimEnd( '/' ) );
			Root = Path.Combine( Path.GetTempPath(), "jalmera-" + Guid.NewGuid().ToString( "N" ) );
			// Directories are created before files are copied so each copy has its target folder;
			// Replace maps repo/site/... to Root/site/....
			foreach ( string dir in Directory.GetDirectories( Path.Combine( repo, "site" ), "*", SearchOption.AllDirectories ) )
				Directory.CreateDirectory( dir.Replace( repo, Root ) );
			foreach ( string file in Directory.GetFiles( Path.Combine( repo, "site" ), "*", SearchOption.AllDirectories ) )
				File.Copy( file, file.Replace( repo, Root ) );

			// Both the port and the one after it must be free, and the search steps by two to the
			// next pair.
			int port = 8100;
			while ( !IsFree( port ) || !IsFree( port + 1 ) ) port += 2;
			Url = "http://127.0.0.1:" + port;
			// start.sh gets the port, the site copy and a run folder, and MailTo later reads mail
			// from that run folder.
			start = Process.Start( new ProcessStartInfo( "bash", string.Format( "\"{0}/start.sh\" {1} \"{2}/site\" \"{2}/run\"", repo, port, Root ) ) { UseShellExecute = false } );
			using ( HttpClient http = new HttpClient() )
				for ( int i = 0; ; i++ )
				{
					// A refused connection surfaces as an AggregateException from Result and
					// counts as not ready.
					try { if ( http.GetAsync( Url + "/Default.aspx" ).Result.IsSuccessStatusCode ) break; }
					catch ( AggregateException ) {}
					// After 181 attempts one second apart, about three minutes, the half-started
					// site is torn down before the timeout is thrown.
					if ( i == 180 ) { Dispose(); throw new TimeoutException( "The site did not start." ); }
					Thread.Sleep( 1000 );
				}
		}

		private static bool IsFree( int port )
		{
			// Binding and then releasing a loopback listener shows the port is free at that
			// moment.
			try { TcpListener listener = new TcpListener( IPAddress.Loopback, port ); listener.Start(); listener.Stop(); return true; }
			catch ( SocketException ) { return false; }
		}

		public string Data( string file ) { return Path.Combine( Root, "site", "App_Data", file ); }

		// The text of the mail that the SMTP server kept for this address.
		public string MailTo( string address )
		{
			// Single throws unless exactly one kept mail contains the address, so each test needs
			// its own address.
			return Directory.GetFiles( Path.Combine( Root, "run", "mail", "new" ) ).Select( File.ReadAllText ).Single( mail => mail.Contains( address ) );
		}

		public void Dispose()
		{
			// kill sends the start process its default signal, and the wait gives it time to exit
			// before the copy is deleted.
			Process.Start( "kill", start.Id.ToString() ).WaitForExit();
			start.WaitForExit( 30000 );
			Directory.Delete( Root, true );
		}
	}

	/// <summary>
	/// One Site is built for all classes in the "site" collection, and xUnit runs those classes one
	/// after another, so they share its data files.
	/// </summary>
	[CollectionDefinition( "site" )]
	public class SiteCollection : ICollectionFixture<Site> {}

	// A user's browser: keeps the session cookie and posts forms back with their hidden fields.
	public class Browser
	{
		/// <summary>
		/// The cookie container keeps the session between requests. Redirects are followed, so
		/// Location ends at the final page.
		/// </summary>
		private readonly HttpClient http = new HttpClient( new HttpClientHandler { CookieContainer = new CookieContainer() } );
		private readonly string url;
		public string Page, Location, ContentType;
		public HttpStatusCode Status;

		public Browser( Site site ) { url = site.Url; }

		// Follows a link as written in the page's HTML.
		public string Get( string href ) { return Read( http.GetAsync( url + WebUtility.HtmlDecode( href ) ).Result ); }

		// Posts the current page back with the given name, value pairs.
		public string Post( params string[] fields )
		{
			// Hidden inputs are found only when their attributes come in type, name, id, value
			// order, and their values are HTML-decoded before they are posted back.
			Dictionary<string, string> form = Regex.Matches( Page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\"" ).Cast<Match>()
				.ToDictionary( m => m.Groups[1].Value, m => WebUtility.HtmlDecode( m.Groups[2].Value ) );
			// The given fields are name, value pairs that override hidden fields of the same name.
			for ( int i = 0; i < fields.Length; i += 2 ) form[fields[i]] = fields[i + 1];
			// Posts back to the current page's path and query.
			return Read( http.PostAsync( url + Location, new FormUrlEncodedContent( form ) ).Result );
		}

		private string Read( HttpResponseMessage response )
		{
			Status = response.StatusCode;
			Location = response.RequestMessage.RequestUri.PathAndQuery;
			ContentType = response.Content.Headers.ContentType.MediaType;
			return Page = response.Content.ReadAsStringAsync().Result;
		}

		public static string[] All( string pattern, string html )
		{
			// Singleline lets . cross line breaks, and each match yields its first group.
			return Regex.Matches( html, pattern, RegexOptions.Singleline ).Cast<Match>().Select( m => m.Groups[1].Value ).ToArray();
		}
	}
}
