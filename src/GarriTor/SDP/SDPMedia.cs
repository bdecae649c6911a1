namespace GarriTor.SDP
{
    using System.Collections.Generic;
    using System.Text;
    using GarriTor.RTSP;

    /// <summary>
    /// One "m=" line with the lines that follow it up to the next "m=".
    /// </summary>
    public class SDPMedia
    {
        private readonly string media_;
        private readonly List<object> fields_ = new List<object>();

        /// <summary>
        /// Takes the text after "m=", e.g. "video 0 RTP/AVP 96".
        /// </summary>
        public SDPMedia(string media)
        {
            this.media_ = media;
        }

        /// <summary>
        /// The first word of the m= line: "video", "audio" and so on.
        /// </summary>
        public string MediaType
        {
            get { int loc = 0; return ParserHelper.NextStringByToken(this.media_, ref loc, " "); }
        }

        /// <summary>
        /// The lines of this block: field objects, and the text of the lines that have none.
        /// </summary>
        internal List<object> Fields => this.fields_;

        public SDPAttribute FindAttribute(string name)
        {
            return FindAttribute(this.fields_, name);
        }

        public override string ToString()
        {
            return string.Format("m={0}{1}{2}", this.media_, ParserHelper.CarriageReturnLineFeed,
                string.Concat(this.fields_));
        }

        /// <summary>
        /// The first a= line among the fields whose key is name, or null.
        /// </summary>
        internal static SDPAttribute FindAttribute(List<object> fields, string name)
        {
            foreach (object field in fields)
            {
                SDPAttribute attribute = field as SDPAttribute;
                if (attribute != null && attribute.KeyValue.Key == name)
                    return attribute;
            }
            return null;
        }
    }
}
