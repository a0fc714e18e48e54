/*
 * Serves an RSS feed by transforming a weblog XML file with an XSLT stylesheet. Both are named in
 * the query string and looked up in the configured data folder. Page_Load builds the two paths and
 * checks that each file exists and lies inside that folder. It then writes the result of CreateRSS
 * as text/xml.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;

namespace Jalmera.Net.WebLogs
{
	public class weblogs_rss : System.Web.UI.Page
	{
		public string _web_log_file = "";
		public string web_log_file 
		{
			get { return _web_log_file; }
			set 
			{
				_web_log_file = value;
			}
		}

		private string debug = ConfigurationSettings.AppSettings["Jalmera.Net.WebLogs_debug"];

		protected override void OnInit(EventArgs e)
		{
			this.InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}

		private void Page_Load(object sender, System.EventArgs e)
		{

			string data_path = Server.MapPath(Request.ApplicationPath + "//" + ConfigurationSettings.AppSettings["Jalmera.Net.WebLogs_data_path"]) + "\\";
			string xml_file = Request.QueryString["x"] + ".xml";
			string xsl_file = Request.QueryString["t"] + ".xslt"; 
				// If the link was HTML-encoded as "&amp;t=", the parser sees the key "amp;t", so
				// that name is read as a fallback.
				if ( xsl_file == ".xslt" ) xsl_file = Request.QueryString["amp;t"] + ".xslt";

			// Outside debug mode, a missing name leaves just ".xml" or ".xslt", which fails the
			// existence check below with the generic message.
			if (debug == "1" && xml_file == ".xml") throw(new Exception("QueryString variable 'x' was expected, but not supplied."));
			if (debug == "1" && xsl_file == ".xslt") throw(new Exception("QueryString variable 't' was expected, but not supplied."));

			if (!IsInsideFolder(data_path, data_path+xml_file) || !System.IO.File.Exists(data_path+xml_file)) 
			{
				if (debug == "1") throw(new Exception("XML Data file '"+ data_path+xml_file +"' does not exist.")); 
				else throw(new Exception("XML Data file not found."));
			}
			
			if (!IsInsideFolder(data_path, data_path+xsl_file) || !System.IO.File.Exists(data_path+xsl_file)) 
			{
				if (debug == "1") throw(new Exception("XSLT file '"+ data_path+xsl_file +"' does not exist.")); 
				else throw(new Exception("XSLT file not found."));
			}
			
			Response.ContentType = "text/xml";
			Response.Write( CreateRSS( data_path+xml_file, data_path+xsl_file ).OuterXml );
		}

		/// <summary>
		/// Compares full paths after normalisation, so a name like "..\web.config" that resolves
		/// outside the folder returns false. The added separator stops a sibling such as "data2"
		/// from matching "data". A path that GetFullPath rejects also returns false.
		/// </summary>
		private bool IsInsideFolder( string folder, string file )
		{
			try
			{
				string full_folder = Path.GetFullPath( folder );
				if ( !full_folder.EndsWith( Path.DirectorySeparatorChar.ToString() ) ) full_folder += Path.DirectorySeparatorChar;
				return Path.GetFullPath( file ).StartsWith( full_folder, StringComparison.OrdinalIgnoreCase );
			}
			catch
			{
				return false;
			}
		}

		public XmlDocument CreateRSS( string web_log_file, string rss_file )
		{
			XmlDocument XmlDoc = new XmlDocument();
			XmlDoc.XmlResolver = null;
			XmlDocument transformed_rss = new XmlDocument();
			transformed_rss.XmlResolver = null;

			XmlDoc.Load( web_log_file );

			XslTransform xsl = new XslTransform();
			xsl.Load( rss_file );
			StringWriter sw = new StringWriter();
			xsl.Transform( XmlDoc, null, sw );

			// A StringWriter produces UTF-16, so the transform output declares utf-16; swapping
			// the declaration makes the written OuterXml declare utf-8.
			transformed_rss.LoadXml(sw.ToString().Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>","<?xml version=\"1.0\" encoding=\"utf-8\"?>" ));

			XmlNode node_generator = transformed_rss.SelectSingleNode("/rss/channel/generator");
			// A missing generator element is added as the first child of /rss/channel; the fixed
			// product text is then set in either case.
			if ( node_generator == null ) node_generator = transformed_rss.SelectSingleNode("/rss/channel").InsertBefore( transformed_rss.CreateElement("generator"), transformed_rss.SelectSingleNode("/rss/channel").ChildNodes[0] );
			node_generator.InnerText = "Jalmera.Net.WebLogs (http://weblogs.example/code/weblogs.aspx)";

			return transformed_rss;
		}
	}
}
