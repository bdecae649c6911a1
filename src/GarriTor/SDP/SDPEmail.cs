/*
 * Stores an email line of a session description as one unsplit string. Parse keeps the whole line
 * after removing termination characters, and ToString writes it back prefixed with "e=" and ending
 * with ParserHelper's line terminator.
 */
namespace GarriTor.SDP
{
    using System;
    using System.Text;
    using GarriTor.RTSP;

    public class SDPEmail : BaseField, IDisposable
    {
        private string emailAddress_;

        /// <summary>
        /// Always returns true; no address format is checked, so any text is accepted as it is.
        /// </summary>
        public override bool Parse(string stringToParse)
        {
            string strToParse = null;
            strToParse = ParserHelper.stripStringFromTerminationCharacters(stringToParse);

            this.emailAddress_ = strToParse;

            return true;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = null;
            stringBuilder = new StringBuilder("");

            stringBuilder.AppendFormat("e={0}{1}", emailAddress_,
                ParserHelper.CarriageReturnLineFeed);
            return stringBuilder.ToString();
        }


        public string EmailAddress
        {
            get { return this.emailAddress_; }
            set { this.emailAddress_ = value; }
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
