/*
 * RTSP header classes that each read one header value from text and write it back as a line ending
 * in CRLF. BaseHeader holds the header type, which each subclass constructor sets, and each
 * subclass implements Parse and overrides ToString using ParserHelper. Accept and Allow keep the
 * text up to the first carriage return as their content. WwwAuth splits an authentication
 * challenge into scheme, realm and nonce, and rebuilds it in Basic or Digest form.
 */
namespace GarriTor.RTSP
{
	using System;

	/// 
	/// Summary description for Header.
	/// 
	public abstract class BaseHeader
	{
		private HeaderTypes headerType_;
		public abstract bool Parse(String line);

		public override String ToString()
		{
			// A subclass that does not override ToString writes nothing for its header.
			return "";
		}
        
		public HeaderTypes HeaderType
		{
			get
			{
				return this.headerType_;
			}
			set
			{
				headerType_ = value;
			}
		}
	}
	/// 
	/// Summary description for Accept.
	/// 
	public class Accept : BaseHeader
	{
		private String content;

		public Accept()
		{
			HeaderType = HeaderTypes.ACCEPT;
			// A DESCRIBE asks for a session description.
			content = "application/sdp";
		}

		public override String ToString()
		{
			return String.Format("Accept: {0}{1}",this.content, ParserHelper.CarriageReturnLineFeed);
		}  
        
		public override bool Parse(String line)
		{
			int offset=0;

			// Keeps everything up to the first carriage return, or the whole line if there is
			// none; this parse never reports failure.
			this.Content = ParserHelper.NextStringByToken(line, ref offset,ParserHelper.CarriageReturn);
			return true;
		}
        
        
		#region Properties
		public String Content 
		{
			get 
			{
				return this.content;
			}
			set 
			{
				this.content = value;
			}
		}
		#endregion
	}
	/// 
	/// Summary description for Allow.
	/// 
	public class Allow : BaseHeader
	{
		private String content;

		public Allow()
		{
			HeaderType = HeaderTypes.ALLOW;
		}

		public override String ToString()
		{
			return String.Format("Allow: {0}{1}",this.content, ParserHelper.CarriageReturnLineFeed);
		}
        
		public override bool Parse(String line)
		{
			int offset=0;
			// Same rule as Accept: text up to the first carriage return, or all of it.
			this.content = ParserHelper.NextStringByToken(line,ref offset,ParserHelper.CarriageReturn);
			return true;
		}
        
        
		#region Properties
		public String Content 
		{
			get 
			{
				return this.content;
			}
			set 
			{
				this.content = value;
			}
		}
		#endregion
	}

	public class WwwAuth : BaseHeader {
		private AuthenticationTypes AuthType_;
		private String realm_;
		private String nonce_;

		public WwwAuth()
		{
			HeaderType = HeaderTypes.WWWAUTH;
		}

		public override String ToString() {
			System.Text.StringBuilder sb = null;
			
			sb = new System.Text.StringBuilder("WWW-Authenticate: ");
			// Any type other than BASIC, including UNKNOWN, is written in Digest form with both
			// realm and nonce.
			if(AuthType_ == AuthenticationTypes.BASIC) {
				sb.AppendFormat("Basic realm={0}{1}", ParserHelper.Quote(realm_),ParserHelper.CarriageReturnLineFeed);
			}
			else {
				sb.AppendFormat("Digest realm={0}, nonce={1}{2}",ParserHelper.Quote(realm_),ParserHelper.Quote(nonce_),ParserHelper.CarriageReturnLineFeed);
			}
			return sb.ToString();
		}
           
		// WWW-Authenticate: Basic realm=""
		// WWW-Authenticate: Digest nonce="ff60f57a1174639e2ff6090def257fa8"
		// WWW-Authenticate: Digest realm="",domain="",nonc="",opaque="",stale="",algorithm=""
		public override bool Parse(String line)
		{
			// Cuts at the first CR or LF and trims, so that the first space-separated word is the
			// scheme name.
			line = ParserHelper.stripStringFromTerminationCharacters(line);
			line = line.Trim();

			int offset=0;

			// For "Digest realm="r", nonce="n"" this gives "Digest"; the scheme is compared
			// without regard to case.
			String authtype = ParserHelper.NextStringByToken(line,ref offset," ");
			if(authtype.ToUpper() == "BASIC") AuthType_ = AuthenticationTypes.BASIC;
			else if(authtype.ToUpper() == "DIGEST") AuthType_ = AuthenticationTypes.DIGEST;
			else 
			{
				AuthType_ = AuthenticationTypes.UNKNOWN;
				return false;
			}

			// FindKeyValue searches from the offset, so the offset is reset to look through the
			// whole line again.
			offset=0;
			// The value runs to the next comma: "realm="r", ..." yields the quoted "r", and the
			// quotes are trimmed next.
			this.realm_ = ParserHelper.FindKeyValue(line, ref offset, "realm", ",");
			if(this.realm_ == null) return false;
			this.realm_ = ParserHelper.TrimBy(this.realm_, "\"");
			// A Basic challenge carries no nonce, so parsing ends once the realm is read.
			if(authtype.ToUpper() == "BASIC") return true;

			offset=0;
			// The nonce value runs to the next comma or to the end of the stripped line.
			this.nonce_ = ParserHelper.FindKeyValue(line, ref offset, "nonce", ",");
			if(this.nonce_ == null) return false;
			this.nonce_ = ParserHelper.TrimBy(this.nonce_, "\"");

			return true;
		}

		#region Properties
		public AuthenticationTypes AuthenticationType
		{
			get 
			{
				return this.AuthType_;
			}
			set 
			{
				this.AuthType_ = value;
			}
		}
		public String Realm
		{
			get 
			{
				return this.realm_;
			}
			set 
			{
				this.realm_ = value;
			}
		}

		public String Nonce
		{
			get 
			{
				return this.nonce_;
			}
			set 
			{
				this.nonce_ = value;
			}
		}

		#endregion
	}
}
