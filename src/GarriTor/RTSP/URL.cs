using System.Text;

namespace GarriTor.RTSP
{
	/// 
	/// Summary description for URL.
	/// 
	public partial class URL
	{
		private string uriScheme_;
		private string address_;
		private int port_;
		private string path_;
		/// <summary>
		/// If Parse fails, this constructor leaves the fields at their type defaults (null strings,
		/// port 0), not the rtsp/554 defaults.
		/// </summary>
		public URL(string url)
		{
			this.Parse(url);
		}

		public URL()
		{
			uriScheme_ = "rtsp";
			port_ = 554;
			path_ = "";
			address_ = "";
		}
	
		public override string ToString()
		{
			StringBuilder sb=null;

			sb = new StringBuilder("");
			sb.AppendFormat("{0}://{1}",uriScheme_,address_);
			if(port_ != 0 && port_ != -1) {
				sb.AppendFormat(":{0}",port_);
			}

			sb.AppendFormat("{0}",path_);

			string retval = sb.ToString();
			return retval;
		}

		/// <summary>
		/// Reads "scheme://address[:port][/path]". A missing port is stored as -1, and the path
		/// keeps its leading '/'. False when there is no "://" or the port is not a number.
		/// </summary>
		public bool Parse(string url)
		{
			if(url == null) return false;
			int schemeEnd = url.IndexOf("://");
			if(schemeEnd <= 0) return false;

			string rest = url.Substring(schemeEnd + 3);
			int pathStart = rest.IndexOf('/');
			string host = pathStart == -1 ? rest : rest.Substring(0, pathStart);
			int port = -1;
			// For "h:8554" the port is 8554 and the host is "h". The fields are assigned only
			// after every check passes, so a failed parse leaves the object unchanged.
			int portStart = host.LastIndexOf(':');
			if(portStart != -1)
			{
				if(!int.TryParse(host.Substring(portStart + 1), out port)) return false;
				host = host.Substring(0, portStart);
			}

			uriScheme_ = url.Substring(0, schemeEnd);
			address_ = host;
			port_ = port;
			path_ = pathStart == -1 ? "" : rest.Substring(pathStart);
			return true;
		}

		public URL Clone()
		{
			URL tempClone = null;

			tempClone = new URL();
			tempClone.uriScheme_ = uriScheme_;
			tempClone.address_ = address_;
			tempClone.port_ = port_;
			tempClone.path_ = path_;
			return tempClone;
		}

		public string UriScheme { get {return uriScheme_;} set {uriScheme_ = value;}}
		public string Address { get {return address_;} set {address_ = value;}}
		public int Port { get {return port_;} set {port_ = value;}}
		public string Path { get {return path_;} set {path_ = value;}}

		/// <summary>
		/// Path "a" plus "b" gives "a/b", and "a/" plus "b" also gives "a/b". An empty path takes
		/// the element as is, with no leading slash added.
		/// </summary>
		public void AddPathElement(string element)
		{
			if(element.Length == 0) return;

			if(path_.Length == 0)
			{
				path_ = element;
				return;
			}

			if(path_[path_.Length-1] == '/')
			{
				path_ += element;
				return;
			}
			path_ += "/";
			path_ += element;
		}
	}
}
