/*
 * Wraps a parsed script value together with its runtime type; a null value makes GetType throw.
 */
using System;

namespace GarriTor.Reader
{
    public class ObjectDataReference
    {
        public Object DataValue;
        public Type DataType;

        public ObjectDataReference(Object value)
        {
            DataValue = value;
            DataType = value.GetType();
        }
    }
}
