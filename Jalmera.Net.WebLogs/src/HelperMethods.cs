/*
 * Rewrites URL query strings by replacing, adding or removing one name=value pair, and re-encodes
 * the other pairs as it goes. It also converts values to integers, with a fallback when conversion
 * fails. Both query methods read HttpContext.Current, so they work only while a request is being
 * handled.
 */
using System;
using System.Web;

namespace Jalmera.Net.WebLogs
{
	public class HelperMethods
	{
		public HelperMethods()
		{
		}

		/// <summary>
		/// Returns safe_value when Convert.ToInt32 throws, for example on "abc" or on an
		/// overflowing number; a null value converts to 0, not to the fallback.
		/// </summary>
		public static int SafeToInt32( object value, int safe_value )
		{
			int intValue = safe_value;
			try
			{
				intValue = Convert.ToInt32( value );
			}
			catch {}
			return intValue;
		}

		public static string QueryStringBuilder( string queryString, string itemName, string itemValue )
		{
			HttpServerUtility Server = HttpContext.Current.Server;

			string qs = "";
			bool itemFound = false;
			
			// A string with no '=' at all, such as an empty one, counts as having no pairs, so the
			// result is just itemName=itemValue. Example: ("a=1&b=2","b","9") gives "a=1&b=9", and
			// ("a=1","c","x") gives "a=1&c=x".
			if ( queryString.IndexOf('=') > -1 )
				foreach( string queryItem in queryString.Split('&') )
				{
					string qiName = queryItem.Split('=')[0];
					string qiValue = "";
					if ( queryItem.IndexOf("=") > -1 ) qiValue = queryItem.Split('=')[1];
					
					if ( qs.Length > 0 ) qs += "&";
					if ( qiName == itemName )
					{ 
						qs += itemName + "=" + itemValue; 
						itemFound = true;
					}
					else
					{
						// Decoding and then encoding leaves every other value in a single encoded
						// form; itemValue is inserted as given.
						qs += qiName + "=" + Server.UrlEncode( Server.UrlDecode( qiValue ) );
					}
				}

			if ( !itemFound )
			{
				if ( qs.Length > 0 ) qs += "&";
				qs += itemName + "=" + itemValue;
			}
			return qs;
		}

		public static string QueryStringDelete( string queryString, string itemName )
		{
			HttpServerUtility Server = HttpContext.Current.Server;

			string qs = "";
			
			if ( queryString.IndexOf('=') > -1 )
			{
				foreach( string queryItem in queryString.Split('&') )
				{
					string qiName = queryItem.Split('=')[0];
					string qiValue = "";
					if ( queryItem.IndexOf("=") > -1 ) qiValue = queryItem.Split('=')[1];
					
					// Every pair with this name is dropped, not just the first.
					if ( qiName != itemName )
					{ 
						if ( qs.Length > 0 ) qs += "&";
						qs += qiName + "=" + Server.UrlEncode( Server.UrlDecode( qiValue ) );
					}
				}
			}
			return qs;
		}
	}
}
