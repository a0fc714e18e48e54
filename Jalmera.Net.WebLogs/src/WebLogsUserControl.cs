/*
 * Renders a weblog as an ASP.NET user control. It lists entries from an XML file through a data
 * object, pages them, and lets a logged-in user add, edit and delete entries. Page_Load builds the
 * data object, checks the session login and reads the query string; the repeater's own Load
 * handler then binds the entries and wires each item's links and comment controls. Query-string
 * and Session keys are prefixed with this control's ClientID, so each instance keeps its own
 * state. Every change to the data ends in a redirect, and the next request builds a new data
 * object from the file.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;

namespace Jalmera.Net.WebLogs
{
	public class WebLogsUserControl : System.Web.UI.UserControl
	{
		protected FreeTextBoxControls.FreeTextBox edit_weblog;
		protected System.Web.UI.WebControls.Repeater repWebLogs;
		protected System.Web.UI.WebControls.Panel pnlLogin;
		protected System.Web.UI.WebControls.Panel pnlEdit;
		protected System.Web.UI.WebControls.PlaceHolder phWebLogsNavigation;
		protected System.Web.UI.WebControls.PlaceHolder phStyles;
		protected System.Web.UI.WebControls.TextBox login;
		protected System.Web.UI.WebControls.TextBox password;
		protected System.Web.UI.WebControls.TextBox edit_id;
		protected System.Web.UI.WebControls.TextBox edit_date;
		protected System.Web.UI.WebControls.TextBox edit_subject;
		protected System.Web.UI.WebControls.Button submit_login;
		protected System.Web.UI.WebControls.Button edit_submit;
		protected System.Web.UI.WebControls.Button edit_cancel;
		protected System.Web.UI.WebControls.HyperLink hlWebLogsAdmin;
		protected System.Web.UI.WebControls.HyperLink hlRSS;
		protected System.Web.UI.WebControls.Image imgWebLogs;
		protected System.Web.UI.WebControls.Image imgRSS;
		/// <summary>
		/// Created anew in Page_Load on every request; every handler below relies on it already
		/// being set.
		/// </summary>
		private WebLogsData WLD;
		/// <summary>
		/// This control's ClientID, used as the prefix of every query-string and Session key here,
		/// e.g. me + "_page".
		/// </summary>
		private string me;
		protected FreeTextBoxControls.FreeTextBox FreeTextBox1;

		private string _weblogs_file = "";
		/// <summary>
		/// Base name of the data file, without ".xml". It is also substituted for {0} in the RSS
		/// link and comment-file templates, so it must be set before Load.
		/// </summary>
		public string File
		{
			get {return _weblogs_file;}
			set 
			{
				_weblogs_file = value;
			}
		}

		private string debug = ConfigurationSettings.AppSettings["Jalmera.Net.WebLogs_debug"];
		/// <summary>
		/// Holds this request's result from ValidateLogin; it gates editing, deleting and the edit
		/// and delete links.
		/// </summary>
		private bool login_valid = false;
		/// <summary>
		/// Application-relative URL of the weblogs folder, ending in "/", used for the style,
		/// image, RSS and comment URLs.
		/// </summary>
		private string weblogs_path = "";

		protected override void OnInit(EventArgs e)
		{
			this.InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{
			this.submit_login.Click += new System.EventHandler(this.submit_login_Click);
			this.edit_submit.Click += new System.EventHandler(this.edit_submit_Click);
			this.edit_cancel.Click += new System.EventHandler(this.edit_cancel_Click);
			this.repWebLogs.Load += new EventHandler(this.repWebLogs_Load);
			this.Load += new System.EventHandler(this.Page_Load);
		}

		private void Page_Load(object sender, System.EventArgs e)
		{
			// When ApplicationPath is "/", the join gives something like "//weblogs/", and the
			// loop trims it to "/weblogs/".
			weblogs_path = Request.ApplicationPath + "/" + ConfigurationSettings.AppSettings["Jalmera.Net.WebLogs_path"] + "/"; while (weblogs_path.StartsWith("//")) weblogs_path = weblogs_path.Substring(1);

			string xml_file = _weblogs_file + ".xml";
			string data_path = ConfigurationSettings.AppSettings["Jalmera.Net.WebLogs_data_path"];
			// A setting that is neither a UNC path (starting with two backslashes) nor a drive
			// path containing ":\" is treated as relative to the application and mapped to disk.
			if ( !data_path.StartsWith("\\\\") && data_path.IndexOf(":\\") == -1 ) data_path = Server.MapPath( Request.ApplicationPath + "/" + data_path );
			
			me = this.ClientID;
			WLD = new WebLogsDataXml( data_path + "\\" + xml_file );

			// Must come after WLD is created, because checking the stored credentials goes through
			// it.
			login_valid = ValidateLogin();
			// Once a login is valid, a per-session token is created one time; delete links carry
			// it, and the delete step at the end compares it.
			if ( login_valid && Session[ me + "_token" ] == null ) Session[ me + "_token" ] = Guid.NewGuid().ToString();

			// handle login/logout
			if ( Request.QueryString[me + "_login"] == "1" )
			{
				// LogOut redirects, so with a valid login the admin link acts as a logout;
				// Response.Redirect ends the response here.
				if ( login_valid ) LogOut();
				pnlLogin.Visible = true;
			}
			else pnlLogin.Visible = false;

			// handle paging
			WLD.current_page = HelperMethods.SafeToInt32( Request.QueryString[me + "_page"], WLD.current_page );

			// generate navigation (page 1 <a href='page=2'>2</a> 
			Literal litWebLogsNavigation = new Literal();
			litWebLogsNavigation.Text = BuildNavigationHTML();

			if ( litWebLogsNavigation.Text == "" ) phWebLogsNavigation.Visible = false;
			if ( litWebLogsNavigation.Text.Length > 0 ) phWebLogsNavigation.Controls.Add( litWebLogsNavigation ); else phWebLogsNavigation.Visible = false;

			// generate styles/RSS links
			Literal litStyles = new Literal();
			litStyles.Text  = string.Format("<LINK rel=\"stylesheet\" type=\"text/css\" href=\"{0}WebLogs.css\">\r\n", weblogs_path);
			litStyles.Text += string.Format("<LINK rel=\"stylesheet\" type=\"text/css\" href=\"{0}PageComments/PageComments.css\">\r\n", weblogs_path);
			// Runs before hlRSS.NavigateUrl is rewritten below, while it still holds the markup
			// template with {0} for the file name.
			if ( hlRSS != null ) litStyles.Text += string.Format("<LINK rel=\"alternate\" type=\"application/rss+xml\" title=\"RSS\" href=\"{0}\" />\r\n", weblogs_path + string.Format( hlRSS.NavigateUrl, _weblogs_file ));
			phStyles.Controls.Add( litStyles );

			// encode admin link
			if ( hlWebLogsAdmin != null ) hlWebLogsAdmin.NavigateUrl = string.Format("{0}?{1}", Request.ServerVariables["SCRIPT_NAME"], HelperMethods.QueryStringBuilder( Request.ServerVariables["QUERY_STRING"], me + "_login", "1" ));

			// encode image/RSS hrefs to relative path (from the markup each time: not kept in view state)
			if ( imgWebLogs != null ) imgWebLogs.EnableViewState = false;
			if ( hlRSS != null ) hlRSS.EnableViewState = false;
			if ( imgRSS != null ) imgRSS.EnableViewState = false;
			// Image and RSS URLs in the markup are relative to the weblogs folder (images under
			// "images/"); this step prefixes them.
			if ( imgWebLogs != null ) imgWebLogs.ImageUrl = weblogs_path + "images/" + imgWebLogs.ImageUrl;
			if ( hlRSS != null ) hlRSS.NavigateUrl = weblogs_path + string.Format( hlRSS.NavigateUrl, _weblogs_file );
			if ( imgRSS != null ) imgRSS.ImageUrl = weblogs_path + "images/" + imgRSS.ImageUrl;

			if ( Request.QueryString[me + "_login"] == "1" ) pnlLogin.Visible = true;

			pnlEdit.Visible = login_valid;

			// On a first GET the form gets new-entry defaults; on a postback the fields keep their
			// posted values.
			if ( !IsPostBack )
			{
				// default values for adding entry
				edit_id.Text = "new";
				edit_date.Text = System.DateTime.Now.ToString();

				// An _edit guid in the query string loads that entry into the form, replacing the
				// new-entry defaults.
				if ( login_valid && (Request.QueryString[me + "_edit"] != null && Request.QueryString[me + "_edit"] != "" )) edit_click( Request.QueryString[me + "_edit"] );
			}

			// Deleting needs a valid login and a _token equal to the session's token, so a link
			// that carries only a guid deletes nothing.
			if ( login_valid && Request.QueryString[me + "_token"] == (string)Session[ me + "_token" ] && (Request.QueryString[me + "_delete"] != null && Request.QueryString[me + "_delete"] != "" )) delete_click( Request.QueryString[me + "_delete"] );
		}

		/// <summary>
		/// ASP.NET raises Load on a parent before its children, so this runs after Page_Load, with
		/// WLD, the current page and login_valid already set. With _show it binds only the entry
		/// with that guid; otherwise it binds the current page.
		/// </summary>
		private void repWebLogs_Load(object sender, System.EventArgs e)
		{
			DataTable tblWebLogs;
			if ( Request.QueryString[me + "_show"] != null )
				tblWebLogs = WLD.GetWebLogs( Request.QueryString[me + "_show"] );
			else
				tblWebLogs = WLD.GetWebLogs();

			repWebLogs.DataSource = tblWebLogs;
			repWebLogs.DataBind();

			// Items[i] lines up with Rows[i] because each item is created from the bound table in
			// row order.
			for ( var i=0; i<repWebLogs.Items.Count; i++)
			{
				foreach( System.Web.UI.Control ctrl in repWebLogs.Items[i].Controls )
				{
					// Compares the name of the control's base type, so it matches controls whose
					// class derives directly from these comment classes.
					switch ( ctrl.GetType().BaseType.ToString() )
					{
						case "Jalmera.Net.PageComments.PageComments_Count":
							// Adds "?" only when a query exists; the result is the return address
							// passed to the comment-posting page.
							string query_string = Request.ServerVariables["QUERY_STRING"];
							if ( query_string.Length > 0 ) query_string = "?" + query_string;
							
							Jalmera.Net.PageComments.PageComments_Count pcc = (Jalmera.Net.PageComments.PageComments_Count)ctrl;
							pcc.category = tblWebLogs.Rows[i]["guid"].ToString();
							pcc.comment_href = string.Format( pcc.comment_href, tblWebLogs.Rows[i]["guid"] );
							// Comments for entries go under the file name plus "_comments", with
							// each entry's guid as its category.
							pcc.post_href = string.Format( "{0}PageComments/SubmitComment.aspx?x={1}&cat={2}&go={3}", weblogs_path, _weblogs_file + "_comments", tblWebLogs.Rows[i]["guid"], Server.UrlEncode(Request.ServerVariables["SCRIPT_NAME"] + query_string) );
							pcc.comment_file = string.Format( pcc.comment_file, _weblogs_file );

							break;
						case "Jalmera.Net.PageComments.Display":
							Jalmera.Net.PageComments.Display pcd = (Jalmera.Net.PageComments.Display)ctrl;
							pcd.category = tblWebLogs.Rows[i]["guid"].ToString();
							pcd.comment_file = string.Format( pcd.comment_file, _weblogs_file );

							break;
					}


					// Edit and delete links get URLs and become visible only for a valid login;
					// otherwise they keep their markup settings.
					switch ( ctrl.ID )
					{
						case "hlEdit":
							if ( login_valid )
							{
								HyperLink hlEdit = (HyperLink)ctrl;
								hlEdit.Visible = true;
								hlEdit.NavigateUrl = string.Format("{0}?{1}", Request.ServerVariables["SCRIPT_NAME"], HelperMethods.QueryStringBuilder( Request.ServerVariables["QUERY_STRING"], me + "_edit", tblWebLogs.Rows[i]["guid"].ToString() ));
							}
							break;
						case "hlDelete":
							if ( login_valid ) 
							{
								HyperLink hlDelete = (HyperLink)ctrl;
								hlDelete.Visible = true;
								// Two builder passes add _delete=<guid> and then _token=<session
								// token> to the current query.
								hlDelete.NavigateUrl = string.Format("{0}?{1}", Request.ServerVariables["SCRIPT_NAME"], HelperMethods.QueryStringBuilder( HelperMethods.QueryStringBuilder( Request.ServerVariables["QUERY_STRING"], me + "_delete", tblWebLogs.Rows[i]["guid"].ToString() ), me + "_token", (string)Session[ me + "_token" ] ));
								// Backslashes are doubled before quotes are escaped, so the added
								// escapes are not doubled again. A title such as It's becomes
								// It\'s inside the single-quoted JavaScript string.
								hlDelete.Attributes.Add("onclick", string.Format("return confirm('Delete: \\'{0}\\'?')", tblWebLogs.Rows[i]["title"].ToString().Replace("\\", "\\\\").Replace("'", "\\'")));
							}
							break;
						case "hlDisplaySingle":
							HyperLink hlDisplaySingle = (HyperLink)ctrl;
							hlDisplaySingle.NavigateUrl = string.Format("{0}?{1}", Request.ServerVariables["SCRIPT_NAME"], HelperMethods.QueryStringBuilder( Request.ServerVariables["QUERY_STRING"], me + "_show", tblWebLogs.Rows[i]["guid"].ToString() ));
							break;
					}
				}
			}
		}

		/// <summary>
		/// Fills the form from the first matching entry; an unknown guid leaves the new-entry
		/// defaults in place.
		/// </summary>
		private void edit_click( string guid )
		{
			DataTable tblWebLogs = WLD.GetWebLogs( guid );

			if ( tblWebLogs.Rows.Count > 0 )
			{
				edit_id.Text = tblWebLogs.Rows[0]["guid"].ToString();
				edit_date.Text = tblWebLogs.Rows[0]["pubDateLocal"].ToString();
				edit_subject.Text = tblWebLogs.Rows[0]["title"].ToString();
				edit_weblog.Text = tblWebLogs.Rows[0]["body"].ToString();
			}
		}

		/// <summary>
		/// Redirects to the bare script path, dropping _delete and _token, so reloading the page
		/// does not repeat the delete.
		/// </summary>
		private void delete_click( string guid )
		{
			WLD.DeleteLog( guid );
			Response.Redirect( Request.ServerVariables["SCRIPT_NAME"] );
		}

		/// <summary>
		/// Stores the credentials in Session, where ValidateLogin checks them again on each
		/// request. The redirect drops _login, which closes the login panel; a failed check leaves
		/// the panel showing.
		/// </summary>
		private void submit_login_Click(object sender, System.EventArgs e)
		{
			if ( WLD.IsValidLogin( login.Text, password.Text ) )
			{
				Session[ me + "_user" ] = login.Text;
				Session[ me + "_pass" ] = password.Text;
				string query_string = HelperMethods.QueryStringDelete( Request.ServerVariables["QUERY_STRING"], me + "_login" );
				if ( query_string.Length > 0 ) query_string = "?" + query_string;
				Response.Redirect( Request.ServerVariables["SCRIPT_NAME"] + query_string) ;
			}
		}


		private void edit_submit_Click(object sender, System.EventArgs e)
		{
			// A postback without a valid login changes nothing.
			if ( !login_valid ) return;
			// "new" is the default set in Page_Load; any other value is an existing entry's guid.
			// The date text is parsed with Convert.ToDateTime.
			if ( edit_id.Text == "new" )
			{
				WLD.AddLog( Convert.ToDateTime( edit_date.Text), Session[ me + "_user" ].ToString(), edit_subject.Text, edit_weblog.Text  );
				Response.Redirect( Request.ServerVariables["SCRIPT_NAME"] );
			}
			else
			{
				WLD.EditLog( edit_id.Text, Convert.ToDateTime( edit_date.Text), Session[ me + "_user" ].ToString(), edit_subject.Text, edit_weblog.Text  );
				Response.Redirect( Request.ServerVariables["SCRIPT_NAME"] );
			}
		}


		/// <summary>
		/// Cancel also logs out: it clears the stored credentials and reloads the same URL.
		/// </summary>
		private void edit_cancel_Click(object sender, System.EventArgs e)
		{
			Session.Remove( me + "_user" );
			Session.Remove( me + "_pass" );
			Response.Redirect( Request.Url.PathAndQuery );
		}


		/// <summary>
		/// Returns "" when there is one page and no single entry is shown, a back link to the list
		/// when _show is set, and page links otherwise.
		/// </summary>
		private string BuildNavigationHTML()
		{
			if ( WLD.total_pages == 1 && Request.QueryString[me + "_show"] == null )
				return "";
			else if ( Request.QueryString[me + "_show"] != null )
			{
				string query_string = HelperMethods.QueryStringDelete( Request.ServerVariables["QUERY_STRING"], me + "_show" );
				if ( query_string.Length > 0 ) query_string = "?" + query_string;
				return string.Format( "<A href=\"{0}\">&lt;&lt; back</A>", Request.ServerVariables["SCRIPT_NAME"] + query_string );
			}
			else 
			{
				// The builder puts a literal "{0}" where the page number goes, so href becomes a
				// format template: {0} is the page number and {1} the link text.
				string href = string.Format( "<A href=\"{0}?{1}\">{2}</A> ", Request.ServerVariables["SCRIPT_NAME"], HelperMethods.QueryStringBuilder( Request.ServerVariables["QUERY_STRING"], me + "_page", "{0}" ), "{1}" );
				string html = "<B>";
				// Example with total_pages 3 and current_page 2: a back link to page 1, then
				// "<B>", link 1, plain "2 ", link 3, a next link to page 3, and "</B>".
				for ( int pg=1; pg<=WLD.total_pages; pg++ )
					if ( WLD.current_page == pg )
						html += pg + " ";
					else
						html += string.Format( href, pg, pg ); 
				if ( WLD.current_page > 1 ) html = string.Format( href, WLD.current_page - 1, "&lt;&lt; back " ) + html; 
				if ( WLD.current_page < WLD.total_pages ) html = html + string.Format( href, WLD.current_page + 1, "next &gt;&gt;" );

				html += "</B>";

				return html;
			}
		}

		/// <summary>
		/// Never sets login_valid to false. When Session holds no credentials, or they no longer
		/// match, it returns the existing value, which is false at the start of each request.
		/// </summary>
		public bool ValidateLogin()
		{
			if ( Session[ me + "_user" ] != null && Session[ me + "_pass" ] != null )
				if ( WLD.IsValidLogin( (string)Session[ me + "_user" ], (string)Session[ me + "_pass" ] ) ) login_valid = true;

			return login_valid;
		}

		/// <summary>
		/// Clears the stored credentials and redirects to the same page without _login.
		/// </summary>
		private void LogOut()
		{
			Session.Remove( me + "_user" );
			Session.Remove( me + "_pass" );
			string query_string = HelperMethods.QueryStringDelete( Request.ServerVariables["QUERY_STRING"], me + "_login" );
			if ( query_string.Length > 0 ) query_string = "?" + query_string;
			Response.Redirect( Request.ServerVariables["SCRIPT_NAME"] + query_string );
		}
	}
}
