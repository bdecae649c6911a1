namespace GarriTor.SDP
{
    using System.Collections.Generic;
    using GarriTor.RTSP;

    /// <summary>
    /// A session description: the session-level lines, then one SDPMedia per "m=" line. The a, b,
    /// c, e and i lines are parsed into their field classes; the other lines are kept as text.
    /// </summary>
    public class SDPMessage
    {
        private readonly List<object> fields_ = new List<object>();
        private readonly List<SDPMedia> mediaList_ = new List<SDPMedia>();

        public bool Parse(string stringToParse)
        {
            this.fields_.Clear();
            this.mediaList_.Clear();
            List<object> fields = this.fields_;
            int loc = 0;

            while (loc < stringToParse.Length)
            {
                string line = ParserHelper.stripStringFromTerminationCharacters(
                    ParserHelper.NextStringByToken(stringToParse, ref loc, ParserHelper.LineFeed));
                if (line.Length == 0)
                    continue;
                // Every line is "x=text", with a one-letter type.
                if (line.Length < 2 || line[1] != '=')
                    return false;

                string text = line.Substring(2);
                if (line[0] == 'm')
                {
                    // The lines up to the next m= belong to this media block.
                    SDPMedia media = new SDPMedia(text);
                    this.mediaList_.Add(media);
                    fields = media.Fields;
                    continue;
                }

                BaseField field = CreateField(line[0]);
                if (field == null)
                {
                    fields.Add(line + ParserHelper.CarriageReturnLineFeed);
                    continue;
                }
                if (!field.Parse(text))
                    return false;
                fields.Add(field);
            }
            return true;
        }

        public override string ToString()
        {
            return string.Concat(this.fields_) + string.Concat(this.mediaList_);
        }

        /// <summary>
        /// The first session-level a= line whose key is name, or null.
        /// </summary>
        public SDPAttribute FindAttribute(string name)
        {
            return SDPMedia.FindAttribute(this.fields_, name);
        }

        /// <summary>
        /// The first m= block of the given media type ("video", "audio"), or null.
        /// </summary>
        public SDPMedia FindMedia(string type)
        {
            foreach (SDPMedia media in this.mediaList_)
            {
                if (media.MediaType == type)
                    return media;
            }
            return null;
        }

        private static BaseField CreateField(char type)
        {
            switch (type)
            {
                case 'a': return new SDPAttribute();
                case 'b': return new SDPBandwidth();
                case 'c': return new SDPConnection();
                case 'e': return new SDPEmail();
                case 'i': return new SDPInfo();
                default: return null;
            }
        }
    }
}
