/*
 * Holds a connection line of a session description as three space-separated parts: network type,
 * address type and address. Parse fills them in that order from one line. ToString writes them
 * back as "c=" and the three parts separated by single spaces, followed by ParserHelper's line
 * terminator.
 */
namespace GarriTor.SDP
{
    using System;
    using System.Text;
    using GarriTor.RTSP;

    public class SDPConnection : BaseField, IDisposable
    {
        private string networkType_;
        private string addressType_;
        private string address_;

        public override bool Parse(string stringToParse)
        {
            string strToParse = null;
            strToParse = ParserHelper.stripStringFromTerminationCharacters(stringToParse);

            int loc = 0;

            // Order matters here: loc is passed by reference, so each read starts where the
            // previous one stopped, which yields network type, then address type, then address.
            this.networkType_ = ParserHelper.NextStringByToken(strToParse,
                ref loc, " ");

            this.addressType_ = ParserHelper.NextStringByToken(strToParse,
                ref loc, " ");

            this.address_ = ParserHelper.NextStringByToken(strToParse,
                ref loc, " ");

            return true;
        }

        /// <summary>
        /// Null parts format as empty text, so an instance that was never parsed writes "c="
        /// followed by two spaces.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = null;
            stringBuilder = new StringBuilder("");
            stringBuilder.AppendFormat("c={0} {1} {2}{3}", networkType_, addressType_,
                address_, ParserHelper.CarriageReturnLineFeed);
            return stringBuilder.ToString();
        }


        public string NetworkType
        {
            get { return this.networkType_; }
            set { this.networkType_ = value; }
        }

        public string AddressType
        {
            get { return this.addressType_; }
            set { this.addressType_ = value; }
        }

        public string Address
        {
            get { return this.address_; }
            set { this.address_ = value; }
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
