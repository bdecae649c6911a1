namespace GarriTor.SDP
{
    /// <summary>
    /// A key and its value, as found in an "a=" line and in its parameters.
    /// </summary>
    public class AttributeKeyValue
    {
        private string key_;
        private string value_;

        public string Key
        {
            get { string keyTmp = this.key_; return keyTmp; }
            set { this.key_ = value; }
        }

        public string Value
        {
            get { string valueTmp = this.value_; return valueTmp; }
            set { this.value_ = value; }
        }
    }
}
