/*
 * Static string helpers for RTSP header text: tokenizing driven by a cursor, key=value lookup,
 * trimming of line endings, line-ending constants, quoting, Base64 and MD5. NextStringByToken
 * moves a caller-owned ref offset past each delimiter, so repeated calls walk a string piece by
 * piece. FindKeyValue locates "key=" and then passes the work to NextStringByToken to read the
 * value. The header classes use these helpers both to parse lines and to build them.
 */
using System;
using System.Text;

namespace GarriTor.RTSP
{
    /// 
    /// Summary description for ParserHelper.
    /// 
    public class ParserHelper
    {
        /// <summary>
        /// Returns the text from offset up to the next token and sets offset one past the start of
        /// that match. For "a,b" with ",", the calls give "a" (offset 2), then "b" (offset 3), then
        /// "".
        /// </summary>
        public static string NextStringByToken(string stringToSearch, ref int offset, string token)
        {
			if(stringToSearch == null) return null;
			if(stringToSearch.Length == 0) return "";
			// An offset already at or past the end yields "" and the offset is left unchanged.
			if(offset >= stringToSearch.Length) return "";
			string result = null; 
			string leftover=null;

			int index = stringToSearch.IndexOf(token, offset);
			if(index == -1)
			{
				leftover = stringToSearch.Substring(offset, stringToSearch.Length-offset);
				offset = stringToSearch.Length;
				return leftover;
			}

			result = stringToSearch.Substring(offset, index-offset);
			offset = index + 1;
			return result;
        }

		/// <summary>
		/// Searches from the start, with ';' as the value terminator.
		/// </summary>
		public static string FindKeyValue(string stringToSearch, string key)
		{
			int offset = 0;
			return FindKeyValue(stringToSearch, ref offset, key, ";");
		}


		public static string FindKeyValue(string stringToSearch,ref int offset, string key)
		{
			return FindKeyValue(stringToSearch, ref offset, key, ";");
		}

		/// <summary>
		/// Returns "" when the key is absent, ends the string, or is not followed directly by '='.
		/// For "a;port=8;x" with key "port", the key is found at 2, '=' at 6, and the value "8" is
		/// returned. The match is by substring, so "port" also matches inside "client_port".
		/// </summary>
		public static string FindKeyValue(string stringToSearch,ref int offset, string key, string terminatedBy)
		{

			if(stringToSearch == null) return "";
			if(stringToSearch.Length == 0) return "";

			int index = stringToSearch.IndexOf(key,offset);
			// This bound keeps the following read of the '=' character within the string.
			if(index == -1 || index+key.Length >= stringToSearch.Length) return "";
			
			offset = index + key.Length;
			if(stringToSearch[offset] != '=') return "";
			
			offset++;
			return ParserHelper.NextStringByToken(stringToSearch, ref offset, terminatedBy );
		}

		#region static stuff
		public static string stripStringFromTerminationCharacters(string stringToStrip)
		{
			string lf= "\n";
			string cr = "\r";

			int crIndex = stringToStrip.IndexOf(cr);
			int lfIndex = stringToStrip.IndexOf(lf);
			// When both CR and LF are present, the earlier one is taken; when only one is present,
			// Max picks it, and it stays -1 when neither is. For "ab\r\n" the cut is at 2, giving
			// "ab".
			int index = (crIndex == -1 || lfIndex == -1) ? System.Math.Max(crIndex, lfIndex) : System.Math.Min(crIndex, lfIndex);
			if(index == -1) return stringToStrip;
			return stringToStrip.Substring(0, index);
		}

		public static string CarriageReturnLineFeed
		{
			get
			{
				string lf = "\n";
				return "\r"+lf;
			}
		}
		public static char CarriageReturnChar
		{
			get
			{
				char cr = '\r';
				return cr;
			}
		}

		public static string CarriageReturn
		{
			get
			{
				return "\r";
			}
		}

		public static string LineFeed
		{
			get
			{
				return "\n";
			}
		}

		public static bool isCarriageReturnLineFeed(char token)
		{
			// True only for LF.
			return token == '\n';
		}

		public static string TrimBy(string inputString, string tokens)
		{
			// Removes any of the characters in tokens from both ends, not the token as a whole
			// string.
			return inputString.Trim(tokens.ToCharArray());
		}

		public static string Quote(string inputString)
		{
			return "\""+inputString+"\"";
		}

		public static string EncodeTo64(string toEncode)
		{
			byte[] toEncodeAsBytes = null;
			string returnString = null;

			// Characters outside ASCII are encoded as '?' before the Base64 step.
			toEncodeAsBytes = System.Text.Encoding.ASCII.GetBytes(toEncode);
			returnString = System.Convert.ToBase64String(toEncodeAsBytes);
			return returnString;
		}
		public static string DecodeFrom64(string encodedData)
		{
			byte[] asciiEncoded = null;
			string returnString = null;

			asciiEncoded = System.Convert.FromBase64String(encodedData);
			returnString = System.Text.Encoding.ASCII.GetString(asciiEncoded);
			return returnString;
		}

		public static string ToMD5(string str)
		{
			System.Security.Cryptography.MD5 md5 = null;
			byte[] result = null;

			System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
			md5 = System.Security.Cryptography.MD5.Create();
			// Hashes the system default encoding of str, not ASCII.
			result = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(str));

			// Each raw digest byte becomes the character of the same value, so bytes above 127
			// are kept.
			return System.Text.Encoding.Latin1.GetString(result);
		}
		public static string ToMD5Hex(string str)
		{
			System.Security.Cryptography.MD5 md5 = null;
			byte[] result = null;
			
			md5 = System.Security.Cryptography.MD5.Create();
			result = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(str));

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for (int i = 0; i < result.Length; i++)
			{
				// "x2" gives two lowercase hex digits per byte, so the 16-byte digest becomes 32
				// characters.
				sb.Append(result[i].ToString("x2"));
			}
			return sb.ToString();

		}
		#endregion
    }
}
