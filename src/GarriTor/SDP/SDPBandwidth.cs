/*
 * Reads and writes a bandwidth line of a session description. Parse splits the line into a
 * modifier and a value, and ToString writes them back as "b=modifier:value" followed by
 * ParserHelper's line terminator. Both fields can also be set through the properties.
 */
namespace GarriTor.SDP
{
    using System;
    using System.Text;
    using GarriTor.RTSP;

    public class SDPBandwidth : BaseField, IDisposable
    {
        private string modifier_;
        private string value_;

        /// <summary>
        /// Always returns true without validation. The modifier is read up to ':' and the value up
        /// to a space, with the second read continuing from loc where the first stopped.
        /// </summary>
        public override bool Parse(string stringToParse)
        {
            string strToParse = null;
            strToParse = ParserHelper.stripStringFromTerminationCharacters(stringToParse);

            int loc = 0;

            this.modifier_ = ParserHelper.NextStringByToken(strToParse,
                ref loc, ":");

            this.value_ = ParserHelper.NextStringByToken(strToParse,
                ref loc, " ");


            return true;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = null;
            stringBuilder = new StringBuilder("");

            stringBuilder.AppendFormat("b={0}:{1}{2}", modifier_, value_,
                ParserHelper.CarriageReturnLineFeed);
            return stringBuilder.ToString();
        }


        public string Modifier
        {
            get { return this.modifier_; }
            set { this.modifier_ = value; }
        }

        public string Value
        {
            get { return this.value_; }
            set { this.value_ = value; }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
