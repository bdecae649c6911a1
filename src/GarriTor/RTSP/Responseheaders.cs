/*
 * Defines RTSP header classes for the status line and for single-valued headers, plus a name/value
 * class for headers that have no class of their own. Every BaseHeader subclass here sets its
 * HeaderType in the constructor, fills its field in Parse and writes the line back in ToString,
 * ending it with ParserHelper.CarriageReturnLineFeed. Date, Expires and LastModified share one
 * parser, Date.ParseHttpTime, and all three write the "R" date form. Their Parse returns whether
 * the date was read; every other Parse here returns true, even when a number or URL could not be
 * read. ResponseHeader.Create builds a status line from a code and the reason phrase in
 * GetResponseCodeText.
 */
using System;
using System.Text;

namespace GarriTor.RTSP
{
	public class ResponseHeader : BaseHeader
	{
		string version_;
		int responseCode_;
		string responseString_;

		public ResponseHeader()
		{
			HeaderType = HeaderTypes.RESPONSELINE;
		}
		public override string ToString()
		{
			string retString = null;			
			retString = string.Format("{0} {1} {2}{3}", version_, responseCode_, responseString_,
				ParserHelper.CarriageReturnLineFeed);			
			return retString;
		}

		/// <summary>
		/// Reads the three space-separated parts of a status line: "RTSP/1.0 454 Session Not
		/// Found\r" gives version "RTSP/1.0", code 454 and text "Session Not Found".
		/// </summary>
		public override bool Parse(string line)
		{			
			 bool retBool;
			 string  str;

			int currPosition = 0;

			version_ = ParserHelper.NextStringByToken(line,ref currPosition," ");

			str = ParserHelper.NextStringByToken(line,ref currPosition," ");


			// A code that is not an integer becomes 0, and Parse still reports success, so callers
			// see 0 rather than a failure.
			if(int.TryParse(str, out responseCode_) == false)
				responseCode_ = 0; 
			

			responseString_ = ParserHelper.NextStringByToken(line,ref currPosition,"\r");
			retBool = true;
			return retBool;
		}

		public string Version
		{
			get
			{
				string retStr;
				retStr = version_;
				return retStr;
			}

			set
			{
				version_ = value;
			}
		}
		public int ResponseCode
		{
			get
			{
				int retInt;
				retInt = responseCode_; 
				return retInt;
			}
			set
			{
				responseCode_ = value;
			}
		}

		public string ResponseString
		{
			get
			{
				string retStr;
				retStr = responseString_;
				return retStr;
			}
			set
			{
				responseString_ = value;
			}
		}


		/// <summary>
		/// Codes missing from the table, such as 999, give an empty string; the status line then
		/// ends with the space after the code.
		/// </summary>
		public static string GetResponseCodeText(int responseCode)
		{
			string retString = null;
						
			retString = "";
			
			switch(responseCode)
			{
				case 100:
					retString = "Continue";
					break;
				case 200:
					retString = "OK";
					break;
				case 201:
					retString = "Created";
					break;
				case 250:
					retString = "Low on Storage Space";
					break;
				case 300:
					retString = "Multiple Choices";
					break;
				case 301:
					retString = "Moved Permanently";
					break;
				case 302:
					retString = "Moved Temporarily";
					break;
				case 303:
					retString = "See Other";
					break;
				case 305:
					retString = "Use Proxy";
					break;
				case 400:
					retString = "Bad Request";
					break;
				case 401:
					retString = "Unauthorized";
					break;
				case 402:
					retString = "Payment Required";
					break;
				case 403:
					retString = "Forbidden";
					break;
				case 404:
					retString = "Not Found";
					break;
				case 405:
					retString = "Method Not Allowed";
					break;
				case 406:
					retString = "Not Acceptable";
					break;
				case 407:
					retString = "Proxy Authentication Required";
					break;
				case 408:
					retString = "Request Timeout";
					break;
				case 410:
					retString = "Gone";
					break;
				case 411:
					retString = "Length Required";
					break;
				case 412:
					retString = "Precondition Failed";
					break;
				case 413:
					retString = "Request Entity Too Large";
					break;
				case 414:
					retString = "Request-URI Too Long";
					break;
				case 415:
					retString = "Unsupported Media Type";
					break;
				case 451:
					retString = "Invalid parameter";
					break;	
				case 452:
					retString = "Illegal Conference Identifier";
					break;	
				case 453:
					retString = "Not Enough Bandwidth";
					break;
				case 454:
					retString = "Session Not Found";
					break;	
				case 455:
					retString = "Method Not Valid In This State";
					break;	
				case 456:
					retString = "Header Field Not Valid";
					break;	
				case 457:
					retString = "Invalid Range";
					break;	
				case 458:
					retString = "Parameter Is Read-Only";
					break;	
				case 459:
					retString = "Aggregate Operation Not Allowed";
					break;	
				case 460:
					retString = "Only Aggregate Operation Allowed";
					break;	
				case 461:
					retString = "Unsupported Transport";
					break;	
				case 462:
					retString = "Destination Unreachable";
					break;	
				case 500:
					retString = "Internal Server Error";
					break;
				case 501:
					retString = "Not Implemented";
					break;
				case 502:
					retString = "Bad Gateway";
					break;
				case 503:
					retString = "Service Unavailable";
					break;
				case 504:
					retString = "Gateway Timeout";
					break;
				case 505:
					retString = "RTSP Version Not Supported";
					break;
				case 551:
					retString = "Option not support";
					break;	
				default:
					retString = "";	
					break;
			}
			
			
			return retString;
		}

		/// <summary>
		/// Sets the fields directly instead of going through Parse, and always uses version
		/// "RTSP/1.0": Create(454) writes "RTSP/1.0 454 Session Not Found" plus the line end.
		/// </summary>
		public static ResponseHeader Create(int responseCode)
		{

			ResponseHeader rh = null;
			rh = new ResponseHeader();
			rh.version_ = "RTSP/1.0";
			rh.responseCode_ = responseCode;

			rh.responseString_ =GetResponseCodeText(responseCode);	
			return rh;	
		}

	}

	public class Server : BaseHeader
	{
		string content;

		public Server()
		{
			HeaderType = HeaderTypes.SERVER;
		}
		public override string ToString()
		{
			string retString = null;			
			retString = string.Format("Server: {0}{1}",content, ParserHelper.CarriageReturnLineFeed);			
			return retString;
		}

		public override bool Parse(string line)
		{
			bool retBool;
				
			int currPosition = 0;			


			// Keeps everything up to the first CR as the value, with no trimming of its own;
			// BaseMessage.ParseHeader trims before calling.
			content = ParserHelper.NextStringByToken(line,ref currPosition,"\r");
			
			retBool = true;
			return retBool;
		}

		public string Content
		{
			get
			{
				string retStr;
				retStr = content;
				return retStr;
			}
			set
			{
				content = value;
			}
		}


	}
	public class ContentBase : BaseHeader
	{
		URL url_;

		public ContentBase()
		{
			HeaderType = HeaderTypes.CONTENT_BASE;
		}
		public override string ToString()
		{
			string retString = null;	
		
			// ToString dereferences Url, so it needs a Url that was parsed or assigned.
			retString = string.Format("Content-Base: {0}{1}",url_.ToString(), ParserHelper.CarriageReturnLineFeed);			
			return retString;
		}

		public override bool Parse(string line)
		{
			string stringToParse = null;
			bool  retBool;
			bool  boolRet;
			string nextToken;

			int currPosition = 0;

			nextToken ="\r";
			stringToParse = ParserHelper.NextStringByToken(line,ref currPosition,nextToken);

			// Assigned through the property so that url_ holds the new object before URL.Parse
			// fills it.
			Url = new URL();
			
			boolRet = url_.Parse(stringToParse);
			// A URL that does not parse leaves Url null while Parse still returns true, so callers
			// check Url rather than the return value.
			if(boolRet == false)
				url_ = null; 
			retBool = true;
			return retBool;
		}

		public URL Url
		{
			get
			{
				URL retString;
				retString = url_;
				return retString;
			}
			set
			{
				url_ = value;
			}
		}
	}

	public class ContentType : BaseHeader
	{
		string content;

		public ContentType()
		{
			HeaderType = HeaderTypes.CONTENT_TYPE;
		}
		public override string ToString()
		{
			string retString = null;			
			retString = string.Format("Content-Type: {0}{1}",content, ParserHelper.CarriageReturnLineFeed);			
			return retString;
		}

		public override bool Parse(string line)
		{		
			bool retBool;
			string nextToken;


			int currPosition = 0;


			nextToken = "\r";
			content = ParserHelper.NextStringByToken(line,ref currPosition,nextToken);
			retBool = true;
			return retBool;
			
		}


		public string Content
		{
			get
			{
				string retStr;
				retStr = content;
				return retStr;
			}
			set
			{
				content = value;
			}
		}
	}

	public class ContentLength : BaseHeader
	{
		int length_;

		public ContentLength()
		{
			HeaderType = HeaderTypes.CONTENT_LENGTH;
		}
		public override string ToString()
		{
			string retString = null;	
		
			retString = string.Format("Content-Length: {0}{1}",length_, ParserHelper.CarriageReturnLineFeed);			
			return retString;
		}

		public override bool Parse(string line)
		{
			bool  retBool;

			string nextToken;
			string str;

			int currPosition = 0;


			nextToken = "\r";

			str= ParserHelper.NextStringByToken(line,ref currPosition,nextToken);
			
			
			// Text that is not an integer gives length 0, so a Length of 0 can mean either a real
			// zero or an unreadable value.
			if(int.TryParse(str,out length_) == false)
					length_ = 0;
			
			retBool = true;
			return retBool;
		}
		public int Length
		{
			get
			{
				int retInt;
				retInt = length_;
				return retInt;
			}

			set
			{
				length_ = value;
			}
		}
	}

	public class Date : BaseHeader
	{
		System.DateTime httpTime_;

		public Date()
		{
			HeaderType = HeaderTypes.DATE;
		}

		public override bool Parse(string line)
		{
			// The Date, Expires and LastModified classes all parse through this one helper, so a
			// change to its format affects all three.
			return ParseHttpTime(line, out httpTime_);
		}

		/// <summary>
		/// Reads the HTTP date that ToString writes, such as "Mon, 14 Dec 2026 09:17:15 GMT", as
		/// UTC; false when the text is no such date.
		/// </summary>
		internal static bool ParseHttpTime(string line, out System.DateTime httpTime)
		{
			// On failure TryParseExact leaves DateTime.MinValue in httpTime, which the header then
			// keeps.
			return System.DateTime.TryParseExact(ParserHelper.stripStringFromTerminationCharacters(line), "R",
				System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.AdjustToUniversal, out httpTime);
		}
		public override string ToString()
		{
			string retString = null;
			// The "R" format does not convert the value, so HttpTime must already hold UTC; a
			// local time would be written with the GMT label unchanged.
			retString = string.Format("Date: {0}{1}",httpTime_.ToString("R"), ParserHelper.CarriageReturnLineFeed);			
			return retString;
		}
		public System.DateTime HttpTime
		{
			get
			{
				System.DateTime retString;
				retString = httpTime_;
				return retString;
			}
			set
			{
				httpTime_ = value;
			}
		}

	}

	public class Expires : BaseHeader
	{
		System.DateTime httpTime_;

		public Expires()
		{
			HeaderType = HeaderTypes.EXPIRES;
		}

		public override bool Parse(string line)
		{
			return Date.ParseHttpTime(line, out httpTime_);
		}
		public override string ToString()
		{
			string retString = null;	
		
			retString = string.Format("Expires: {0}{1}",httpTime_.ToString("R"), ParserHelper.CarriageReturnLineFeed);			
			return retString;
		}
		
		public System.DateTime HttpTime
		{
			get
			{
				System.DateTime retString;
				retString = httpTime_;
				return retString;
			}
			set
			{
				httpTime_ = value;
			}
		}
	}

	public class LastModified : BaseHeader
	{
		System.DateTime httpTime_;

		public LastModified()
		{
			HeaderType = HeaderTypes.LAST_MODIFIED;
		}

		public override bool Parse(string line)
		{
			return Date.ParseHttpTime(line, out httpTime_);
		}
		public override string ToString()
		{
			string retString = null;	
		
			retString = string.Format("Last-Modified: {0}{1}",httpTime_.ToString("R"), ParserHelper.CarriageReturnLineFeed);			
			return retString;
		}
		public System.DateTime HttpTime
		{
			get
			{
				System.DateTime retString;
				retString = httpTime_;
				return retString;
			}
			set
			{
				httpTime_ = value;
			}
		}

	}

	public class CacheControl : BaseHeader
	{
		string content;

		public CacheControl()
		{
			HeaderType = HeaderTypes.CACHE_CONTROL;
		}
		public override string ToString()
		{
			string retString = null;	
		
			retString = string.Format("Cache-Control: {0}{1}",content, ParserHelper.CarriageReturnLineFeed);			
			return retString;
		}
		public string Content
		{
			get
			{
				string retStr;
				retStr = content;
				return retStr;
			}
			set
			{
				content = value;
			}
		}
		public override bool Parse(string line)
		{
			bool  retBool;
			string nextToken;

			int currPosition = 0;


			nextToken = "\r";
		
			content = ParserHelper.NextStringByToken(line,ref currPosition,nextToken);

			retBool = true;
			return retBool;
		}
	}

	public class Speed : BaseHeader
	{
		string factor_;

		public Speed()
		{
			HeaderType = HeaderTypes.SPEED;
		}
		public override string ToString()
		{
			string retString = null;	
		
			retString = string.Format("Speed: {0}{1}",factor_, ParserHelper.CarriageReturnLineFeed);			
			return retString;
		}
		public string Factor
		{
			get 
			{ 
				string retString= factor_; 
				return retString; 
			}
			set 
			{ 
				factor_ = value; 
			}
		}
		public override bool Parse(string line)
		{
			
			bool retBool;
			string stringToParse = null;

			int currPosition = 0;

			// Termination characters are stripped before the CR split, so the factor is kept as
			// the text up to any CR left after stripping.
			stringToParse = ParserHelper.stripStringFromTerminationCharacters(line);

			factor_ = ParserHelper.NextStringByToken(stringToParse,ref currPosition,"\r");

			
			retBool = true;
			return retBool;
		}



	}

/// <summary>
/// Not a BaseHeader, so these live in BaseMessage's separate generic list and carry no HeaderType.
/// </summary>
public class GenericHeader
	{
			string headerName_;
			string headerValue_;

		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public virtual bool Parse(string stringToParse)
		{			
			string stringToParse_ = null;
			bool retBool;
			
			string nextToken;

			int currPosition = 0;

			stringToParse_ = ParserHelper.stripStringFromTerminationCharacters(stringToParse);			
			nextToken = ":";
			// The name is the text before the first colon; the value is the rest up to a CR, not
			// trimmed.
			headerName_ = ParserHelper.NextStringByToken(stringToParse_,ref currPosition,nextToken);


			nextToken = "\r";
			headerValue_ = ParserHelper.NextStringByToken(stringToParse_,ref currPosition,nextToken);


			retBool = true;
			return retBool;
		}

		public override string ToString()
		{
			StringBuilder retString = null;			
			retString = new StringBuilder("");
			
			// No space is added after the colon because the value keeps the one it was parsed
			// with: "X-Foo: 1" is written back as "X-Foo: 1" plus the line end.
			retString.AppendFormat("{0}:{1}{2}",headerName_, headerValue_,ParserHelper.CarriageReturnLineFeed);

			return retString.ToString();
		}
		public string HeaderName
		{
			get 
			{ 
				string retString= headerName_; 
				return retString; 
			}
			set 
			{ 
				headerName_ = value; 
			}
		}
		public string HeaderValue
		{
			get 
			{ 
				string retString= headerValue_; 
				return retString; 
			}
			set 
			{ 
				headerValue_ = value; 
			}
		}
	}
}
