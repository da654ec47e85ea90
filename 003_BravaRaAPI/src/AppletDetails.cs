/*
 * Holds an applet's name, its AppletType and an integer mask, with every property read and write
 * taken under one lock object. The name is fixed at construction, while the type and mask can be
 * replaced later. AppletID is read through the current type, so replacing AppletType changes the
 * ID reported.
 */
using System;

namespace BravaRaAPI {
    public class AppletDetails : IAppletDetails {
        /// <summary>
        /// Protected, so derived classes share this one lock with the accessors below.
        /// </summary>
        protected object _lockObj = new object();

        private readonly string _appletName;
        private AppletType _appletType;
        private int _appletMask;

        private AppletDetails() {

        }

        public AppletDetails(AppletType aType, string appletName) {

            // Both arguments must be non-null or a base Exception is thrown, so callers can only
            // catch it as Exception; the mask always starts at 0.
            if (aType == null || appletName == null) {
                throw new Exception("One or more of the supplied arguments is invalid.");
            }
            _appletType = aType;
            _appletName = appletName;
            _appletMask = 0;
        }

        public virtual AppletType AppletType {
            get {
                lock (_lockObj) {
                    return _appletType;
                }
            }
            set {
                lock (_lockObj) {
                    _appletType = value;
                }
            }
        }

        public virtual string AppletName {
            get {
                lock (_lockObj) {
                    return _appletName;
                }
            }
        }

        public virtual int AppletID {
            get {
                lock (_lockObj) {
                    return _appletType.AppletID;
                }
            }
        }

        public virtual int AppletMask {
            get {
                lock (_lockObj) {
                    return _appletMask;
                }
            }
            set {
                lock (_lockObj) {
                    _appletMask = value;
                }
            }
        }
    }
}
