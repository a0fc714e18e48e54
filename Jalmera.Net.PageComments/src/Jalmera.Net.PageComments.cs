/*
 * Stores page comments in an XML file and provides three ASP.NET pieces built on that store.
 * PageComments wraps one in-memory XmlDocument. Load reads the file, Get turns each comment
 * element's attributes into a NameValueCollection, Add inserts a new comment at the top of its
 * category (creating the category if needed), and Save writes the document back. The count and
 * display user controls resolve the configured data folder, load the file, and ask Get for the
 * visible comments of a category; the category defaults to the lowercased request path.
 * PostComment takes the file, category and return path from the query string, can e-mail a random
 * code and wait for it, then calls Add and Save and redirects.
 */
using System; 
using System.Web;
using System.Web.UI; 
using System.Xml; 
using System.Configuration; 
using System.Data; 
using System.Collections.Specialized; 
using System.IO; 
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Web.Mail;

namespace Jalmera.Net.PageComments { 
	#region V1.1 PageComments Class
	public class PageComments { 
		#region Constructors
		/// <summary>
		/// Set only by Load; Save() needs it to be non-empty.
		/// </summary>
		private string _comments_file_path = "";
		/// <summary>
		/// Created up front, so Get returns an empty array even before Load; the settings
		/// properties need a loaded document.
		/// </summary>
		XmlDocument xml_comments = new XmlDocument();
		
		/// <summary>
		/// Leaves the document empty and the path blank, so Load must be called before settings are
		/// read or comments are added.
		/// </summary>
		public PageComments() {}

		/// <summary>
		/// Sets the comments XML file and loads it.
		/// </summary>
		/// <param name="comments_file">The location of the comments XML file.</param>
		public PageComments( string comments_file) {
			// Any error from reading or parsing the file propagates out of the constructor.
			Load(comments_file);
		}
		#endregion Constructors

		#region Properities
		/// <summary>
		/// Setting it loads the file and then throws unless the root's version attribute is exactly
		/// "1.1"; the getter returns the last path given to Load.
		/// </summary>
		private string comments_file_path { 
			get { return _comments_file_path; }
			set {
				Load( value);
				if (xml_comments.SelectSingleNode("/page_comments").Attributes.GetNamedItem("version") == null || xml_comments.SelectSingleNode("/page_comments").Attributes.GetNamedItem("version").InnerText != "1.1") {
					throw new Exception("Comments XML file version does not match.");
				}
			}
		
		}

		/// <summary>
		/// True only when the allow_html text is exactly "1", so "true" or "yes" read as false;
		/// PostComment uses it to decide whether to escape angle brackets.
		/// </summary>
		public bool allow_html {
			get {
				return (xml_comments.SelectSingleNode("/page_comments/settings/allow_html").InnerText == "1" ? true : false);
			}
		}

		/// <summary>
		/// Each mail setting is read from the document on every access, and its element must exist.
		/// </summary>
		public string mail_smtp_server {
			get {
				return xml_comments.SelectSingleNode("/page_comments/settings/mail/smtp").InnerText;
			}
		}
		
		public string mail_from {
			get {
				return xml_comments.SelectSingleNode("/page_comments/settings/mail/from").InnerText;
			}
		}

		public string mail_subject {
			get {
				return xml_comments.SelectSingleNode("/page_comments/settings/mail/subject").InnerText;
			}
		}

		/// <summary>
		/// Used by PostComment as a String.Format pattern, with {0} replaced by the validation
		/// code, so any literal braces in it must be doubled.
		/// </summary>
		public string mail_body {
			get {
				return xml_comments.SelectSingleNode("/page_comments/settings/mail/body").InnerText;
			}
		}
		#endregion Properities

		#region Methods
		/// <summary>
		/// Loads the comments XML file.
		/// </summary>
		/// <param name="comments_file">The location of the comments XML file.</param>
		public void Load( string comments_file) {
			// The path is stored before loading, so it is kept even if the load then throws; Load
			// itself does not check the version attribute.
			_comments_file_path = comments_file;
			xml_comments.Load( _comments_file_path);
		}

		/// <summary>
		/// Saves the comments XML file.  Need to provide the path in the constructor.
		/// </summary>
		public void Save(){
			// Empty only when no Load has happened, as with the parameterless constructor.
			if ( _comments_file_path == "") {
				throw new Exception("File path was not specified.  Please specify a path to comments xml file.");
			}
			Save( _comments_file_path);
		}

		/// <summary>
		/// Saves the comments XML file.
		/// </summary>
		/// <param name="comments_file">The location of the comments XML file.</param>
		public void Save(string comments_file) {
			// Writes the whole in-memory document to the given file but leaves the stored path
			// alone, so a later Save() still targets the loaded file.
			xml_comments.Save( comments_file);
		}

		/// <summary>
		/// Shorthand for every comment in one category, hidden ones included.
		/// </summary>
		public NameValueCollection[] this[ string category] {
			get {
				return( Get( category, false));
			}
		}

		/// <summary>
		/// Get every comment in the file.
		/// </summary>
		/// <returns>A NameValueCollection of comments.</returns>
		public NameValueCollection[] Get() {
			// An empty category makes Get select comments from all categories, visible or not.
			return( Get( "", false));
		}

		/// <summary>
		/// Get a set of comments.
		/// </summary>
		/// <param name="category">The comments' category.</param>
		/// <param name="only_visible">Only retrieve 'visible' comments.</param>
		/// <returns>A NameValueCollection representing comments.</returns>
		public NameValueCollection[] Get(string category, bool only_visible) {
			// Starts as a zero-length array, so callers get an empty result instead of null when
			// nothing matches.
			NameValueCollection[] m_comments = new NameValueCollection[0];
			XmlNodeList nlComments;
			// A comment counts as visible when it has no visible attribute or the attribute is
			// exactly 'True'; Add writes "False" for moderated categories, so those comments stay
			// hidden until the attribute changes.
			string do_visible = ( only_visible == true ? "[not(@visible) or @visible = 'True']" : "");

			if (xml_comments != null) {
				if ( category == "") {
					nlComments = xml_comments.SelectNodes("/page_comments/categories/category/comment" + do_visible);
				} else {
					// The XPath name comparison is case-sensitive, and Add and CreateCategory
					// store names lowercased, so a mixed-case category here matches nothing.
					nlComments = xml_comments.SelectNodes("/page_comments/categories/category[@name = " + XPathLiteral( category) + "]/comment" + do_visible);
				}

				if ( nlComments.Count > 0) {
					m_comments = new NameValueCollection[ nlComments.Count];
					// Each comment becomes one collection in document order, newest first. For
					// comments made by Add, the keys come in this order: date_added, id, visible
					// if moderated, then the posted fields.
					for( int i = 0;i < nlComments.Count;i++) {
						m_comments[ i] = new NameValueCollection();
						for( int ii = 0; ii < nlComments[ i].Attributes.Count;ii++) {
							m_comments[ i].Add( nlComments[ i].Attributes[ ii].Name, nlComments[ i].Attributes[ ii].Value);
						}
					}
				}
			}
			return( m_comments);
		}

		/// <summary>
		/// Adds a new comment.
		/// </summary>
		/// <param name="category">*The comments' category.</param>
		/// <param name="comment">A NameValuePair of all form fields.</param>
		public void Add(string category, NameValueCollection comment) {
			// Lowercased to match what CreateCategory stores and what the user controls query.
			category = category.ToLower();
			XmlNode list;
			XmlNode comment_node;

			// Validate
			ValidateCategory(category);
		
			// ValidateCategory has just created the category if it was missing, so this lookup
			// finds a node.
			list = xml_comments.SelectSingleNode("/page_comments/categories/category[@name = " + XPathLiteral( category) + "]");

			comment_node = xml_comments.CreateElement("comment");
			// Comments in moderated categories start hidden from Get(category, true).
			if ( HasModeration( list)) {
				comment_node.Attributes.SetNamedItem( xml_comments.CreateAttribute("visible")).Value = "False";
			}

			// Add fields
			foreach( string value in comment) {
				// Each key becomes an attribute carrying its value; a key named id or date_added
				// supplies that value and suppresses the generated one below.
				comment_node.Attributes.SetNamedItem( xml_comments.CreateAttribute( value)).Value = comment[ value];
			}

			// Inserting before the first child keeps each category in newest-first order.
			if (list.HasChildNodes) { // Prepend
				comment_node = list.InsertBefore( comment_node, list.FirstChild);
			} else { // Append
				comment_node = list.AppendChild( comment_node);
			}

			if (comment_node.Attributes.GetNamedItem( "id") == null) {
				// Prepend puts id at the front of the attributes; date_added is prepended after it
				// and so ends up first.
				comment_node.Attributes.Prepend( xml_comments.CreateAttribute( "id")).Value = Guid.NewGuid().ToString();
			}
			if (comment_node.Attributes.GetNamedItem( "date_added") == null) {
				// Stored as UTC text in the form of day name, day, month name, year and 24-hour
				// time, followed by the literal GMT.
				comment_node.Attributes.Prepend( xml_comments.CreateAttribute( "date_added")).Value = ToGMTString(DateTime.Now);
			}
		}
		
		/// <summary>
		/// Checks for category.
		/// </summary>
		/// <param name="category_name">The category name.</param>
		public void ValidateCategory(string category_name) {
			// Throws if the document is not a version 1.1 comments file; otherwise makes sure the
			// category exists.
			category_name = category_name.ToLower();
			ValidateXmlDocument();

			// Create a category if it doesn's exist
			CreateCategory( category_name);
		}
		
		/// <summary>
		/// Creates category.
		/// </summary>
		/// <param name="category_name">The category name.</param>
		public void CreateCategory(string category_name) {
			category_name = category_name.ToLower();
			// Does nothing when the category already exists, so repeated calls are harmless.
			if (xml_comments.SelectSingleNode( "/page_comments/categories/category[@name=" + XPathLiteral( category_name) + "]") == null) {
				XmlNode new_category = xml_comments.SelectSingleNode("/page_comments/categories").AppendChild(xml_comments.CreateElement("category"));
				new_category.Attributes.SetNamedItem( xml_comments.CreateAttribute("name")).InnerText = category_name;
				// A new category copies the moderate and validate_email defaults from the
				// categories element when it is created; later changes to those defaults do not
				// reach it.
				if (xml_comments.SelectSingleNode("/page_comments/categories").Attributes.GetNamedItem("moderate") != null) {
					new_category.Attributes.SetNamedItem( xml_comments.CreateAttribute("moderate")).InnerText = xml_comments.SelectSingleNode("/page_comments/categories").Attributes.GetNamedItem("moderate").InnerText;
				}
				if (xml_comments.SelectSingleNode("/page_comments/categories").Attributes.GetNamedItem("validate_email") != null) {
					new_category.Attributes.SetNamedItem( xml_comments.CreateAttribute("validate_email")).InnerText = xml_comments.SelectSingleNode("/page_comments/categories").Attributes.GetNamedItem("validate_email").InnerText;
				}
				xml_comments.SelectSingleNode("/page_comments/categories").AppendChild(new_category);
			}
		}
		#endregion Methods

		#region Private Methods
		private void ValidateXmlDocument() {
			// Passes when a page_comments root with version '1.1' is present.
			if ( xml_comments == null || xml_comments.SelectNodes( "/page_comments[@version='1.1']").Count == 0) {
				throw new Exception("Comments file is invalid.");
			}
		}

		private bool HasModeration(XmlNode category_node) {
			// The category's own moderate attribute takes priority over the one on the categories
			// element. Convert.ToBoolean accepts True or False in any case and throws on other
			// text such as "1".
			if (category_node.Attributes.GetNamedItem("moderate") != null) { return ( Convert.ToBoolean(category_node.Attributes.GetNamedItem("moderate").Value)); }
			else if (category_node.ParentNode.Attributes.GetNamedItem("moderate") != null) { return ( Convert.ToBoolean(category_node.ParentNode.Attributes.GetNamedItem("moderate").Value)); } 
			else { return( false); }
		}
		
		/// <summary>
		/// Falls back to the categories element's default when the category does not exist yet, as
		/// on the first post to a page; only the text "true", in any case, counts.
		/// </summary>
		public bool RequiresValidEmail(string category) {
			category = category.ToLower();
			XmlNode category_node = xml_comments.SelectSingleNode("/page_comments/categories/category[@name=" + XPathLiteral( category) + "]");
			if (category_node == null) {
				category_node = xml_comments.SelectSingleNode( "/page_comments/categories");
			}
			if (category_node == null || category_node.Attributes.GetNamedItem("validate_email") == null) {
				return false;
			} else if (category_node.Attributes.GetNamedItem("validate_email").InnerText.ToLower() == "true") {
				return true;
			} else {
				return false;
			}
		}

		private string ToGMTString( System.DateTime date) {
			// Converts to UTC first, so the GMT suffix is accurate whatever the server's time
			// zone.
			return( string.Format( "{0:ddd, dd MMM yyyy HH:mm:ss} GMT", date.ToUniversalTime()));
		}

		/// <summary>
		/// Builds an XPath 1.0 string literal, since XPath has no escape character. For example,
		/// abc gives 'abc', it's gives "it's", and a'b"c gives concat('a', "'", 'b"c').
		/// </summary>
		private string XPathLiteral( string value) {
			if ( value.IndexOf("'") == -1) {
				return( "'" + value + "'");
			}
			if ( value.IndexOf("\"") == -1) {
				return( "\"" + value + "\"");
			}
			return( "concat('" + value.Replace("'", "', \"'\", '") + "')");
		}
		#endregion
	}
	#endregion V1.1 PageComments Class

	#region Count User Control Class
	/// <summary>
	///		Summary description for PageComments_Count.
	/// </summary>
	public abstract class PageComments_Count : System.Web.UI.UserControl {
		/// <summary>
		/// Page_Load shows pnlNoComment when the category has no visible comments, and otherwise
		/// shows pnlComment with the count in litTotal.
		/// </summary>
		protected System.Web.UI.WebControls.Panel pnlNoComment;
		protected System.Web.UI.WebControls.Panel pnlComment;
		protected System.Web.UI.WebControls.Literal litTotal;
		protected System.Web.UI.WebControls.HyperLink hlNoComments;
		protected System.Web.UI.WebControls.HyperLink hlComments;
		protected System.Web.UI.WebControls.HyperLink hlPost;

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
		
		#region Vars newed here
		/// <summary>
		/// Base file name without extension; ".xml" is appended and the file is looked up in the
		/// configured data folder.
		/// </summary>
		private string _comment_file = "PageComments";
		private string _category = "";
		private string _comment_href = "";
		private string _post_href = "";
		/// <summary>
		/// When this app setting is "1", error messages include the full file path.
		/// </summary>
		private string debug = ConfigurationSettings.AppSettings["Jalmera.Net.PageComments_debug"];
		#endregion Vars newed here
		
		#region Control Properities
		public string comment_file {
			get { return _comment_file; }
			set { _comment_file = value; }
		}
		
		public string category {
			get { return _category; }
			// Lowercased on set to match the stored category names; a null value throws.
			set { _category = value.ToLower(); }
		}
		
		public string comment_href {
			get { return _comment_href; }
			set { _comment_href = value; }
		}

		/// <summary>
		/// Used as a String.Format pattern unless it starts with javascript:. {0} receives the
		/// request path and {1} the comments file name without folder or extension.
		/// </summary>
		public string post_href {
			get { return _post_href; }
			set { _post_href = value; }
		}
		#endregion Conrol Properities

		#region Events
		private void Page_Load(object sender, System.EventArgs e) {
			string xml_file = this._comment_file + ".xml";
			string data_path =  ConfigurationSettings.AppSettings["Jalmera.Net.PageComments_data_path"];
			// A UNC path (leading \\) or a drive path (containing :\) is used as is; anything else
			// is taken relative to the application root and mapped to disk. The app setting must
			// be present.
			if( (data_path.StartsWith("\\\\") == false) && (data_path.IndexOf(":\\") == -1) ) {
				data_path = base.Server.MapPath( base.Request.ApplicationPath + "/" + data_path);
			}
			data_path += "\\";

			// A javascript: href moves into onclick with the prefix stripped, and the link itself
			// goes nowhere; for example, javascript:showAll() becomes onclick showAll(). The
			// length must exceed 11, so a bare javascript: is treated as an ordinary URL.
			if( _comment_href.Length > 11 && _comment_href.Substring( 0, 11).ToLower() == "javascript:") {
				hlNoComments.Attributes.Add("onclick", _comment_href.Substring(11));
				hlComments.Attributes.Add("onclick", _comment_href.Substring(11));
				hlNoComments.NavigateUrl = "javascript:void(0);";
				hlComments.NavigateUrl = "javascript:void(0);";
			} else {
				hlNoComments.NavigateUrl = _comment_href;
				hlComments.NavigateUrl = _comment_href;
			}
			if( _post_href.Length > 11 && _post_href.Substring( 0, 11).ToLower() == "javascript:") {
				hlPost.Attributes.Add("onclick", _post_href.Substring(11));
				hlPost.NavigateUrl = "javascript:void(0);";
			} else {
				// Reduces the full path to a bare name, for example C:\data\PageComments.xml to
				// PageComments, which is the form PostComment expects in its x parameter.
				string current_xml = data_path + xml_file;
				if( current_xml.IndexOf("/") > -1) {
					current_xml = current_xml.Substring( current_xml.LastIndexOf("/") + 1);
				}
				if( current_xml.IndexOf("\\") > -1) {
					current_xml = current_xml .Substring( current_xml.LastIndexOf("\\") + 1);
				}
				if( current_xml.ToLower().EndsWith(".xml")) {
					current_xml = current_xml.Substring( 0, current_xml.Length - 4);
				}
				hlPost.NavigateUrl = String.Format( _post_href, base.Request.Path, current_xml);
				Literal litPost = new Literal();
				// Renders a plain anchor with the attribute-encoded URL and the hyperlink's text;
				// hlPost is then hidden, so only this anchor shows.
				litPost.Text = String.Format( "<A href=\"{0}\">{1}</A>", HttpUtility.HtmlAttributeEncode( hlPost.NavigateUrl), hlPost.Text);
				// Finds hlPost's index among its siblings and inserts the literal right after it;
				// break stops the loop before it reaches the added control.
				for( int i = 0; i < hlPost.Parent.Controls.Count; i++) {
					if( hlPost.Parent.Controls[ i] == hlPost) {
						hlPost.Parent.Controls.AddAt( i + 1, litPost);
						hlPost.Visible = false;
						break;
					}
				}
			}
			
			if( _category == "" ) {
				// Defaults to the page path, so each page has its own category; lowercased to
				// match stored names.
				_category = base.Request.Path.ToLower();
			}
			if( File.Exists( data_path + xml_file)) {
				PageComments comments = new PageComments( data_path + xml_file);
				// Only visible comments are counted, so moderated comments awaiting approval are
				// left out of the total.
				NameValueCollection[] nvcComments = comments.Get( _category, true);
				if( nvcComments.Length == 0) {
					pnlNoComment.Visible = true;
				} else {
					pnlComment.Visible = true;
					litTotal.Text = nvcComments.Length.ToString();
				}
			} else {
				if( debug == "1") {
					throw new Exception( "XML Comments file '" + data_path + xml_file + "' not found.");
				} else {
					throw new Exception( "XML Comments file not found.");
				}
			}
		}
		#endregion Events
	}
	#endregion Count User Control Class

	#region Display User Control Class
	/// <summary>
	///		Summary description for Display.
	/// </summary>
	public abstract class Display : System.Web.UI.UserControl
	{
		protected System.Web.UI.WebControls.Repeater repComments;
		protected System.Web.UI.WebControls.Panel pnlNoComments;

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {    
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		#region Vars newed here
		/// <summary>
		/// No default file name is set here, unlike the count control, so comment_file must be
		/// assigned or the lookup is for a file named ".xml".
		/// </summary>
		private string _comment_file = "";
		private string _category = "";
		private string debug = ConfigurationSettings.AppSettings["Jalmera.Net.PageComments_debug"];
		#endregion Vars newed here

		#region Control Properities
		public string comment_file {
			get { return _comment_file; }
			set { _comment_file = value; }
		}
		
		public string category {
			get { return _category; }
			set { _category = value.ToLower(); }
		}
		#endregion Control Properities

		#region Events
		private void Page_Load(object sender, System.EventArgs e) {
		}

		/// <summary>
		/// All loading happens at render time, so properties set any time before rendering take
		/// effect; the repeater is bound just before the base class writes it out.
		/// </summary>
		protected override void Render(HtmlTextWriter output)
		{
			string xml_file = this._comment_file + ".xml";
			string data_path = ConfigurationSettings.AppSettings["Jalmera.Net.PageComments_data_path"];
			if( (data_path.StartsWith("\\\\") == false) && (data_path.IndexOf(":\\") == -1) ) {
				data_path = base.Server.MapPath( base.Request.ApplicationPath + "/" + data_path);
			}
			data_path += "\\";
			if( File.Exists( data_path + xml_file)) {
				// do nothing
			} else {
				if( debug == "1") {
					throw new Exception( "XML Comments file '" + data_path + xml_file + "' not found.");
				} else {
					throw new Exception( "XML Comments file not found.");
				}
			}
			if( _category == "" ) {
				_category = base.Request.Path.ToLower();
			}
			
			PageComments oComments;
			oComments = new PageComments(data_path + xml_file);
			NameValueCollection[] nvcComments;
			nvcComments = oComments.Get( _category, true);
			if( nvcComments.Length == 0) {
				pnlNoComments.Visible = true;
			} else {
				DataTable dtComments;
				dtComments = new DataTable("comments");
				// Columns come from the first (newest) comment's keys, with date_added typed as
				// DateTime and active as Boolean; all other columns are strings.
				for( int i = 0; i < nvcComments[ 0].Count; i++) {
					switch( nvcComments[0].Keys[ i]) {
						case "active": dtComments.Columns.Add(nvcComments[0].Keys[ i], Type.GetType("System.Boolean")); 
							break;
						case "date_added": dtComments.Columns.Add(nvcComments[0].Keys[ i], Type.GetType("System.DateTime")); 
							break;
						default: dtComments.Columns.Add(nvcComments[0].Keys[ i]);
							break;
					}
				}
				for( int i = 0; i < nvcComments.Length; i++) {
					DataRow dtNewRow;
					dtNewRow = dtComments.NewRow();
					for( int ii = 0; ii < nvcComments[ i].Count; ii++) {
						// Keys missing from the first comment are added as string columns as they
						// appear; rows without a key hold DBNull in that column.
						if( !dtComments.Columns.Contains( nvcComments[ i].Keys[ ii])) dtComments.Columns.Add( nvcComments[ i].Keys[ ii]);
						dtNewRow[ nvcComments[ i].Keys[ ii]] = nvcComments[ i][ ii];
					}
					dtComments.Rows.Add( dtNewRow);
				}
				repComments.DataSource = dtComments;
				repComments.DataBind();
			}
			
			base.Render(output);
		}
		#endregion Events
	}
	#endregion Display User Control Class

	#region Post Comment Web Form
	/// <summary>
	///		Summary description for PostComment.
	/// </summary>
	public partial class PostComment : Page {
		/// <summary>
		/// The query string supplies x (the file name without .xml), cat (the category) and go (the
		/// return path); Page_Load checks each one before handling the form.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlForm post_comment;
		protected System.Web.UI.WebControls.Panel pnlPostComment;
		protected System.Web.UI.WebControls.Panel pnlValidation;
		protected System.Web.UI.WebControls.Panel pnlValidationInvalid;
		protected System.Web.UI.WebControls.TextBox email;
		protected System.Web.UI.WebControls.TextBox email_validation;
		protected System.Web.UI.WebControls.TextBox author;
		protected System.Web.UI.WebControls.TextBox title;
		protected System.Web.UI.WebControls.TextBox message;
		protected System.Web.UI.WebControls.Button Submit;
		protected System.Web.UI.WebControls.RequiredFieldValidator rfvFrom;
		protected System.Web.UI.WebControls.RequiredFieldValidator rfvEmail;
		protected System.Web.UI.WebControls.RegularExpressionValidator revEmail;
		protected System.Web.UI.WebControls.RequiredFieldValidator rfvSubject;
		protected System.Web.UI.WebControls.RequiredFieldValidator rfvMessage;
		protected System.Web.UI.WebControls.Label validation_invalid;

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// the view state keeps the e-mailed validation code: encrypt it
			this.ViewStateEncryptionMode = ViewStateEncryptionMode.Always;
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {    
			this.Submit.Click += new System.EventHandler(this.Submit_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		#region vars new here
		private string category = "";
		private string goback = "";
		private string comment_file = "";
		private string debug = ConfigurationSettings.AppSettings["Jalmera.Net.PageComments_debug"];
		#endregion vars new here

		#region Events
		private void Page_Load(object sender, System.EventArgs e) {
			string xml_file = this.Request.QueryString["x"] + ".xml";
			string data_path = ConfigurationSettings.AppSettings["Jalmera.Net.PageComments_data_path"];
			if( (data_path.StartsWith("\\\\") == false) && (data_path.IndexOf(":\\") == -1) ) {
				data_path = base.Server.MapPath( base.Request.ApplicationPath + "/" + data_path);
			}
			data_path += "\\";
			// Only debug mode reports a missing x directly; otherwise the request falls through to
			// the not-found check for a file named ".xml".
			if( debug == "1" && xml_file == ".xml") {
				throw new Exception( "QueryString variable 'x' was expected, but not supplied.");
			}
			comment_file = data_path + xml_file;
			// Both paths are resolved and the file must lie under the data folder, so an x such as
			// ..\other is refused. data_path ends in a backslash, so a sibling folder like data2
			// does not match the prefix data; the comparison ignores case.
			if( !Path.GetFullPath( comment_file).StartsWith( Path.GetFullPath( data_path), StringComparison.OrdinalIgnoreCase)) {
				if( debug == "1") {
					throw new Exception( "XML Comments file '" + comment_file + "' is outside the data path.");
				} else {
					throw new Exception( "XML Comments file not found.");
				}
			}
			if( File.Exists( comment_file)) {
				// do nothing
			} else {
				if( debug == "1") {
					throw new Exception( "XML Comments file '" + comment_file + "' not found.");
				} else {
					throw new Exception( "XML Comments file not found.");
				}
			}
			if( Request.QueryString[ "cat"] == null || Request.QueryString[ "cat"] == "") {
				if( debug == "1") {
					throw new Exception( "Category not found.  Pass 'cat' in on querystring.");
				} else {
					throw new Exception( "Category not found.");
				}
			}
			category = Request.QueryString[ "cat"];
			// go must be a path on this site: it has to start with a single / and not with // or
			// /\, which browsers read as another host.
			if( Request.QueryString[ "go"] == null || !Request.QueryString[ "go"].StartsWith( "/") || Request.QueryString[ "go"].StartsWith( "//") || Request.QueryString[ "go"].StartsWith( "/\\")) {
				if( debug == "1") {
					throw new Exception( "Redirect URL not found.  Pass a path on this site as 'go' on querystring.");
				} else {
					throw new Exception( "Redirect URL not found.");
				}
			}
			goback = Request.QueryString[ "go"];
			// Copies posted values into text boxes with matching IDs; the exact type-name check
			// skips TextBox subclasses.
			foreach( string key in Request.Form) {
				Control ctrl = Page.FindControl( key);
				if( ctrl != null && ctrl.GetType().ToString() == "System.Web.UI.WebControls.TextBox") {
					((TextBox) ctrl).Text = Request.Form[ key];
				}
			}
			// A postback whose form has no __VIEWSTATE field runs the submit handler directly.
			if( this.IsPostBack && Request.Form[ "__VIEWSTATE"] == null) {
				this.Submit_Click( sender, e);
			}
		}
		
		/// <summary>
		/// Has three outcomes: send a code and wait, save the comment and redirect, or report a
		/// wrong code. Field validators run first, and any failure stops here.
		/// </summary>
		private void Submit_Click(object sender, System.EventArgs e) {
			Validate();
			if( !Page.IsValid) {
				return;
			}
			PageComments comments = new PageComments( comment_file);
			NameValueCollection nvcValues;
			NameValueCollection nvcPost;
			// On the first submit to a category that needs e-mail checks, a random code and the
			// whole posted form are kept in view state. The fields are then locked, the code panel
			// is shown and the code is mailed; the comment is not saved yet.
			if( pnlValidation != null && this.ViewState[ "validation_code"] == null && comments.RequiresValidEmail( category) == true) {
				byte[] code_bytes = new byte[ 8];
				using( System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) rng.GetBytes( code_bytes);
				// The eight random bytes are read as an unsigned 64-bit number and written in
				// decimal, up to 20 digits.
				this.ViewState[ "validation_code"] = BitConverter.ToUInt64( code_bytes, 0).ToString();
				NameValueCollection form = new NameValueCollection();
				// Copied because Request.Form lasts only for this request, and the disabled fields
				// are not posted on the next submit, so the confirmation step stores this copy
				// instead.
				form.Add( Request.Form);
				base.ViewState[ "Request.Form"] = form;
				DisableFields();
				pnlValidation.Visible = true;
				SmtpMail.SmtpServer = comments.mail_smtp_server;
				SmtpMail.Send( comments.mail_from, email.Text, comments.mail_subject, String.Format( comments.mail_body, base.ViewState[ "validation_code"]));
			} else if( pnlValidation == null || this.ViewState[ "validation_code"] == null || email_validation.Text == this.ViewState[ "validation_code"].ToString()) {
				// Reached when no code is needed, or when the typed code matches the stored one.
				nvcValues = Request.Form;
				if( base.ViewState[ "Request.Form"] != null) {
					// Prefers the form saved at the first submit, so the stored comment keeps the
					// original entries.
					nvcValues = (NameValueCollection) base.ViewState[ "Request.Form"];
				}
				nvcPost = new NameValueCollection();
				foreach( string key in nvcValues) {
					// Keeps only keys that name controls on this page, excluding buttons and the
					// code box, so hidden framework fields such as __VIEWSTATE are dropped.
					if( Page.FindControl( key) != null && Page.FindControl( key).GetType().ToString() != "System.Web.UI.WebControls.Button" && key != "email_validation") {
						nvcPost[ key] = nvcValues[ key];
						// With HTML off, only angle brackets are escaped: <b>hi</b> is stored as
						// &lt;b&gt;hi&lt;/b&gt;, while ampersands and quotes stay as they are.
						if( comments.allow_html == false) {
							// remove < and > for comment tag
							nvcPost[ key] = nvcPost[ key].Replace( "<", "&lt;").Replace( ">", "&gt;");
						}
					}
				}
				// Add lowercases the category and creates it if needed, and Save writes back to
				// comment_file before the redirect.
				comments.Add( category, nvcPost);
				comments.Save();
				// Response.Redirect ends the response, so nothing after it runs.
				Response.Redirect( goback);
			} else if ( email_validation != null && email_validation.Text != this.ViewState[ "validation_code"].ToString()) {
				if( validation_invalid != null) {
					validation_invalid.Visible = true;
				}
				if( pnlValidation != null) {
					pnlValidation.Visible = true;
				}
				if( pnlValidationInvalid != null) {
					pnlValidationInvalid.Visible = true;
				}
			}
		}
		#endregion Events

		#region Private Methods
		/// <summary>
		/// Disables the entry fields while the e-mailed code is awaited.
		/// </summary>
		private void DisableFields() {
			// The code entry box is left enabled, so only the comment fields are locked while the
			// mailed code is awaited.
			email.Enabled = false;
			author.Enabled = false;
			title.Enabled = false;
			message.Enabled = false;
		}
		#endregion Private Methods
	}
	#endregion Post Comment Web Form
}
