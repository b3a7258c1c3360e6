// Stand-in for the ForceInt helpers of Welravia.Library.Utils, the maker's utility library: only what the import page calls.
using System;
using System.Globalization;

namespace Welravia.Library.Utils
{
    public static class CLibraryUtils
    {
        // A number, or a text that holds one, as an int (the fraction dropped); anything else gives the default.
        public static int ForceInt(object oValue, int iDefault)
        {
            decimal dValue;
            if (decimal.TryParse(Convert.ToString(oValue, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out dValue))
            {
                return (int)dValue;
            }
            return iDefault;
        }

        public static int ForceInt(object oValue)
        {
            return ForceInt(oValue, 0);
        }
    }
}
