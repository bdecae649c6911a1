/*
 * Keeps the headers of one RTSP message and turns raw header text into header objects.
 * ParseHeaderStringList cuts the text into header lines and sets aside any body. ParseHeader picks
 * a header class from the name before the colon, and it stores by itself only the headers it has
 * no class for, in the generic list. The order the code supports is therefore
 * ParseHeaderStringList, then ParseHeader on each stored line, then AddBaseHeader for each
 * non-null result. Three lists hold the shared state: raw lines, typed headers and generic
 * headers, each kept in arrival order and searched front to back.
 */
using System;
using System.Collections.Generic;
using System.Net;
using GarriTor.SDP;

#pragma warning disable 0693

namespace GarriTor.RTSP
{
	public abstract class BaseMessage : IDisposable
	{
		private MessageTypes messageType_;
		/// <summary>
		/// Set by ParseHeaderStringList when a body follows the blank line, or directly through
		/// hasContent.
		/// </summary>
		private bool contentInMessage_;
		private string content_;

		public BaseMessage()
		{

		}

		public MessageTypes MessageType
		{
			get 
			{ 
				MessageTypes retType; 
				retType= messageType_; 
				return retType; 
			}
			set 
			{ 
				messageType_ = value; 
			}
		}



		/// <summary>
		/// Splits the text at LF into raw header lines. An empty line or one starting with CR is the
		/// blank line that ends the headers; the rest becomes the body only when more than two
		/// characters remain after it.
		/// </summary>
		public void ParseHeaderStringList(string stringToParse)
		{
			int currPosition;
			string headerString = null;
			currPosition = 0;
			
			// headerStringList is never cleared here, so a second call appends to the lines of the
			// first.
			while (currPosition < stringToParse.Length)
			{
				string delim = "\n";
				headerString = ParserHelper.NextStringByToken(stringToParse, ref currPosition, delim);
				// An empty line comes from two LFs in a row with no CR between them.
				if (headerString.Length == 0 || headerString[0] == '\r')
				{
					// The body is taken only when at least three characters follow: with Length 40
					// and currPosition 37, 37 + 2 < 40 holds and the last three characters become
					// content_.
					if (currPosition + 2 < stringToParse.Length)
					{
						contentInMessage_ = true;
						content_ = stringToParse.Substring(currPosition);
						break;
					}
				}

				// When two or fewer characters follow a blank line, the loop does not stop there:
				// the blank line itself is added and splitting goes on.
				headerStringList.Add(headerString);
		
		
			}
			


		}

		/// <summary>
		/// MarshalAs U1 makes the bool cross an interop boundary as a single byte, like the other
		/// bool members of this class.
		/// </summary>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public abstract bool Parse(string stringToparse);

		/// <summary>
		/// Typed headers reach this list only through AddBaseHeader; ParseHeader returns them
		/// without adding them.
		/// </summary>
		readonly List<BaseHeader> headerList = new List<BaseHeader>();
		readonly List<string> headerStringList = new List<string>();
		readonly List<GenericHeader> genericHeaderList = new List<GenericHeader>();

		public int StringHeaderCount
		{
			get 
			{ 
				int retInt= headerStringList.Count; 
				return retInt; 
			}
		}
		public string get_StringHeaders(int index)
		{
			string retString= headerStringList[index]; 
			return retString; 
		}

		public int HeaderCount
		{
			get 
			{ 
				int retInt= headerList.Count; 
				return retInt; 
			}
		}
		public BaseHeader get_Headers(int index)
		{
			BaseHeader retStr= headerList[index]; 
			return retStr; 
		}
		
		
		public int GenericHeaderCount
		{
			get 
			{ 
				int retInt= genericHeaderList.Count; 
				return retInt; 
			}
		}

		[System.Runtime.CompilerServices.IndexerName("GenericHeaders")]
		public GenericHeader this[int index]
		{
			get 
			{ 
				GenericHeader retGH= genericHeaderList[index]; 
				return retGH; 
			}
			
		}

		
		public BaseHeader ParseHeader(string stringToParse)
		{
			string stringToParse_ = null;
			string headerName;
			BaseHeader retBH;
			GenericHeader retGH;
			Type headerClass;
			string nextToken;
			string stringtoparse1;

			headerClass = null;
			retGH = null;
			retBH = null;
			headerName = null;


			int currPosition = 0;


			stringToParse_ = ParserHelper.stripStringFromTerminationCharacters(stringToParse);

			// A null or empty line after stripping yields null, the same result as a failed parse.
			if (stringToParse_ == null)
				return null;

			if (stringToParse_.Length == 0)
				return null;	

			nextToken = ":";
			headerName = ParserHelper.NextStringByToken(stringToParse_,ref currPosition,nextToken);

			if(headerName.Length == 0)
				return null;

			// Upper-casing the name makes the lookup case-insensitive, so "cseq" and "CSeq" both
			// map to CSeq.
			headerClass = GetHeaderClassByName(headerName.ToUpper());
			
			if (headerClass == null)
			{
					// An unknown name is kept as a GenericHeader built from the unstripped input,
					// and null is returned, so a null result alone does not tell a kept generic
					// header from a failure.
					retGH = new GenericHeader();
					retGH.Parse(stringToParse);
					
					genericHeaderList.Add(retGH);
					return null;
			}

			// Every type returned by GetHeaderClassByName needs a public parameterless constructor
			// for Activator.CreateInstance to build it.
			retBH = (BaseHeader)Activator.CreateInstance(headerClass);

			// The typed parser gets only the text past the colon, trimmed, so it never sees the
			// header name.
			stringtoparse1 = stringToParse_.Substring(currPosition + 1);
			bool boolret = retBH.Parse(stringtoparse1.Trim());
			if(boolret == true)
				return retBH;
			else
				return null;
		}



		public BaseHeader FindHeader(HeaderTypes hType)
		{
			BaseHeader retBH = null;

			// Returns the first match, so with two headers of one type only the earlier one is
			// found.
			foreach (BaseHeader bh in headerList)
			{
				retBH = bh; 
				if (retBH.HeaderType == hType) 
				{
					return retBH; 
				}		
			}
			return null;
		}
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public bool DeleteHeader(HeaderTypes htype)
		{
			BaseHeader retBH = null;

			foreach (BaseHeader bh in headerList)
			{
				retBH = bh; 
				if (retBH.HeaderType == htype) 
				{
					// Returning straight after Remove stops the foreach from moving on over a list
					// it has just changed.
					headerList.Remove(retBH);
					return true; 
				}		
			}
			return false;
		}
		public void AddBaseHeader(BaseHeader bh)
		{
				headerList.Add(bh);
		}
		public void AddGenericHeader(GenericHeader gh)
		{
			genericHeaderList.Add(gh);
		}
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public bool DeleteGenericHeader(GenericHeader gh)
		{
			foreach (GenericHeader guh in genericHeaderList)
			{
			// GenericHeader does not override equality, so both this test and Remove compare
			// references.
			if (guh == gh)
			{
				genericHeaderList.Remove(gh);
				return true;
			}				
				
			}

			return false;
		}

		public CSeq GetCSeq()
		{
			foreach (BaseHeader bh in headerList)
			{
				if (bh.HeaderType == HeaderTypes.CSEQ)
				{
					// The cast requires every header reporting HeaderTypes.CSEQ to be a CSeq
					// instance.
					return (CSeq)bh;
				}
				
			}
			return null;
		}

		public bool hasContent
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get 
			{ 
				bool retBool= contentInMessage_; 
				return retBool; 
			}
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set 
			{ 
				contentInMessage_ = value; 
			}

		}
		protected string Content
		{
			get 
			{ 
				string retString; 
				retString = content_;
				return retString;
			}
			set 
			{ 
				content_ = value; 
			}

		}


		public override string ToString()
		{
			
			return "";
		}


		/// <summary>
		/// Names must match one of these upper-case strings exactly; anything else, including a
		/// name with trailing spaces, gives null and the generic path.
		/// </summary>
		private Type GetHeaderClassByName(String name)
		{
			   Type type;
				if (name == "CSEQ")
				{
					type = typeof(CSeq);
				}
				else if (name == "ACCEPT")
				{
					type = typeof(Accept);
				}
				else if (name == "PUBLIC")
				{
					type = typeof(PublicHeader);
				}
				else if (name == "SESSION")
				{
					type = typeof(Session);
				}
				else if (name == "TRANSPORT")
				{
					type = typeof(Transport);
				}
				else if (name == "RANGE")
				{
					type = typeof(Range);
				}
				else if (name == "USER-AGENT")
				{
					type = typeof(UserAgent);
				}
				else if (name == "SERVER")
				{
					type =  typeof(GarriTor.RTSP.Server);
				}
				else if (name == "CONTENT-LENGTH")
				{
					type =  typeof(ContentLength);
				}
				else if (name == "CONTENT-TYPE")
				{
					type =typeof(ContentType);
				}
				else if (name == "CONTENT-BASE")
				{
					type =  typeof(ContentBase);
				}
				else if (name == "DATE")
				{
					type = typeof(Date);
				}
				else if (name == "EXPIRES")
				{
					type =  typeof(Expires);
				}
				else if (name == "LAST-MODIFIED")
				{
					type =  typeof(LastModified);
				}
				else if (name == "CACHE-CONTROL")
				{
					type =  typeof(CacheControl);
				}
				else if (name == "ALLOW")
				{
					type =  typeof(Allow);
				}
				else if (name == "SPEED")
				{
					type =  typeof(Speed);
				}
				else if (name == "WWW-AUTHENTICATE")
				{
				type =  typeof(WwwAuth);
				}
				else if (name == "AUTHORIZATION")
				{
				type =  typeof(Authorization);
				}
				else
				{
				type =  null ;
				}

				return type; 
		}

	#region IDisposable Members
		/// <summary>
		/// An override point for subclasses; Dispose() calls it with true and then suppresses
		/// finalisation.
		/// </summary>
		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion IDisposable Members

	}
}
