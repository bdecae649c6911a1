/*
 * Keeps an information line of a session description as one string. Parse takes the whole line
 * after termination characters are stripped, and ToString writes "i=" plus the text and
 * ParserHelper's line terminator.
 */
namespace GarriTor.SDP
{
    using System;
    using System.Text;
    using GarriTor.RTSP;

    public class SDPInfo : BaseField, IDisposable
    {
        private string title_;

        public override bool Parse(string stringToParse)
        {
            string strToParse = null;
            strToParse = ParserHelper.stripStringFromTerminationCharacters(stringToParse);

            this.title_ = strToParse;

            return true;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = null;
            stringBuilder = new StringBuilder("");

            stringBuilder.AppendFormat("i={0}{1}", title_, ParserHelper.CarriageReturnLineFeed);
            return stringBuilder.ToString();
        }


        public string Title
        {
            get { return this.title_; }
            set { this.title_ = value; }
        }

        /// <summary>
        /// Holds no resources, so disposal does nothing beyond suppressing finalization.
        /// </summary>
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
