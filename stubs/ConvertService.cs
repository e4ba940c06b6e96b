// Stand-in for Torvoza.Core.ConvertService, the maker's value-conversion helper, which is not
// available here. It converts database and DataRow values the way the engine's callers expect:
// null and DBNull give "", 0, false and 0; numbers and numeric text convert; anything else gives
// the same default.
using System;
using System.Globalization;

namespace Torvoza.Core
{
    public static class ConvertService
    {
        public static string ConvertToString(object value)
        {
            if (value == null || value is DBNull) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static decimal ConvertToDecimal(object value)
        {
            decimal ret;
            if (decimal.TryParse(ConvertToString(value), NumberStyles.Float, CultureInfo.InvariantCulture, out ret)) return ret;
            return 0M;
        }

        public static int ConvertToInt(object value)
        {
            decimal d = ConvertToDecimal(value);
            if (d < int.MinValue || d > int.MaxValue) return 0;
            return (int)d;
        }

        public static bool ConvertToBool(object value)
        {
            bool ret;
            if (bool.TryParse(ConvertToString(value), out ret)) return ret;
            return ConvertToDecimal(value) != 0M;
        }
    }
}
