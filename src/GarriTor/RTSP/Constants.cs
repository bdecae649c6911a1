namespace GarriTor.RTSP
{
	/// 
	/// Summary description for Constants.
	/// 
	public class Constants
	{
		/// <summary>
		/// Version token written into request and status lines.
		/// </summary>
		public static string RTSPVersion
		{
			get
			{
				return "RTSP/1.0";
			}
		}

	}
}
