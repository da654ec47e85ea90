/*
 * Wraps an integer applet ID. The public constructor rejects any ID of TYPE_MAX or more, while
 * negative IDs pass and the AppletID setter applies no check.
 */
using System;
using TaltaRen;

namespace BravaRaAPI {
    public class AppletType : IAppletType {
        private int _appletId;

        public static readonly int UNKNOWN = 0;
        /// <summary>
        /// Computed through double Math.Pow and cast back, giving exactly 1073741824.
        /// </summary>
        public static readonly int TYPE_MAX = ((int) Math.Pow((double) 2, (double) 30));
        public static readonly int ALL_FOR_CARDTYPE = ((int) Math.Pow((double) 2, (double) 31));
        protected readonly object _lockObj = new object();

        protected AppletType() {

        }

        public AppletType(int id) {
            if (id >= TYPE_MAX) {
                throw new Exception("Invalid applet ID supplied. Applet ID is greater than, or equal to TYPE_MAX.");
            }
            _appletId = id;
        }

        public int AppletID {
            get {
                lock (_lockObj) {
                    return _appletId;
                }
            }
            set { _appletId = value; }
        }
    }
}
