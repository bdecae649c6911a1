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
            get { return this.key_; }
            set { this.key_ = value; }
        }

        public string Value
        {
            get { return this.value_; }
            set { this.value_ = value; }
        }
    }
}
