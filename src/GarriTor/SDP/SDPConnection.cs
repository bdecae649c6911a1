namespace GarriTor.SDP
{
    using System;
    using System.Text;
    using GarriTor.RTSP;

    /// <summary>
    /// One "c=" line made of network type, address type and address, all kept as plain text.
    /// </summary>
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

            string networkTypeTmp = ParserHelper.NextStringByToken(strToParse,
                ref loc, " ");
            this.networkType_ = networkTypeTmp;

            string addressTypeTmp = ParserHelper.NextStringByToken(strToParse,
                ref loc, " ");
            this.addressType_ = addressTypeTmp;

            string addressTmp = ParserHelper.NextStringByToken(strToParse,
                ref loc, " ");
            this.address_ = addressTmp;

            return true;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = null;
            stringBuilder = new StringBuilder("");
            string networkTypeTmp = networkType_;
            string addressTypeTmp = addressType_;
            string addressTmp = address_;
            // Fields are joined by single spaces. A null field prints as empty, which leaves two
            // spaces side by side in the output.
            stringBuilder.AppendFormat("c={0} {1} {2}{3}", networkTypeTmp, addressTypeTmp,
                addressTmp, ParserHelper.CarriageReturnLineFeed);
            return stringBuilder.ToString();
        }


        public string NetworkType
        {
            get { string networkTypeTmp = this.networkType_; return networkTypeTmp; }
            set { this.networkType_ = value; }
        }

        public string AddressType
        {
            get { string addressTypeTmp = this.addressType_; return addressTypeTmp; }
            set { this.addressType_ = value; }
        }

        public string Address
        {
            get { string addressTmp = this.address_; return addressTmp; }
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
