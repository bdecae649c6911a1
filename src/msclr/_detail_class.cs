/*
 * Holds two static string fields: _safe_true takes its value from the nested struct's field, and
 * _safe_false is null.
 */
namespace msclr
{
    internal struct _detail_class
    {
        public static string _safe_true = dummy_struct.dummy_string;
        public static string _safe_false = null;

        public struct dummy_struct
        {
            public static readonly string dummy_string = "";
        };
    };
};
