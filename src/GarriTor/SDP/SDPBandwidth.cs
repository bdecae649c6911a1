namespace GarriTor.SDP
{
    using System;
    using System.Text;
    using GarriTor.RTSP;

    /// <summary>
    /// One "b=" line: a modifier and a value, both kept as plain text with no numeric check.
    /// </summary>
    public class SDPBandwidth : BaseField, IDisposable
    {
        private string modifier_;
        private string value_;

        public override bool Parse(string stringToParse)
        {
            string strToParse = null;
            strToParse = ParserHelper.stripStringFromTerminationCharacters(stringToParse);

            int loc = 0;

            string modifierTmp = ParserHelper.NextStringByToken(strToParse,
                ref loc, ":");
            this.modifier_ = modifierTmp;

            // The value ends at the first space and anything after it is dropped. Parse always
            // returns true.
            string valueTmp = ParserHelper.NextStringByToken(strToParse,
                ref loc, " ");
            this.value_ = valueTmp;


            return true;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = null;
            stringBuilder = new StringBuilder("");

            string valueTmp = value_;
            string modifierTmp = modifier_;

            // Example: Modifier "AS" and Value "128" give "b=AS:128\r\n". A null field prints as
            // empty.
            stringBuilder.AppendFormat("b={0}:{1}{2}", modifierTmp, valueTmp,
                ParserHelper.CarriageReturnLineFeed);
            return stringBuilder.ToString();
        }


        public string Modifier
        {
            get { string modifierTmp = this.modifier_; return modifierTmp; }
            set { this.modifier_ = value; }
        }

        public string Value
        {
            get { string valueTmp = this.value_; return valueTmp; }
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
