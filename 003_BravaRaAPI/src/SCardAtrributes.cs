using System;

namespace BravaRaAPI
{
    /// <summary>
    /// PC/SC reader attribute identifiers, for use with attribute get and set calls. Each
    /// identifier packs a class number and a tag into one 32-bit value.
    /// </summary>
    public static class SCardAtrributes
    {
        #region SCARD_ATTR_*

        /// <summary>
        /// The class goes in the upper 16 bits and the tag in the lower 16 bits. Example: class 1
        /// and tag 0x0100 give 0x00010100. Class 0x7fff and tag 0x0001 give 0x7FFF0001. The tag
        /// must fit in 16 bits or it would overlap the class bits.
        /// </summary>
        private static uint SCARD_ATTR_VALUE(uint Class, uint Tag)
        {
            return ((Class << 16) | Tag);
        }

        /// <summary>
        /// These class fields must stay declared above the public identifiers. Static initializers
        /// run in textual order, so a class field declared later would still read 0 when it is
        /// used.
        /// </summary>
        private static readonly uint SCARD_CLASS_VENDOR_INFO = 1;
        private static readonly uint SCARD_CLASS_COMMUNICATIONS = 2;
        private static readonly uint SCARD_CLASS_PROTOCOL = 3;
        private static readonly uint SCARD_CLASS_POWER_MGMT = 4;
        private static readonly uint SCARD_CLASS_SECURITY = 5;
        private static readonly uint SCARD_CLASS_MECHANICAL = 6;
        private static readonly uint SCARD_CLASS_VENDOR_DEFINED = 7;
        private static readonly uint SCARD_CLASS_IFD_PROTOCOL = 8;
        private static readonly uint SCARD_CLASS_ICC_STATE = 9;
        /// <summary>
        /// Performance counters. Example: class 0x7ffe and tag 0x0001 give 0x7FFE0001.
        /// </summary>
        private static readonly uint SCARD_CLASS_PERF = 0x7ffe;
        /// <summary>
        /// System class. Example: with tag 0x0003 the identifier is 0x7FFF0003.
        /// </summary>
        private static readonly uint SCARD_CLASS_SYSTEM = 0x7fff;

        /*
        * Attribute:           SCARD_ATTR_VENDOR_NAME
        * Attribute Type:      char[]
        * Description:         String representation of the IFD vendor's name.
        */
        public static readonly uint SCARD_ATTR_VENDOR_NAME =
            SCARD_ATTR_VALUE(SCARD_CLASS_VENDOR_INFO, 0x0100);

        /*
         * Attribute:           SCARD_ATTR_VENDOR_IFD_TYPE
         * Attribute Type:      char[]
         * Description:         String representation of the IFD-type.  For example,
         *                      "Serial I/O", "PCMCIA", "USB", "Keyboard", etc.
         */
        public static readonly uint SCARD_ATTR_VENDOR_IFD_TYPE =
            SCARD_ATTR_VALUE(SCARD_CLASS_VENDOR_INFO, 0x0101);

        /*
         * Attribute:           SCARD_ATTR_VENDOR_IFD_VERSION
         * Attribute Type:      DWORD
         * Description:         A DWORD encoded as <MAJOR.MINOR><BUILD>.  For example:
         *                      3.60.1023
         */
        public static readonly uint SCARD_ATTR_VENDOR_IFD_VERSION =
            SCARD_ATTR_VALUE(SCARD_CLASS_VENDOR_INFO, 0x0102);

        /*
        * Attribute:           SCARD_ATTR_VENDOR_IFD_SERIAL_NO
        * Attribute Type:      char[]
        * Description:         String representation of the IFD serial number.
        */
        public static readonly uint SCARD_ATTR_VENDOR_IFD_SERIAL_NO =
            SCARD_ATTR_VALUE(SCARD_CLASS_VENDOR_INFO, 0x0103);

        /*
        * Attribute:           SCARD_ATTR_CHANNEL_ID
        * Attribute Type:      DWORD
        * Description:         A DWORD encoded as DDDDCCCC, where DDDD = data type and 
        *                      CCCC = channel number.
        *                      o Data types:   1 = Serial
        *                                      2 = Parallel
        *                                      4 = PCMCIA
        *                                      8 = USB
        *                                     16 = Keyboard
        *                      o Channel numbers (CCCC) may be decimal or hexadecimal.
        *                        Examples of channel numbers include:
        *                        o Sequential port numbers (1, 2, 3) (must not include 0).
        *                        Notes: This is the same value returned by the
        *                        SCARD_ATTR_ATTR_DEVICE_UNIT attribute.
        *                        
        *                        o Hex value of physical  or designated addresses.
        *                        Note: The use of channel ranges is required when using
        *                        an interface that does not have a designated communications
        *                        address or port (such as USB).
        *                        An example of Channel ID use is:
        *                              o Serial:     0x00000001 DDDD = 1 (Serial)
        *                                                      CCCC = 1 (Serial Port 1)
        *                              o USB:        0x00080000 DDDD = 8 (USB)
        *                                                      CCCC = 0 (Channel Range)
        *                              o Keyboard:   0x00100300 DDDD = 16 (Keyboard)
        *                                                      CCCC = 300 (Keyboard Model HID300)
        */
        public static readonly uint SCARD_ATTR_CHANNEL_ID =
            SCARD_ATTR_VALUE(SCARD_CLASS_COMMUNICATIONS, 0x0110);

        /*
         * Attribute:           SCARD_ATTR_PROTOCOL_TYPES
         * Attribute Type:      DWORD
         * Description:         A DWORD indicating the protocols that are available to
         *                      bond with an ICC.
         *                      Encoded as a bitfield with the following values:
         *                                  o 0x0000   Available protocols are not known.
         *                                  o 0x0001   Use the T=0 protocol.
         *                                  o 0x0002   Use the T=1 protocol.
         *                                  o 0x0003   Use the T=0 or T=1 protocol.
         *                                  o 0x0004   Use the RAW protocol.
         *                                  o 0x0008   Use the T=15 protocol.
         */
        public static readonly uint SCARD_ATTR_PROTOCOL_TYPES =
            SCARD_ATTR_VALUE(SCARD_CLASS_PROTOCOL, 0x0120);

        /*
        * Attribute:            SCARD_ATTR_DEFAULT_CLK
        * Attribute Type:       DWORD
        * Description:          An integer specifying the default bit rate in KHz.
        */
        public static readonly uint SCARD_ATTR_DEFAULT_CLK =
            SCARD_ATTR_VALUE(SCARD_CLASS_PROTOCOL, 0x0121);

        /*
        * Attribute:            SCARD_ATTR_MAX_CLK
        * Attribute Type:       DWORD
        * Description:          An integer specifying the maximum bit rate in KHz
        *                       supported by the IFD/reader.
        */
        public static readonly uint SCARD_ATTR_MAX_CLK =
            SCARD_ATTR_VALUE(SCARD_CLASS_PROTOCOL, 0x0122);

        /*
        * Attribute:            SCARD_ATTR_DEFAULT_DATA_RATE
        * Attribute Type:       DWORD
        * Description:          An integer specifying the default data rate in
        *                       BPS before a PPS message has been negotiated.
        */
        public static readonly uint SCARD_ATTR_DEFAULT_DATA_RATE =
            SCARD_ATTR_VALUE(SCARD_CLASS_PROTOCOL, 0x0123);

        /*
        * Attribute:            SCARD_ATTR_MAX_DATA_RATE
        * Attribute Type:       DWORD
        * Description:          An integer specifying the maximum data rate in BPS
        *                       supported by the IFD/reader.
        */
        public static readonly uint SCARD_ATTR_MAX_DATA_RATE =
            SCARD_ATTR_VALUE(SCARD_CLASS_PROTOCOL, 0x0124);


        /*
        * Attribute:            SCARD_ATTR_MAX_IFSD
        * Attribute Type:       DWORD
        * Description:          An integer specifying the maximum incoming block size
        *                       for the terminal/reader.
        */
        public static readonly uint SCARD_ATTR_MAX_IFSD =
            SCARD_ATTR_VALUE(SCARD_CLASS_PROTOCOL, 0x0125);


        /*
        * Attribute:            SCARD_ATTR_POWER_MGMT_SUPPORT
        * Attribute Type:       DWORD
        * Description:          For readers capable of physically controlling
        *                       smartcard power.  A DWORD indicating:
        *                         o 0x0000  Device can supply ICC power but does not
        *                                   automatically power the ICC prior to
        *                                   use.  There is also no control available
        *                                   to manage smartcard power.  The ICC is
        *                                   assumed to be powered on as a
        *                                   result of inserting the smartcard.
        *                         o 0x0001  Device can supply ICC power.  In addition
        *                                   the device will automatically power
        *                                   the ICC prior to first use.
        *                         o 0x0002  Device can control power on the ICC.
        */
        public static uint SCARD_ATTR_POWER_MGMT_SUPPORT =
            SCARD_ATTR_VALUE(SCARD_CLASS_POWER_MGMT, 0x0131);


        /*
        * Attribute:           SCARD_ATTR_USER_TO_CARD_AUTH_DEVICE
        * Attribute Type:      DWORD
        * Description:         For readers that support user verification, this
        *                      is a DWORD encoded value that indicates the method
        *                      available to the cardholder to verify that he or she
        *                      is the true card owner:
        *                                  o 0x0000  No authentication required
        *                                  o 0x0001  The reader supports numeric
        *                                            keypad style entry via the card
        *                                            acceptor.
        *                                  o 0x0002  The reader supports alphabetic
        *                                            keypad style entry via the card
        *                                            acceptor.
        *                                  o 0x0004  The reader supports navigation
        *                                            keypad entry (up, down, ok).
        *                                  o 0x0008  The reader supports fingerprint
        *                                            biometric data entry.
        *                                  o 0x0010  The reader supports retina
        *                                            biometric data entry.
        *                                  o 0x0020  The reader supports iris
        *                                            biometric data entry.
        *                                  o 0x0040  The reader supports facial
        *                                            features biometric data entry.
        *                                  o 0x0080  The reader supports voice
        *                                            print biometric data entry.
        *                                  o 0x0100  The reader supports DES or
        *                                            triple DES challenge/response
        *                                            protocols (ISO9798-2).
        *                                  o 0x0200  The reader supports RSA
        *                                            challenge/response protocol
        *                                            (ISO9798-3).
        *                                  o 0x0400  The device has its own integral
        *                                            activation switch.  If this
        *                                            switch fails it may be necessary
        *                                            to completely remove the reader
        *                                            from the system.
        *                                  o 0x0800  The device has its own integral
        *                                            biometric PIN pad for verification.
        *                                  o 0x1000  The device has its own integral
        *                                            alphanumeric PIN pad for verification.
        *                                  o 0x2000  The device has its own integral
        *                                            display.  For example, an LCD or VGA
        *                                            device that takes its information
        *                                            from the ICC.
        */
        public static uint SCARD_ATTR_USER_TO_CARD_AUTH_DEVICE =
            SCARD_ATTR_VALUE(SCARD_CLASS_SECURITY, 0x0140);

        /*
        * Attribute:           SCARD_ATTR_USER_AUTH_INPUT_DEVICE
        * Attribute Type:      DWORD
        * Description:         Indicates whether any authentication may be achieved
        *                      externally from the device.  An encoded form for DWORD:
        *                                  o 0x0000  PIN may only be entered via the card acceptor,
        *                                  o 0x0010  PIN may only be entered via an
        *                                            integral device that is not located
        *                                            within the card acceptor (for example,
        *                                            a keypad that is separately integrated
        *                                            by the same vendor such as HID connected
        *                                            to a USB port).
        *                                  o 0x0020
        *                                  o 0x0040
        *                                  o 0x0080
        */
        public static uint SCARD_ATTR_USER_AUTH_INPUT_DEVICE =
            SCARD_ATTR_VALUE(SCARD_CLASS_SECURITY, 0x0142);

        /*
        * Attribute:          SCARD_ATTR_CHARACTERISTICS
        * Attribute Type:     DWORD
        * Description:        A DWORD encoded value that identifies the characteristics
        *                     of the ICC slot. It is intended to permit a system using
        *                     the reader to take the appropriate setup behavior (for example,
        *                     show the cardholder a GIF bitmap that explains how to insert
        *                     the card).  The DWORD is encoded as follows:
        *                                  o 0x0000  No special characteristics
        *                                  o 0x0001  ID-000 ID1 sized smartcard, inserted direction
        *                                            normal
        *                                  o 0x0002  ID-000 ID1 sized smartcard, inserted direction
        *                                            reverse
        *                                  o 0x0004  ID-00 ID2 sized smartcard, inserted direction
        *                                            normal
        *                                  o 0x0008  ID-00 ID2 sized smartcard, inserted direction
        *                                            reverse
        *                                  o 0x00010  ID-0 ID3 sized smartcard, inserted direction
        *                                            normal
        *                                  o 0x0020  ID-0 ID3 sized smartcard, inserted direction
        *                                            reverse
        */
        public static uint SCARD_ATTR_CHARACTERISTICS =
            SCARD_ATTR_VALUE(SCARD_CLASS_MECHANICAL, 0x0150);

        /*
        * Attribute:          SCARD_ATTR_CURRENT_PROTOCOL_TYPE
        * Attribute Type:     DWORD
        * Description:        A DWORD encoded value that identifies the currently
        *                     established contract between the ICC and the reader slot.
        *                     Encoded as follows:
        *                                  o 0x0001  Use the T=0 protocol.
        *                                  o 0x0002  Use the T=1 protocol.
        *                                  o 0x0004  Use the RAW protocol.
        *                                  o 0x0008  Use the T=15 protocol.
        */
        public static readonly uint SCARD_ATTR_CURRENT_PROTOCOL_TYPE =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x0201);

        /*
        * Attribute:            SCARD_ATTR_CURRENT_CLK
        * Attribute Type:       DWORD
        * Description:          An integer value specifying the current
        *                       ICC clock rate in KHz.
        */
        public static readonly uint SCARD_ATTR_CURRENT_CLK =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x0202);

        /*
        * Attribute:            SCARD_ATTR_CURRENT_F
        * Attribute Type:       DWORD
        * Description:          An integer value specifying the current
        *                       clock rate conversion factor.
        */
        public static readonly uint SCARD_ATTR_CURRENT_F =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x0203);

        /*
        * Attribute:            SCARD_ATTR_CURRENT_D
        * Attribute Type:       DWORD
        * Description:          An integer value specifying the current
        *                       bit rate conversion factor.
        */
        public static readonly uint SCARD_ATTR_CURRENT_D =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x0204);

        /*
        * Attribute:            SCARD_ATTR_CURRENT_N
        * Attribute Type:       DWORD
        * Description:          An integer value specifying the current
        *                       N value.
        */
        public static readonly uint SCARD_ATTR_CURRENT_N =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x0205);

        /*
        * Attribute:            SCARD_ATTR_CURRENT_W 
        * Attribute Type:       DWORD
        * Description:          An integer value specifying the current
        *                       W value.
        */
        public static readonly uint SCARD_ATTR_CURRENT_W =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x0206);

        /*
        * Attribute:            SCARD_ATTR_CURRENT_IFSC
        * Attribute Type:       DWORD
        * Description:          An integer value specifying the current
        *                       incoming block size for the IFD.
        */
        public static readonly uint SCARD_ATTR_CURRENT_IFSC =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x0207);

        /*
        * Attribute:            SCARD_ATTR_CURRENT_IFSD
        * Attribute Type:       DWORD
        * Description:          An integer value specifying the current
        *                       incoming block size for the ICC.
        */
        public static readonly uint SCARD_ATTR_CURRENT_IFSD =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x0208);

        /*
        * Attribute:            SCARD_ATTR_CURRENT_BWT
        * Attribute Type:       DWORD
        * Description:          An integer value specifying the current
        *                       Block Waiting Timeout value.
        */
        public static readonly uint SCARD_ATTR_CURRENT_BWT =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x0209);

        /*
        * Attribute:            SCARD_ATTR_CURRENT_CWT
        * Attribute Type:       DWORD
        * Description:          An integer value specifying the current
        *                       Character Waiting Timeout value.
        */
        public static readonly uint SCARD_ATTR_CURRENT_CWT =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x020a);

        /*
        * Attribute:            SCARD_ATTR_CURRENT_EBC_ENCODING
        * Attribute Type:       DWORD
        * Description:          A byte value specifying the current
        *                       error block control encoding.
        *                       Values are as follows:
        *                               0 - LRC mode
        *                               1 - CRC mode
        */
        public static readonly uint SCARD_ATTR_CURRENT_EBC_ENCODING =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x020b);

        /*
        * Attribute:            SCARD_ATTR_EXTENDED_BWT
        * Attribute Type:       DWORD
        * Description:          An integer specifying the Extended Block Waiting
        *                       timeout.
        */
        public static readonly uint SCARD_ATTR_EXTENDED_BWT =
            SCARD_ATTR_VALUE(SCARD_CLASS_IFD_PROTOCOL, 0x020c);

        /*
        * Attribute:            SCARD_ATTR_ICC_PRESENCE
        * Attribute Type:       DWORD
        * Description:          A DWORD value encoded as follows:
        *                                  o 0x0000  ICC absent
        *                                  o 0x0001  ICC present (any state)
        */
        public static readonly uint SCARD_ATTR_ICC_PRESENCE =
            SCARD_ATTR_VALUE(SCARD_CLASS_ICC_STATE, 0x0300);

        /*
        * Attribute:            SCARD_ATTR_ICC_INTERFACE_STATUS
        * Attribute Type:       DWORD
        * Description:          A DWORD value encoded as follows:
        *                                  o 0x0000  ICC electrical contact is not active
        *                                  o 0x0001  ICC electrical contact is active
        */
        public static readonly uint SCARD_ATTR_ICC_INTERFACE_STATUS =
            SCARD_ATTR_VALUE(SCARD_CLASS_ICC_STATE, 0x0301);

        /*
       * Attribute:           SCARD_ATTR_CURRENT_IO_STATE
       * Attribute Type:      DWORD
       * Description:         Indicates the current I/O state for  the Smartcard.
       *                      As below;
       *                                  o 0x1000  ICC is present but not responding
       *                                  o 0x0800  A powered ICC processing an APDU
       *                                  o 0x0400  ICC present, not switched
       *                                  o 0x0200  ICC present, switched
       *                                  o 0x0100  ICC is unpowered
       *                                  o 0x0080  ICC is idle
       *                                  o 0x0040  ICC present, contact active
       *                                  o 0x0020  ICC is inserted
       *                                  o 0x0010  ICC normal (mechanically)
       *                                  o 0x0008  ICC is reversed
       *                                  o 0x0004  chip mute
       *                                  o 0x0001  ICC absent
       */
        public static readonly uint SCARD_ATTR_CURRENT_IO_STATE =
            SCARD_ATTR_VALUE(SCARD_CLASS_ICC_STATE, 0x0302);

        /*
        * Attribute:            SCARD_ATTR_ATR_STRING
        * Attribute Type:       unsigned char array (binary)
        * Description:          An array of 32 bytes containing the ATR
        *                       string from the card.  pbAttr may be NULL
        *                       if cbAttrLen is set to zero (0).  If cbAttrLen
        *                       is less than 32, then the result will be truncated
        *                       to the necessary size.
        */
        public static readonly uint SCARD_ATTR_ATR_STRING =
            SCARD_ATTR_VALUE(SCARD_CLASS_ICC_STATE, 0x0303);

        /*
        * Attribute:            SCARD_ATTR_ICC_TYPE_PER_ATR
        * Attribute Type:       byte
        * Description:          A single byte value indicating the smartcard type.
        *                       Values are:
        *                                    0x00 - SCARD_ATR_ICC_TYPE_SYNC (syncronous)
        *                                    0x01 - SCARD_ATR_ICC_TYPE_MEMORY (memory smartcard)
        *                                    0x03 - SCARD_ATR_ICC_TYPE_INVALID (foobar)
        */
        public static readonly uint SCARD_ATTR_ICC_TYPE_PER_ATR =
            SCARD_ATTR_VALUE(SCARD_CLASS_ICC_STATE, 0x0304);


        /*
        * Attribute:            SCARD_ATTR_ESC_RESET
        * Attribute Type:       byte
        * Description:          Escape command that indicates the IFD should reset the
        *                       attached smartcard.
        */
        public static readonly uint SCARD_ATTR_ESC_RESET =
            SCARD_ATTR_VALUE(SCARD_CLASS_VENDOR_DEFINED, 0xa000);

        /*
        * Attribute:            SCARD_ATTR_ESC_CANCEL
        * Attribute Type:       byte
        * Description:          Escape command that indicates the IFD should attempt
        *                       to cancel a pending command where possible.  Although there
        *                       is an attribute that indicates this ability, the capability
        *                       is partially pending as well.
        */
        public static readonly uint SCARD_ATTR_ESC_CANCEL =
            SCARD_ATTR_VALUE(SCARD_CLASS_VENDOR_DEFINED, 0xa003);

        /*
        * Attribute:            SCARD_ATTR_ESC_AUTHREQUEST
        * Attribute Type:       byte
        * Description:          Escape command that indicates the IFD should attempt
        *                       to authenticate the cardholder with a mechanism on
        *                       the device.
        */
        public static readonly uint SCARD_ATTR_ESC_AUTHREQUEST =
            SCARD_ATTR_VALUE(SCARD_CLASS_VENDOR_DEFINED, 0xa005);

        /*
        * Attribute:            SCARD_ATTR_MAXINPUT
        * Attribute Type:       byte
        * Description:          Escape command that returns the maximum number of bytes
        *                       that can be sent to the IFD.
        *                       interface
        */
        public static readonly uint SCARD_ATTR_MAXINPUT =
            SCARD_ATTR_VALUE(SCARD_CLASS_VENDOR_DEFINED, 0xa007);


        /**********************/
        /* OS Based Smartcard */
        /**********************/

        /*
        * Attribute:           SCARD_ATTR_DEVICE_UNIT
        * Attribute Type:      DWORD
        * Description:         Indicates the unit number of the device in the system.
        *                      This instance is what differentiates this SCARD_READERSTATE
        *                      from others of the same type.  For instance a system may
        *                      have more than one USB device.  The first device may
        *                      have a DEVICE_UNIT of 0, while the second device may have
        *                      a DEVICE_UNIT of 1.
        *
        */
        public static readonly uint SCARD_ATTR_DEVICE_UNIT =
            SCARD_ATTR_VALUE(SCARD_CLASS_SYSTEM, 0x0001);

        /*
        * Attribute:          SCARD_ATTR_DEVICE_IN_USE
        * Attribute Type:     DWORD
        * Description:        Indicates if this SCARD_READERSTATE has any other PC/SC
        *                     handles attached to it.  If there are none, then this
        *                     attribute is zero.  Otherwise, the attribute is non-zero
        *                     and typically not of interest.
        *                     Note:  Mapping for Windows/2000 and Windows XP is implemented
        *                     to use the SharedCount of a Common Driver as well.
        *
        *
        */
        public static readonly uint SCARD_ATTR_DEVICE_IN_USE =
            SCARD_ATTR_VALUE(SCARD_CLASS_SYSTEM, 0x0002);

        /*
        * Attribute:            SCARD_ATTR_DEVICE_FRIENDLY_NAME_A
        * Attribute Type:       char[] (non-Unicode variant)
        * Description:          An ASCII null-terminated representation of the
        *                       friendly name of the reader.  For instance, the SCARD_READERSTATE
        *                       name is LPT1 but the friendly name is iR300LPT1 USB SmartCard
        *                       Reader.  This ASCII named attribute may or may not contain
        *                       non-ASCII characters depending upon the design of the
        *                       IFD vendor.  This attribute may be size zero and can
        *                       be utilized to determine the length of the string for
        *                       the actual friendly name.
        */
        public static readonly uint SCARD_ATTR_DEVICE_FRIENDLY_NAME_A =
            SCARD_ATTR_VALUE(SCARD_CLASS_SYSTEM, 0x0003);

        /*
        * Attribute:            SCARD_ATTR_DEVICE_SYSTEM_NAME_A
        * Attribute Type:       char[] (non-Unicode variant)
        * Description:          An ASCII null-terminated representation of the
        *                       system name of the device.  This attribute may or may
        *                       not contain non-ASCII characters depending upon the
        *                       design of the IFD vendor. This attribute may be size zero
        *                       and can be utilized to determine the length of the string for
        *                       the actual system name.  An example system name may be:
        *                                   "\\.\SchlumbergerSmartCardReader0"
        */
        public static readonly uint SCARD_ATTR_DEVICE_SYSTEM_NAME_A =
            SCARD_ATTR_VALUE(SCARD_CLASS_SYSTEM, 0x0004);

        /*
        * Attribute:            SCARD_ATTR_DEVICE_FRIENDLY_NAME_W
        * Attribute Type:       char[] (Unicode variant)
        * Description:          A Unicode UTF-16 null-terminated representation of the
        *                       friendly name of the reader.  This attribute is not yet supported but
        *                       may be in the future.
        */
        public static readonly uint SCARD_ATTR_DEVICE_FRIENDLY_NAME_W =
            SCARD_ATTR_VALUE(SCARD_CLASS_SYSTEM, 0x0005);

        /*
        * Attribute:            SCARD_ATTR_DEVICE_SYSTEM_NAME_W
        * Attribute Type:       char[] (Unicode variant)
        * Description:          A Unicode UTF-16 null-terminated representation of the
        *                       system name of the device.  This attribute is not yet supported but
        *                       may be in the future.
        */
        public static readonly uint SCARD_ATTR_DEVICE_SYSTEM_NAME_W =
            SCARD_ATTR_VALUE(SCARD_CLASS_SYSTEM, 0x0006);

        /*
        * Attribute:            SCARD_ATTR_SUPRESS_T1_IFS_REQUEST
        * Attribute Type:       DWORD
        * Description:          Allows the user to supress the IFSD request made on T=1 cards.
        *                       This attribute should not be used by the general user community
        *                       and is intended for internal use.
        */
        public static readonly uint SCARD_ATTR_SUPRESS_T1_IFS_REQUEST =
            SCARD_ATTR_VALUE(SCARD_CLASS_SYSTEM, 0x0007);

        /**********************************/
        /* PERF Based attribute class     */
        /*********************************/

        /*
        * Attribute:          SCARD_PERF_NUM_TRANSMISSIONS
        * Attribute Type:     INT32
        * Description:        Represents a counter on the number of transmissions that
        *                     have occurred to a specific device.  That is how many
        *                     frames have been sent to the IFD.  In the case of LibUSB
        *                     this is the number of bulk writes that have been executed.
        */
        public static readonly uint SCARD_PERF_NUM_TRANSMISSIONS =
            SCARD_ATTR_VALUE(SCARD_CLASS_PERF, 0x0001);

        /*
        * Attribute:          SCARD_PERF_BYTES_TRANSMITTED
        * Attribute Type:     INT32
        * Description:        Represents a counter on the total number of bytes transmitted
        *                     to the IFD hardware.  In the case of LibUSB this is the
        *                     total sum of all bulk writes.
        */
        public static readonly uint SCARD_PERF_BYTES_TRANSMITTED =
            SCARD_ATTR_VALUE(SCARD_CLASS_PERF, 0x0002);

        /*
        * Attribute:          SCARD_PERF_TRANSMISSION_TIME
        * Attribute Type:     INT32
        * Description:        Represents the total time that has been expended on the device.
        *                     This value is in units of something like tenths of a millisecond.
        */
        public static readonly uint SCARD_PERF_TRANSMISSION_TIME =
            SCARD_ATTR_VALUE(SCARD_CLASS_PERF, 0x0003);

        #endregion
    }
}
