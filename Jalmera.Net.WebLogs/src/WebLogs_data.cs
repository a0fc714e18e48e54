/*
 * Stores weblog entries in an RSS-like XML file and hands them out as DataTables. WebLogsData sets
 * the contract and the table shape. WebLogsDataXml loads the whole file in its constructor and
 * answers queries from the in-memory document. After each add, edit or delete it saves the full
 * document back and updates the entry count and page total. total_pages follows from logs_per_page
 * and log_count, and current_page is clamped against it, so the totals must be known before
 * current_page is set.
 */
using System;
using System.Configuration;
using System.Data;
using System.Xml;

namespace Jalmera.Net.WebLogs
{
	public abstract class WebLogsData
	{
		public abstract int logs_per_page { get;set; }
		public abstract int log_count { get; }
		public abstract int current_page { get;set; }
		public abstract int total_pages { get; }

		public abstract bool IsValidLogin( string user, string pass );

		public abstract DataTable GetWebLogs();
		public abstract DataTable GetWebLogs(string guid);
		public abstract string AddLog( DateTime date, string user, string title, string body );
		public abstract void EditLog(string guid, DateTime date, string user, string title, string body );
		public abstract void DeleteLog( string guid );

		public WebLogsData()
		{
		}

		/// <summary>
		/// Columns that every getter returns; pubDate holds UTC and pubDateLocal the local time of
		/// the same moment.
		/// </summary>
		protected DataTable GetBlankWebLogsDataTable()
		{
			DataTable tblLogs = new DataTable("weblogs");
			tblLogs.Columns.Add("guid", Type.GetType("System.String"));
			tblLogs.Columns.Add("pubDate", Type.GetType("System.DateTime"));
			tblLogs.Columns.Add("pubDateLocal", Type.GetType("System.DateTime"));
			tblLogs.Columns.Add("title", Type.GetType("System.String"));
			tblLogs.Columns.Add("user", Type.GetType("System.String"));
			tblLogs.Columns.Add("body", Type.GetType("System.String"));
			
			return tblLogs;
		}
		
		/// <summary>
		/// Zero per page means no paging, and zero entries still gives one page. Example: 12
		/// entries at 5 per page gives ceil(2.4) = 3.
		/// </summary>
		protected int CalculateTotalPages( int logs_per_page, int log_count )
		{
			if ( logs_per_page == 0 || log_count == 0 ) return 1;
			return Convert.ToInt32( Math.Ceiling( log_count / (float)logs_per_page ) );
		}
	}

	public class WebLogsDataXml : WebLogsData
	{
		private string debug = ConfigurationSettings.AppSettings["Jalmera.Net.WebLogs_debug"];

		/// <summary>
		/// Holds the whole file in memory for the object's lifetime; each change is written back
		/// with Save.
		/// </summary>
		private XmlDocument XmlDoc = new XmlDocument();

		private string _xml_file = "";

		private int _logs_per_page = 0;
		private int _log_count = 0;
		private int _current_page = 1;
		private int _total_pages = 1;

		override public int logs_per_page 
		{
			get { return _logs_per_page; }
			set
			{
				_logs_per_page = value;
				_total_pages = CalculateTotalPages( _logs_per_page, _log_count );
			}
		}
		override public int log_count { get { return _log_count; } }
		override public int current_page 
		{
			get { return _current_page; }
			set
			{
				// Values below 1 become 1, and values past _total_pages become the last page.
				if ( value <= 0 )
					_current_page = 1;
				else if ( value > _total_pages )
					_current_page = _total_pages;
				else
					_current_page = value;
			}
		}
		override public int total_pages { get { return _total_pages; } }

		public WebLogsDataXml( string xml_file )
		{
			// A null resolver stops the document from loading external resources such as DTDs or
			// entities.
			XmlDoc.XmlResolver = null;
			try
			{
				XmlDoc.Load( xml_file );
			}
			catch ( Exception err )
			{
				// Outside debug mode, every load failure, parse errors included, is reported with
				// the same message.
				if (debug == "1") throw(err);
				else throw(new Exception("XML Data file not found.")); 
			}

			_xml_file = xml_file;
			// A missing or non-numeric logs_per_page gives 0, which puts all entries on one page.
			_logs_per_page = SafeToInt32( GetNodeText(XmlDoc.DocumentElement, "/weblogs/settings/logs_per_page"), 0 );

			_log_count = XmlDoc.DocumentElement.SelectNodes( "/weblogs/channel/item" ).Count;
			_total_pages = CalculateTotalPages( _logs_per_page, _log_count );
		}

		public override DataTable GetWebLogs()
		{
			DataTable tblLogs = GetBlankWebLogsDataTable();

			int skip = 0;
			int take = _log_count;
			if ( _logs_per_page > 0 ) 
			{
				// take is an end index, not a count. Example: 5 per page, 12 entries, page 3 gives
				// skip 10; since 15 >= 12, take is 12, so rows 10 and 11 are returned.
				skip = ( _current_page - 1 ) * _logs_per_page;
				take = ( ( skip + _logs_per_page ) >= _log_count ) ? _log_count : skip + _logs_per_page;
			}

			XmlNodeList log_nodes = XmlDoc.DocumentElement.SelectNodes("/weblogs/channel/item");
			// Entries come out in document order; AddLog inserts new items first, so the newest
			// entries are on page 1.
			for ( int i = skip; i<take; i++ )
			{
				tblLogs.Rows.Add( LogRow( tblLogs, log_nodes[i] ) );
			}

			return tblLogs;
		}

		public override DataTable GetWebLogs(string guid)
		{
			DataTable tblLogs = GetBlankWebLogsDataTable();

			// ToXPathLiteral turns the guid into a quoted XPath literal, so quotes inside it
			// cannot end the string early.
			XmlNodeList log_nodes = XmlDoc.DocumentElement.SelectNodes("/weblogs/channel/item[guid=" + ToXPathLiteral( guid ) + "]");
			for ( int i = 0; i<log_nodes.Count; i++ )
			{
				tblLogs.Rows.Add( LogRow( tblLogs, log_nodes[i] ) );
			}

			return tblLogs;
		}

		public override string AddLog(DateTime date, string user, string title, string body)
		{
			string id = Guid.NewGuid().ToString();
			XmlNode weblogs = XmlDoc.DocumentElement.SelectSingleNode("/weblogs/channel");

			XmlNode weblog;
			// Making the new item the channel's first child puts it ahead of every existing item.
			if ( weblogs.ChildNodes.Count == 0 )
				weblog = weblogs.AppendChild(XmlDoc.CreateElement( "item" ));
			else
				weblog = weblogs.InsertBefore(XmlDoc.CreateElement( "item" ), weblogs.ChildNodes[0]);

			weblog.AppendChild(XmlDoc.CreateElement( "guid" )).InnerText = id;
			weblog.AppendChild(XmlDoc.CreateElement( "pubDate" )).InnerText = ToGMTString( date );
			weblog.AppendChild(XmlDoc.CreateElement( "user" )).InnerText = user;
			weblog.AppendChild(XmlDoc.CreateElement( "title" )).InnerText = title;
			weblog.AppendChild(XmlDoc.CreateElement( "body" )).InnerText = body;
			// The channel's pubDate and lastBuildDate are set to now on each change; both elements
			// must already exist in the file.
			XmlDoc.SelectSingleNode( "/weblogs/channel/pubDate" ).InnerText = ToGMTString( DateTime.Now );
			XmlDoc.SelectSingleNode( "/weblogs/channel/lastBuildDate" ).InnerText = ToGMTString( DateTime.Now );

			// The file is saved before the counters change, so a failed save leaves the count as
			// it was.
			XmlDoc.Save( _xml_file );
			_log_count++;
			_total_pages = CalculateTotalPages( _logs_per_page, _log_count );

			return id;
		}

		public override void EditLog(string guid, DateTime date, string user, string title, string body)
		{
			XmlNode weblog = XmlDoc.DocumentElement.SelectSingleNode("/weblogs/channel/item[guid=" + ToXPathLiteral( guid ) + "]");

			weblog.SelectSingleNode("pubDate").InnerText = ToGMTString( date ); 
			weblog.SelectSingleNode("user").InnerText = user; 
			weblog.SelectSingleNode("title").InnerText = title; 
			weblog.SelectSingleNode("body").InnerText = body;
			XmlDoc.SelectSingleNode( "/weblogs/channel/pubDate" ).InnerText = ToGMTString( DateTime.Now );
			XmlDoc.SelectSingleNode( "/weblogs/channel/lastBuildDate" ).InnerText = ToGMTString( DateTime.Now );

			XmlDoc.Save( _xml_file );
		}

		public override void DeleteLog(string guid)
		{
			XmlNode weblog = XmlDoc.DocumentElement.SelectSingleNode("/weblogs/channel/item[guid=" + ToXPathLiteral( guid ) + "]");
			weblog.ParentNode.RemoveChild( weblog );
			XmlDoc.Save( _xml_file );
			_log_count--;
			_total_pages = CalculateTotalPages( _logs_per_page, _log_count );
		}
        
		private DataRow LogRow( DataTable logs_table, XmlNode log_node )
		{
			DataRow drLog = logs_table.NewRow();
				drLog["guid"] = GetNodeText( log_node, "guid" );
				// Parsing the stored GMT text gives local time, which is kept as pubDateLocal;
				// pubDate converts that back to UTC.
				drLog["pubDate"] = Convert.ToDateTime( GetNodeText( log_node, "pubDate" ) ).ToUniversalTime();
				drLog["pubDateLocal"] = Convert.ToDateTime( GetNodeText( log_node, "pubDate" ) );
				drLog["user"] = GetNodeText( log_node, "user" );
				drLog["title"] = GetNodeText( log_node, "title" );
				drLog["body"] = GetNodeText( log_node, "body" );

			return drLog;
		}

		public override bool IsValidLogin( string user, string pass )
		{
			// Names compare case-insensitively through ToLower, passwords compare exactly, and the
			// first matching user returns true.
			foreach ( XmlNode user_node in XmlDoc.SelectNodes("/weblogs/settings/users/user") )
				if ( user.ToLower() == GetNodeText( user_node, "@name" ).ToLower() && pass == GetNodeText( user_node, "@pass" ) ) return true;

			return false;
		}

		/// <summary>
		/// Returns "" when the path matches nothing, so a missing element or attribute reads as
		/// empty.
		/// </summary>
		private string GetNodeText( XmlNode node, string path )
		{
			XmlNode NodeToCheck = node.SelectSingleNode(path);
			if ( NodeToCheck != null ) return NodeToCheck.InnerText;

			return "";
		}

		/// <summary>
		/// XPath 1.0 has no escape character. A value without ' is wrapped in ', one without " is
		/// wrapped in ", and one with both is split into concat parts: a'b"c gives concat('a', "'",
		/// 'b"c').
		/// </summary>
		private string ToXPathLiteral( string value )
		{
			if ( value == null ) value = "";
			if ( value.IndexOf('\'') == -1 ) return "'" + value + "'";
			if ( value.IndexOf('"') == -1 ) return "\"" + value + "\"";
			return "concat('" + value.Replace("'", "', \"'\", '") + "')";
		}

		private int SafeToInt32( object value, int safe_value )
		{
			int intValue = safe_value;
			try
			{
				intValue = Convert.ToInt32( value );
			}
			catch {}
			return intValue;
		}

		private string ToGMTString( DateTime date )
		{
			// Converts to UTC first, so the time matches the GMT suffix.
			return string.Format("{0:ddd, dd MMM yyyy HH:mm:ss} GMT", date.ToUniversalTime());
		}
	}
}
