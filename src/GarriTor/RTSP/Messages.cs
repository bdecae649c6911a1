/*
 * Turns RTSP message text into request or response objects and writes them back out as text.
 * RTSPMessage.Parse reads the first token: "RTSP/1.0" makes the text a response, and a method name
 * picks a request subclass, which is created by reflection. The chosen object then parses the
 * whole original text. RTSPRequest and RTSPResponse use base-class helpers to split the text into
 * lines: the first line is the start line, later lines become headers, and any body is parsed as
 * SDP. ToString writes the same parts back in order, and DeepCopy copies a message by writing it
 * to text and parsing that text again.
 */
using System;
using GarriTor.SDP;

namespace GarriTor.RTSP
{
	#region Location header
	public class Location: BaseHeader
	{
		#region Private members
		URL url_;
		#endregion

		public Location()
		{
			HeaderType = HeaderTypes.LOCATION;
		}

		#region Public methods

		/// <summary>
		/// Url must be set before this is called, or the url_.ToString() call throws.
		/// </summary>
		public override string ToString()
		{
			return String.Format("Location: {0}{1}", url_.ToString(),
				ParserHelper.CarriageReturnLineFeed);
		}

		/// <summary>
		/// Reads the text up to the first "\r" and parses it as a URL. The method returns true even
		/// when that parse fails, and in that case Url is left null.
		/// </summary>
		public override bool Parse(string line)
		{
			bool isOk = false;
			string payload = null;
			
			int newIndex=0;
			string stopString = "\r";
			payload = ParserHelper.NextStringByToken(line,ref newIndex,stopString);

			url_ = new URL();
			isOk = url_.Parse(payload);
			if (!isOk)
				url_=null;
			return true;
		}
		#endregion
		#region public properties

		public URL Url
		{
			get
			{
				return url_;
			}
			set
			{
				url_=value;
			}
		}
		#endregion
	}
	#endregion
	#region RTSPRequest
	/// <summary>
	/// Holds the request line, the parsed headers and an optional SDP body. MethodType is set by
	/// the subclass constructor and is never read from the text.
	/// </summary>
	public class RTSPRequest: BaseMessage
	{
		#region private members
		MethodTypes		methodType_;
		RequestHeader	requestLine_;
		SDPMessage		sdp_;
		#endregion

		public RTSPRequest(): base()
		{
			MessageType = MessageTypes.REQUEST;
			sdp_ = null;
		}

		public override bool Parse(String stringToparse)
		{
            bool retValue=true,reqLineParse;
			int i;
			int count;
			string str=null;
			RequestHeader reqLine=null;
			string reqLineString=null;
			BaseHeader header=null;

			// The base class splits the text into header strings. Index 0 is the request line and
			// the rest are header lines.
			ParseHeaderStringList(stringToparse);
            count = base.StringHeaderCount;
			// An empty input has no request line, so parsing stops with false.
			if (count == 0)
				return false;

            str = base.get_StringHeaders(0);
			reqLine = new RequestHeader();
			reqLineParse = reqLine.Parse(str);
			if (reqLineParse == true)
			{
				requestLine_ = reqLine;
			}
			else
			{
				// Clears any earlier request line so that a failed parse does not leave a stale
				// one behind.
				requestLine_ = null;
				return false;
			}
			
			for(i=1;i<count;++i)
			{
                reqLineString = base.get_StringHeaders(i);
				// Lines that do not parse into a header come back null and are skipped without
				// failing the whole request.
				header = ParseHeader(reqLineString);
				if (header == null)
				{
					continue;
				}
				AddBaseHeader(header);
			}

			// The SDP parse result becomes the return value, so a bad body fails the request even
			// when every header parsed.
			if (hasContent)
			{
                sdp_ = new SDPMessage();
				retValue = sdp_.Parse(Content);
			}
			return retValue;
		}

		public override String ToString()
		{
			System.Text.StringBuilder str = null;
            int paramIndex;
			int i;
			string retString;
            int hdrCount;
            int cHeaderCount;
            // The request line must be set. Without it, calling ToString on reqLine throws before
            // anything is written.
            RequestHeader reqLine = requestLine_;

			str = new System.Text.StringBuilder("");
			str.AppendFormat("{0}",reqLine.ToString());

			// The output order is request line, typed headers, generic headers, one blank CRLF
			// line, then the body.
			hdrCount = base.HeaderCount;
			for(i=0;i<hdrCount;++i)
				str.AppendFormat("{0}",base.get_Headers(i));

			cHeaderCount = base.GenericHeaderCount;
			for(paramIndex=0;paramIndex<cHeaderCount;++paramIndex)
				str.AppendFormat("{0}",base[paramIndex]);

			str.AppendFormat("{0}",ParserHelper.CarriageReturnLineFeed);
			// The body is written only when the base reports content and an SDP object is present.
			if (hasContent && sdp_ != null)
			{
				str.AppendFormat("{0}",sdp_.ToString());
			}
            retString = str.ToString();
            return retString;
		}

		#region public methods
		#region public properties
		public	MethodTypes MethodType
		{
			get
			{
				return methodType_;
			}
			set
			{
				methodType_=value;
			}
		}

		public RequestHeader RequestLine
		{
			get
			{
				return requestLine_;
			}
			set
			{
				requestLine_=value;
			}
		}

		public SDPMessage Sdp
		{
			get
			{
				return sdp_;
			}
			set
			{
				sdp_=value;
			}
		}
		#endregion

		#endregion

	}
	#endregion
	#region RTSPDescribe
	/// <summary>
	/// Each request subclass has two constructors. The URL constructor fills a full "RTSP/1.0"
	/// request line, and the parameterless one sets only MethodType.
	/// </summary>
	public class RTSPDescribe: RTSPRequest
	{
		public RTSPDescribe(URL url): base()
		{
			MethodType = MethodTypes.DESCRIBE;
			RequestLine = new RequestHeader();
			RequestLine.RequestURL = url;
			RequestLine.Version = "RTSP/1.0";
			RequestLine.MethodName = "DESCRIBE";
		}

		/// <summary>
		/// RTSPMessage.Parse creates the object through this constructor, and Parse later fills
		/// RequestLine from the text.
		/// </summary>
		public RTSPDescribe():base()
		{
			MethodType = MethodTypes.DESCRIBE;
		}
	}
	#endregion
	#region RTSPAnnounce
	public class RTSPAnnounce: RTSPRequest
	{
		public RTSPAnnounce(URL url):base()
		{
			MethodType = MethodTypes.ANNOUNCE;
			RequestLine = new RequestHeader();
			RequestLine.RequestURL = url;
			RequestLine.Version = "RTSP/1.0";
			RequestLine.MethodName = "ANNOUNCE";
		}

		public RTSPAnnounce():base()
		{
			MethodType = MethodTypes.ANNOUNCE;
		}
	}
	#endregion
	#region RTSPOptions
	public class RTSPOptions: RTSPRequest
	{
		public RTSPOptions(URL url):base()
		{
			MethodType = MethodTypes.OPTIONS;
			RequestLine = new RequestHeader();
			RequestLine.RequestURL = url;
			RequestLine.Version = "RTSP/1.0";
			RequestLine.MethodName = "OPTIONS";
		}

		public RTSPOptions():base()
		{
			MethodType = MethodTypes.OPTIONS;
		}
	}
	#endregion
	#region RTSPPlay
	public class RTSPPlay: RTSPRequest
	{
		public RTSPPlay(URL url):base()
		{
			MethodType = MethodTypes.PLAY;
			RequestLine = new RequestHeader();
			RequestLine.RequestURL = url;
			RequestLine.Version = "RTSP/1.0";
			RequestLine.MethodName = "PLAY";
		}

		public RTSPPlay():base()
		{
			MethodType = MethodTypes.PLAY;
		}

	}
	#endregion
	#region RTSPRecord
	public class RTSPRecord: RTSPRequest
	{
		public RTSPRecord(URL url):base()
		{
			MethodType = MethodTypes.RECORD;
			RequestLine = new RequestHeader();
			RequestLine.RequestURL = url;
			RequestLine.Version = "RTSP/1.0";
			RequestLine.MethodName = "RECORD";
		}

		public RTSPRecord():base()
		{
			MethodType = MethodTypes.RECORD;
		}

	}
	#endregion
	#region RTSPTeardown
	public class RTSPTeardown: RTSPRequest
	{
		public RTSPTeardown(URL url):base()
		{
			MethodType = MethodTypes.TEARDOWN;
			RequestLine = new RequestHeader();
			RequestLine.RequestURL = url;
			RequestLine.Version = "RTSP/1.0";
			RequestLine.MethodName = "TEARDOWN";
		}

		public RTSPTeardown():base()
		{
			MethodType = MethodTypes.TEARDOWN;
		}

	}
	#endregion
	#region RTSPSetup
	public class RTSPSetup: RTSPRequest
	{
		public RTSPSetup(URL url):base()
		{
			MethodType = MethodTypes.SETUP;
			RequestLine = new RequestHeader();
			RequestLine.RequestURL = url;
			RequestLine.Version = "RTSP/1.0";
			RequestLine.MethodName = "SETUP";
		}

		public RTSPSetup():base()
		{
			MethodType = MethodTypes.SETUP;
		}
	}
	#endregion
	#region RTSPResponse
	/// <summary>
	/// Mirrors RTSPRequest but with a status line. Its Sdp setter also keeps the Content-Length and
	/// Content-Type headers in step with the body.
	/// </summary>
	public class RTSPResponse: BaseMessage
	{
		#region Private members
		ResponseHeader responseLine_;
		SDPMessage		sdp_;
		#endregion
		public RTSPResponse(): base()
		{
			MessageType = MessageTypes.RESPONSE;
		}

		public override bool Parse(String stringToparse)
		{
            bool retValue=true,resLineParse;
			int i;
			int count=0;
			string str=null;
			ResponseHeader resLine=null;
			string resLineString=null;
			BaseHeader header=null;

			ParseHeaderStringList(stringToparse);

            count = base.StringHeaderCount;
			if (count == 0)
				return false;

            str = base.get_StringHeaders(0);
			resLine = new ResponseHeader();
			resLineParse = resLine.Parse(str);
			// Unlike the request parser, a failed status line returns without clearing any earlier
			// responseLine_.
			if (resLineParse == false)
				return false;
			responseLine_ = resLine;
			
			for(i=1;i<count;++i)
			{
                resLineString = base.get_StringHeaders(i);
				header = ParseHeader(resLineString);
				if(header == null)
				{
					continue;
				}
				AddBaseHeader(header);
			}

			if (hasContent)
			{
				// The body is assigned through the Sdp property, so the setter's header work runs
				// on the fresh object before Content is parsed into it. Because the parsed headers
				// are already added, the setter adds headers only if the text had no
				// Content-Length.
				Sdp = new SDPMessage();
				retValue = sdp_.Parse(Content);
			}
			return retValue;
		}

		public override String ToString()
		{
			int noOfParams;
            int hdrCount;
            int i,cHeaderCount;
			string retString;
			BaseHeader hdr=null;
            System.Text.StringBuilder str=null;
			// The response line must be set, or ToString throws here.
			ResponseHeader resLine = responseLine_;

			str = new System.Text.StringBuilder("");
			str.AppendFormat("{0}",resLine.ToString());

			hdrCount = HeaderCount;
			for(i=0;i<hdrCount;++i)
			{
				hdr = get_Headers(i);
				str.AppendFormat("{0}",hdr.ToString());
			}

			cHeaderCount = base.GenericHeaderCount;
			for(noOfParams= 0;noOfParams < cHeaderCount ;++noOfParams)
				str.AppendFormat("{0}",base[noOfParams]);

			str.AppendFormat("{0}",ParserHelper.CarriageReturnLineFeed);
			if(hasContent && sdp_ != null)
			{
				str.AppendFormat("{0}",sdp_.ToString());
			}
            retString = str.ToString();
            return retString;
		}
		#region Public properties
		public ResponseHeader ResponseLine
		{
			get
			{
				return responseLine_;
			}
			set
			{
				responseLine_=value;
			}
		}

		public SDPMessage Sdp
		{
			get
			{
				return sdp_;
			}
			// If a non-null SDP is set and there is no Content-Length, a Content-Length equal to
			// the SDP text length is added. For example, 120 characters gives a length of 120.
			// Content-Type "application/sdp" is added only in that same case, and only if none
			// exists. An existing Content-Length is left unchanged. Setting null deletes both
			// headers.
			set
			{
				sdp_=value;
				string str=null;
				ContentLength contentLength=null;
				ContentType contentType=null;
			
				if (FindHeader(HeaderTypes.CONTENT_LENGTH) ==  null
					&& sdp_ != null)
				{
					str=sdp_.ToString();
					contentLength = new ContentLength();
					contentLength.Length=str.Length;
					AddBaseHeader(contentLength);
					if (FindHeader(HeaderTypes.CONTENT_TYPE) == null)
					{
						contentType = new ContentType();
						contentType.Content="application/sdp";
						AddBaseHeader(contentType);
					}

				}
				
				if(sdp_ == null)
				{
					DeleteHeader(HeaderTypes.CONTENT_LENGTH);
					DeleteHeader(HeaderTypes.CONTENT_TYPE);
				}
			}
		}
		
		#endregion
	}
	#endregion
	#region RTSPMessage
	/// <summary>
	/// Wraps one request or one response, and messageType_ says which one ToString uses.
	/// </summary>
	public class RTSPMessage
	{
		#region Private members
		MessageTypes messageType_;
		RTSPRequest	 request_;
		RTSPResponse response_;
		#endregion
		#region public methods
		/// <summary>
		/// The attribute makes interop callers receive the bool as a single byte.
		/// </summary>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public bool Parse(String stringToParse)
		{
            bool ret;
			Type type;
			string stringtoken=null,payload=null;
			string version;

			// The stripped and trimmed text is used only to find the first token. The chosen
			// parser gets the original stringToParse.
			payload = ParserHelper
				.stripStringFromTerminationCharacters(stringToParse)
				.Trim();
            Object reqObject;
            RTSPRequest reqParser;
            RTSPResponse resParser;
            int index = 0;

            stringtoken = ParserHelper.NextStringByToken(payload, ref index, " ");
            version = "RTSP/1.0";
	        // The comparison is exact. A line that starts with any other version text goes down
	        // the request path, where GetMethodType returns null and parsing returns false.
	        if (stringtoken == version) 
            {
                messageType_ = MessageTypes.RESPONSE;
	            resParser = new RTSPResponse();
	            response_ = resParser;
                ret = response_.Parse(stringToParse);
            } 
            else 
            {
	            messageType_ = MessageTypes.REQUEST;
	            type = GetMethodType(stringtoken);
	            if (type == null)
		            return false;
                // Activator.CreateInstance needs the public parameterless constructor that each
                // request subclass declares.
                reqObject = Activator.CreateInstance(type);
	            reqParser = (RTSPRequest)reqObject;

	            request_ = reqParser;
                ret = request_.Parse(stringToParse);
	        }
            return ret;
		}

		public override String ToString()
		{
            // Returns an empty string when the object for the current message type is null or the
            // type is not recognized.
            switch (messageType_)
            {
                case MessageTypes.REQUEST:
                    if (request_ != null)
                        return request_.ToString();
                    else
                        return "";
                case MessageTypes.RESPONSE:
                    if (response_ != null)
                        return response_.ToString();
                    else
                        return "";
                default:
                    return "";
            }
		}

		/// <summary>
		/// Copies by writing to text and parsing again, so only what ToString writes carries over.
		/// It returns null when the new text does not parse back.
		/// </summary>
		public virtual RTSPMessage DeepCopy()
		{
			RTSPMessage rtspMessageNew=null;
			rtspMessageNew = new RTSPMessage();
            bool ret = rtspMessageNew.Parse(ToString());
            if (ret == true)
                return rtspMessageNew;
            else
                return null;
		}
		#endregion
		#region Public properties
		
		public MessageTypes MessageType
		{
			get
			{
				return messageType_;
			}
			set
			{
				messageType_=value;
			}
		}

		public RTSPRequest Request
		{
			get
			{
				return request_;
			}
			set
			{
				request_=value;
			}
		}

		public RTSPResponse Response
		{
			get
			{
				return response_;
			}
			set
			{
				response_=value;
			}
		}
		#endregion

		#region helper methods

		/// <summary>
		/// Matches the seven method names exactly and with case, so "play" returns null.
		/// </summary>
		Type GetMethodType(string name)
		{
            Type ret;
	        if (name == "OPTIONS")
            {
		        ret = typeof(RTSPOptions);
		    } 
            else if (name == "PLAY")
            {
		        ret = typeof(RTSPPlay);
		    } 
            else if (name == "RECORD")
            {
		        ret = typeof(RTSPRecord);
		    } 
            else if (name == "DESCRIBE")
            {
		        ret = typeof(RTSPDescribe);
		    } 
            else if (name == "ANNOUNCE")
            {
		        ret = typeof(RTSPAnnounce);
		    } 
            else if (name == "TEARDOWN")
            {
		        ret = typeof(RTSPTeardown);
		    } 
            else if (name == "SETUP")
            {
		        ret = typeof(RTSPSetup);
		    } 
            else 
            {
		        ret = null;
		    }
            return ret;
		}
		#endregion
	}
	#endregion
	#region TrackInfo
	/// <summary>
	/// Groups a track id with its SDP media entry and the aggregate URL. It only stores these
	/// values and has no logic of its own.
	/// </summary>
	public class TrackInfo
	{
		#region Private members

        string trackId_;
        SDPMedia SDPMediaA_;
        URL AggreateURL_;
		#endregion

		#region Public members
		public string trackID
		{
			get
			{
				return trackId_;
			}
			set
			{
				trackId_=value;
			}
		}

		public SDPMedia mediaAttribute
		{
			get
			{
				return SDPMediaA_;
			}
			set
			{
				SDPMediaA_=value;
			}
		}

		public URL aggreateURL
		{
			get
			{
				return AggreateURL_;
			}
			set
			{
				AggreateURL_=value;
			}
		}
		#endregion
	}

	#endregion
}
