/*
 * Describes the smart card applets the program accepts. Each details object pairs an applet type
 * and a display name with an AppletMask bit: GEMSERIES3TO6 (0x01) or OBERTHURSERIES8 (0x02). The
 * series-8 classes also carry a fixed OTEnrollmentMode, read under the base class lock and turned
 * into a display string. The Compatibility class uses the GEMALTO applet type but inherits the
 * series-8 constructor, so its mask is OBERTHURSERIES8.
 */
using BravaRaAPI;
using System;

namespace SelleMex
{
    public class SupportedAppletDetails : AppletDetails
    {
        public static readonly string GEMALTO_STR = "Gemalto";
        public static readonly string OBERTHUR_STR = "Oberthur";
        public static readonly string ALLCARDTYPES_STR = "All Applets";

        /// <summary>
        /// These two strings are both applet names and the enrollment-mode display strings, so
        /// editing one changes both uses.
        /// </summary>
        public static readonly string ALT_GEMALTO_STR = "Compatibility";
        public static readonly string ALT_OBERTHUR_STR = "Agile";

        public static readonly string UNKNOWN_STR = "Unknown";
        public static readonly string UNINITIALIZED_STR = "Uninitialized";

        /// <summary>
        /// The mask values are separate bits, so masks can be ORed and tested together.
        /// </summary>
        public static readonly int GEMSERIES3TO6 = 0x01;
        public static readonly int OBERTHURSERIES8 = 0x02;

        public SupportedAppletDetails(AppletType aType, string appletName) : base(aType, appletName)
        {
            // This check runs after the base constructor has already received the arguments. A
            // null argument ends in a plain Exception.
            if (aType == null || appletName == null)
            {
                throw new Exception("One or more of the supplied arguments is invalid.");
            }
        }
    }

    //Details in this class, and sub derived classes, are being made thread safe through 
    //the use of class level lock objects.
    public class HSOTSeries8CardAppletDetails : SupportedAppletDetails
    {
        private readonly OTEnrollmentMode _eMode;

        public HSOTSeries8CardAppletDetails(AppletType aType, OTEnrollmentMode eMode, string appletName) : base(aType, appletName)
        {
            // UNKNOWN is rejected but UNAVAILABLE is accepted as a mode.
            if (aType == null || eMode == OTEnrollmentMode.UNKNOWN || appletName == null)
            {
                throw new Exception("One or more of the supplied arguments is invalid.");
            }

            _eMode = eMode;
            // Every subclass of this class gets the series-8 bit here, whatever applet type it
            // passes.
            AppletMask = SupportedAppletDetails.OBERTHURSERIES8;
        }

        public OTEnrollmentMode EnrollmentMode
        {
            get
            {
                // The lock object comes from the base AppletDetails and is shared with the other
                // detail properties.
                lock (_lockObj)
                {
                    return _eMode;
                }
            }
        }

        public string EnrollmentModeString
        {
            get
            {
                lock (_lockObj)
                {
                    return GetEnrollmentModeString(_eMode);
                }
            }
        }

        public static string GetEnrollmentModeString(OTEnrollmentMode mode)
        {
            switch (mode)
            {
                case OTEnrollmentMode.UNKNOWN:
                    return _HSOTEMUnknown;
                case OTEnrollmentMode.UNAVAILABLE:
                    return _HSOTEMUnavailable;
                case OTEnrollmentMode.AGILE:
                    return _HSOTEMAgile;
                case OTEnrollmentMode.COMPATIBILITY:
                    return _HSOTEMCompatability;

                // Any value outside the four named modes gets the same text as UNKNOWN.
                default:
                    return _HSOTEMUnknown;
            }
        }

        private static readonly string _HSOTEMUnknown = "Unknown";
        private static readonly string _HSOTEMUnavailable = "Unavailable";
        private static readonly string _HSOTEMCompatability = SupportedAppletDetails.ALT_GEMALTO_STR;
        private static readonly string _HSOTEMAgile = SupportedAppletDetails.ALT_OBERTHUR_STR;
    }

    public class HSSGemlatoAppletDetails : SupportedAppletDetails
    {
        public HSSGemlatoAppletDetails() : base(new SupportedAppletType(SupportedAppletType.GEMALTO), SupportedAppletDetails.GEMALTO_STR)
        {
            AppletMask = SupportedAppletDetails.GEMSERIES3TO6;
        }
    }

    //Oberthur 2.x cards are NOT supported.
    public class HSOberthurAppletDetails : SupportedAppletDetails
    {
        public HSOberthurAppletDetails() : base(new SupportedAppletType(SupportedAppletType.OBERTHUR), "UNSUPPORTED")
        {
            // This always throws after the base constructor has run, so the class never yields an
            // instance.
            throw new Exception("UNSUPPORTED! BORK BORK BORK!");
        }
    }

    public class HSOberthurAgileAppletDetails : HSOTSeries8CardAppletDetails
    {
        public HSOberthurAgileAppletDetails() : base(new SupportedAppletType(SupportedAppletType.OBERTHUR), OTEnrollmentMode.AGILE, SupportedAppletDetails.ALT_OBERTHUR_STR)
        {
        }
    }

    public class HSCompatibilityAppletDetails : HSOTSeries8CardAppletDetails
    {
        public HSCompatibilityAppletDetails() : base(new SupportedAppletType(SupportedAppletType.GEMALTO), OTEnrollmentMode.COMPATIBILITY, SupportedAppletDetails.ALT_GEMALTO_STR)
        {
        }
    }
}
