namespace GarriTor.SDP
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using GarriTor.RTSP;

    /// <summary>
    /// One "a=" line: either a property or a key:value pair followed by optional ";"-separated
    /// name=value parameters.
    /// </summary>
    public class SDPAttribute : BaseField, IDisposable
    {
        private bool isProperty;
        private AttributeKeyValue kv_;
        private readonly List<AttributeKeyValue> keyvalueList;

        public SDPAttribute()
        {
            kv_ = new AttributeKeyValue();
            keyvalueList = new List<AttributeKeyValue>();
        }

        public override bool Parse(string stringToParse)
        {
            string value = null;
            AttributeKeyValue attrKeyValue;
            string tempKey;
            string tempValue;
            //init and clean string
            string strToParse = null;
            attrKeyValue = null;

            value = null;
            tempKey = null;
            tempValue = null;

            strToParse = ParserHelper.stripStringFromTerminationCharacters(stringToParse);

            int loc = 0;

            kv_.Key = ParserHelper.NextStringByToken(strToParse, ref loc, ":");

            // Go on only if the key ended exactly at the first ':'; otherwise, with no ':' at all,
            // the line is a property and parsing stops.
            int pos = strToParse.IndexOf(":");
            if (pos + 1 == loc)
            {
                isProperty = false;
            }
            else
            {
                isProperty = true;
                return true;
            }

            if (loc < strToParse.Length)
            {
                // A space ends the main value, so any text after it is read as parameters.
                value = " ";

                // keys starting with 'x' take the rest of the line as value
                if (kv_.Key[0] == 'x')
                {
                    value = "\r";
                }
                kv_.Value = ParserHelper.NextStringByToken(strToParse, ref loc, value);

            }
            else
            {
                // Nothing follows the colon, so the line is flagged as a property.
                isProperty = true;
                return true;
            }

            while (loc < strToParse.Length)
            {
                // this means there are more parameters, sep by ;
                attrKeyValue = new AttributeKeyValue();

                // Each parameter name runs to '=' and its value to ';'. Names are trimmed of the
                // separating space; values are kept as read.
                tempKey = ParserHelper.NextStringByToken(strToParse, ref loc, "=");

                tempValue = ParserHelper.NextStringByToken(strToParse, ref loc, ";");

                attrKeyValue.Key = tempKey.Trim();
                attrKeyValue.Value = tempValue;

                keyvalueList.Add(attrKeyValue);

            }
            return true;
        }

        public override string ToString()
        {
            //create stringbuilder to compile the contents of this structure to a single string 
            StringBuilder stringBuilder = null;
            stringBuilder = new StringBuilder("a=");
            //check if property and append fieldname
            if (this.isProperty)
            {
                // A property writes only its name, the key; the value and parameters are dropped.
                //is a property
                stringBuilder.AppendFormat("{0}{1}", kv_.Key, ParserHelper.CarriageReturnLineFeed);
                return stringBuilder.ToString();
            }

            //is a key/value pair
            stringBuilder.AppendFormat("{0}:{1}", this.kv_.Key, this.kv_.Value);
            // Example: key "fmtp", value "96", parameters (a,"1") and (b,"") give "a=fmtp:96
            // a=1;b\r\n". An empty parameter value loses its '='.
            if (this.keyvalueList.Count > 0)
            {
                stringBuilder.Append(" ");
            }

            int i = 0;

            foreach (AttributeKeyValue attrKeyValue in this.keyvalueList)
            {
                i++;

                // append the keyvaluepairs
                stringBuilder.AppendFormat("{0}", attrKeyValue.Key);
                if (attrKeyValue.Value != null && attrKeyValue.Value.Length > 0)
                {
                    stringBuilder.AppendFormat("={0}", attrKeyValue.Value);
                }
                // ';' goes only between parameters, never after the last.
                if (i < this.keyvalueList.Count)
                {
                    stringBuilder.Append(";");
                }
            }
            stringBuilder.AppendFormat("{0}", ParserHelper.CarriageReturnLineFeed);

            return stringBuilder.ToString();
        }



        /// <summary>
        /// Returns the first parameter whose key matches exactly (case-sensitive), or null. Later
        /// duplicates are never reached.
        /// </summary>
        public AttributeKeyValue FindKeyValue(string key)
        {
            int i = 0;
            AttributeKeyValue val = null;

            //search in the List for the attribute
            if (keyvalueList.Count != 0)
            {
                for (i = 0; i < this.keyvalueList.Count; i++)
                {
                    val = this.keyvalueList[i];

                    if (val.Key == key)
                    {
                        return val;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a key/value attribute with no parameters.
        /// </summary>
        public static SDPAttribute CreateKeyValue(string key, string value)
        {
            SDPAttribute tempInst = null;
            //create this instance
            tempInst = new SDPAttribute();
            //set the header values
            tempInst.isProperty = false;
            tempInst.kv_.Key = key;
            tempInst.kv_.Value = value;

            return tempInst;
        }

        public AttributeKeyValue KeyValue
        {
            // Returns the stored instance, not a copy, so changes to it show up in ToString.
            get { return this.kv_; }
            set { this.kv_ = value; }
        }

        /// <summary>
        /// Live list: adding or removing entries here changes what ToString writes.
        /// </summary>
        public List<AttributeKeyValue> KeyValueList => this.keyvalueList;

        public bool IsProperty
        {
            get { return this.isProperty; }
            set { this.isProperty = value; }
        }

        /// <summary>
        /// Nothing to release; kept only for the dispose pattern.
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
