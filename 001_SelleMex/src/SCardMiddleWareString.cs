/*
 * Maps card-type and middleware enum values to display names.
 */
namespace SelleMex
{
    public static class SCardMiddleWareString
    {
        /// <summary>
        /// Any AtrMode value not listed, including out-of-range casts, yields "Invalid".
        /// </summary>
        public static string GetString(AtrMode mode)
        {
            switch (mode)
            {
                case AtrMode.GEMALTO:
                    return "Gemalto";
                case AtrMode.OBERTHUR:
                    return "Oberthur";
                case AtrMode.UNKNOWN:
                    return "Unknown";
                default:
                    return "Invalid";
            }
        }

        /// <summary>
        /// Unlike the AtrMode overload, values other than GEMALTO, OBERTHUR and NONE fall through
        /// to null rather than "Invalid".
        /// </summary>
        public static string GetString(SCardMiddleware mw)
        {
            string mwStr = null;
            switch (mw)
            {
                case SCardMiddleware.GEMALTO:
                    mwStr = "Gemalto";
                    break;
                case SCardMiddleware.OBERTHUR:
                    mwStr = "Oberthur";
                    break;
            }

            if (mw == SCardMiddleware.NONE)
            {
                mwStr = "Invalid";
            }

            return mwStr;
        }
    }
}
