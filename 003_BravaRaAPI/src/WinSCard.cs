namespace BravaRaAPI
{
    using TaltaRen;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;


    /// <summary> 
    /// Helper class encapuslating wrapper functions for the Windows SCARD subsystem.
    /// </summary>
    public class WinSCard
    {

        #region Static Fields
        /// <summary>
        /// The known-card table that IdentifyCardType searches. It is null until assigned through
        /// ATREntries and is shared by all callers.
        /// </summary>
        protected static List<SCardInfo> m_ATREntries;

        /// <summary>
        /// The SCARD auto allocate
        /// </summary>
        public static readonly uint SCARD_AUTOALLOCATE = 0xFFFFFFFF;
        /// <summary>
        /// The infinite
        /// </summary>
        public static readonly uint INFINITE = 0xFFFFFFFF;

        /// <summary>
        /// dwProtocol values 1, 2 and 4 are the T=0, T=1 and raw bits that GetSmartCardATR
        /// combines. cbPciLength 8 covers the two 32-bit header fields.
        /// </summary>
        public static SCARD_IO_REQUEST g_rgSCardT0Pci = new SCARD_IO_REQUEST() { dwProtocol = 1, cbPciLength = 8 };

        public static SCARD_IO_REQUEST g_rgSCardT1Pci = new SCARD_IO_REQUEST() { dwProtocol = 2, cbPciLength = 8 };

        public static SCARD_IO_REQUEST g_rgSCardRawPci = new SCARD_IO_REQUEST() { dwProtocol = 4, cbPciLength = 8 };

        /// <summary>
        /// Static initializers run in textual order, so these aliases must stay below the fields
        /// they read, or they pick up default values.
        /// </summary>
        public static SCARD_IO_REQUEST SCARD_PCI_T0 = g_rgSCardT0Pci;

        public static SCARD_IO_REQUEST SCARD_PCI_T1 = g_rgSCardT1Pci;

        public static SCARD_IO_REQUEST SCARD_PCI_RAW = g_rgSCardRawPci;
        #endregion

        #region Static Properties

        /// <summary>
        /// Write-only. It must be assigned before IdentifyCardType or DecodeATR can match a card.
        /// </summary>
        public static List<SCardInfo> ATREntries
        {
            set { m_ATREntries = value; }
        }


        #endregion

        #region Static Methods
        #region SCARD WinSCard.dll Native String Bindings.

        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardBeginTransaction")]
        public static extern SCardFunctionReturnCodes SCardBeginTransaction(IntPtr hCard);

        /// <summary>Cancels all pending blocking requests on a Smart Card subsystem function.</summary>
        /// <param name="hContext">A valid Resource Manager context.</param>
        /// <returns>
        /// <para>Returns <b>SCARD_S_SUCCESS</b> if successful or returns one of the error codes in <b>Return Values</b> on error.</para>
        /// </returns>
        /// <remarks>
        /// <para>Applications use the <b>SCardCancel</b> function to cancel any pending blocking requests on a Smart Card subsystem operation, such as those
        /// listed in Table 1.</para> <para>When blocking requests are cancelled by the application, the blocking function will return an error
        /// SCARD_E_CANCELLED. (If the card services called the operation as a blocking function, the operation fails with an SCARD_E_CANCELLED error code.)</para>
        /// <para>Smart card blocking requests are always cancelled when a smart card resource manager context is being terminated by calling SCardReleaseContext.
        /// The <b>SCardCancel</b> function enables the application to cancel blocking functions within a context without having to terminate the context.</para>
        /// <para>Any transaction operations that have been cancelled are terminated by the smart card resource manager by calling SCardEndTransaction with
        /// dwDisposition set to SCARD_LEAVE_CARD.</para>
        /// </remarks>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardCancel")]
        public static extern SCardFunctionReturnCodes SCardCancel(IntPtr hContext);

        /// <summary>Establishes a connection between a reader attached to the system and a smart card.</summary>
        /// <returns>
        /// Returns <b>SCARD_S_SUCCESS</b> if successful or returns a
        /// <c>SCARD_E</c> or <c>SCARD_W</c> error code in <b>Return Values</b>
        /// on error.
        /// </returns>
        [DllImport("WINSCARD.DLL", EntryPoint = "SCardConnect", CharSet = CharSet.Auto)]
        public static extern SCardFunctionReturnCodes SCardConnect(IntPtr hContext, string szReader, SCardShareMode dwShareMode, uint dwPreferredProtocols,
                       out IntPtr phCard, out IntPtr pdwActiveProtocol);

        ///<summary>
        ///Sends a control code directly to the smart card reader driver, bypassing the smart card resource manager.
        ///</summary>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardControl")]
        public static extern SCardFunctionReturnCodes SCardControl(IntPtr hCard, uint dwControlCode, [In] byte[] lpInBuffer, uint nInBufferSize,
                       [Out, In] byte[] lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned);

        /// <summary>Disconnects from a card.</summary>
        /// <param name="hCard">Reference value obtained from a previous call to SCardConnect.</param>
        /// <param name="Disposition">
        /// <para>Action to take on the card in the connected reader on close.</para>
        /// <list type="table">
        /// <listheader>
        /// <term>Value</term>
        /// <description>Meaning</description>
        /// </listheader>
        /// <item>
        /// <term>SCARD_LEAVE_CARD</term>
        /// <description>Do not do anything special.</description>
        /// </item>
        /// <item>
        /// <term>SCARD_RESET_CARD</term>
        /// <description>Reset the card.</description>
        /// </item>
        /// <item>
        /// <term>SCARD_UNPOWER_CARD</term>
        /// <description>Power down the card.</description>
        /// </item>
        /// <item>
        /// <term>SCARD_EJECT_CARD</term>
        /// <description>Eject the card.</description>
        /// </item>
        /// </list>
        /// </param>
        /// <returns>
        /// Returns <b>SCARD_S_SUCCESS</b> if successful or if the SCARDHANDLE
        /// is not valid, returns <b>SCARD_E_INVALID_HANDLE</b>.
        /// </returns>
        /// <remarks>
        /// <para>
        /// To be able to send commands to the smart card the application must
        /// first establish a connection using the SCardConnect API.
        /// </para>
        /// <para>
        /// Applications must call <code>SCardDisconnect</code> or
        /// SCardReleaseContext on exit. Use SCardDisconnect to break the
        /// connection with the smart card and reset, restart, unpower or eject
        /// the smart card. Use SCardReleaseContext to release resources used to
        /// print smart card resource manager information.
        /// </para>
        /// <para>
        /// The operating system automatically destroys all transactions and
        /// disconnects from the smart card when the application ends.
        /// </para>
        /// </remarks>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardDisconnect")]
        public static extern SCardFunctionReturnCodes SCardDisconnect(IntPtr hCard, SCardDisposition dwDisposition);

        /// <summary>Ends a transaction.</summary>
        /// <param name="hCard">Reference value obtained from a previous call to SCardConnect.</param>
        /// <param name="Disposition">
        /// <para>Action to take on the card in the connected reader on close.</para>
        /// <list type="table">
        /// <listheader>
        /// <term>Value</term>
        /// <description>Meaning</description>
        /// </listheader>
        /// <item>
        /// <term>SCARD_LEAVE_CARD</term>
        /// <description>Do not do anything special.</description>
        /// </item>
        /// <item>
        /// <term>SCARD_RESET_CARD</term>
        /// <description>Reset the card.</description>
        /// </item>
        /// <item>
        /// <term>SCARD_UNPOWER_CARD</term>
        /// <description>Power down the card.</description>
        /// </item>
        /// <item>
        /// <term>SCARD_EJECT_CARD</term>
        /// <description>Eject the card.</description>
        /// </item>
        /// </list>
        /// </param>
        /// <returns>
        /// Returns SCARD_S_SUCCESS if successful or if the Smart Card resource
        /// manager cannot be contacted, returns
        /// SCARD_E_INVALID_SMARTCARD. For additional error codes, see the
        /// following table.
        /// </returns>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardEndTransaction")]
        public static extern SCardFunctionReturnCodes SCardEndTransaction(IntPtr hCard, SCardDisposition dwDisposition);

        /// <summary>
        /// Both reserved pointers must be IntPtr.Zero.
        /// </summary>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardEstablishContext")]
        public static extern SCardFunctionReturnCodes SCardEstablishContext(SCardScope dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        /// <summary>
        /// Frees only memory that winscard allocated for an SCARD_AUTOALLOCATE request.
        /// </summary>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardFreeMemory")]
        public static extern SCardFunctionReturnCodes SCardFreeMemory(IntPtr hContext, IntPtr pvMem);

        /// <summary>
        /// pbAttr is a ref IntPtr. With SCARD_AUTOALLOCATE it receives a pointer to a winscard
        /// buffer; otherwise it is itself the receive buffer, as the DWORD and byte wrappers use
        /// it.
        /// </summary>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardGetAttrib")]
        public static extern SCardFunctionReturnCodes SCardGetAttrib(IntPtr hCard, uint dwAttrId, ref IntPtr pbAttr, ref uint pcbAttrLen);

        /// <summary>
        ///  This function gets the current reader state of each reader.
        /// </summary>
        /// <param name="hContext"></param>
        /// <param name="dwTimeout"></param>
        /// <param name="rgReaderStates"></param>
        /// <param name="cReaders"></param>
        /// <returns></returns>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Ansi, EntryPoint = "SCardGetStatusChange")]
        public static extern SCardFunctionReturnCodes SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates,
                uint cReaders);

        ///<summary>Determines if an instance of the smart card resource manager is still running.</summary>
        ///<param name="hContext">Application-supplied context.</param>
        ///<returns>
        ///<para>Returns <b>SCARD_S_SUCCESS</b> if successful or <b>SCARD_E_INVALID_HANDLE</b> if the specified context is not valid.</para>
        ///</returns>
        ///<remarks>
        ///<para>An application uses the <b>SCardIsValidContext</b> function to determine whether or not a specified context handle is valid.</para> <para>If
        ///the context is no longer valid, close the current context and establish a new one.</para>
        ///</remarks>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardIsValidContext")]
        public static extern SCardFunctionReturnCodes SCardIsValidContext(IntPtr hContext);

        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardListReaderGroups")]
        public static extern SCardFunctionReturnCodes SCardListReaderGroups(IntPtr hContext, ref IntPtr pmszGroups, ref uint pcchGroups);

        /// <summary>
        /// A null mszGroups lists all readers. pmszReaders is a ref IntPtr because callers pass
        /// SCARD_AUTOALLOCATE in pcchReaders.
        /// </summary>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardListReaders")]
        public static extern SCardFunctionReturnCodes SCardListReaders(IntPtr hContext, string mszGroups, ref IntPtr pmszReaders, ref uint pcchReaders);
        ///<summary>Reestablishes a connection to a reader that was previously connected using SCardConnect.</summary>
        ///<param name="hCard">Reference value obtained from a previous call to SCardConnect.</param>
        ///<param name="dwShareMode">Type of access required to the card in the reader. It can be one of the following values.</param>
        ///<param name="dwPreferredProtocols">
        ///<para>Bitmask of acceptable protocols for the connection. This can be a combination of the following values.</para> <para>The protocol selected
        /// becomes the default protocol for this reference until a reset is performed.</para>
        ///</param>
        ///<param name="dwInitialization">Type of initialization that should be performed on the card. This parameter is ignored if no reset is performed.</param>
        ///<param name="pdwActiveProtocol">
        ///Points to a variable that receives the established active protocol. This protocol may differ from the one specified in the dwPreferredProtocols
        ///parameter. If the protocol was not changed, the value at this location stays the same as the value supplied in dwPreferredProtocols.
        ///</param>
        /// <returns>
        ///	Returns <b>SCARD_S_SUCCESS</b> if successful or one of the error codes listed in the following table.
        ///</returns>
        /// <remarks>
        ///<para>An application uses the <b>SCardReconnect</b> function to reestablish a connection that was previously established by a call to the SCardConnect
        ///function.</para> <para>This is useful when the application has to reestablish a connection following an error returned when a different
        ///application causes the smart card to be reset. When reestablishing the connection, the application also can change the share mode and perhaps
        ///the preferred protocol.</para> <para>An application also can use the <b>SCardReconnect</b> function to reset the card.</para>
        ///</remarks>
        [DllImport("WINSCARD.DLL", CharSet = CharSet.Auto, EntryPoint = "SCardReconnect", SetLastError = false)]
        public static extern SCardFunctionReturnCodes SCardReconnect(IntPtr hCard, SCardShareMode dwShareMode, uint dwPreferredProtocols,
                       uint dwInitialization, out IntPtr pdwActiveProtocol);

        /// <summary>
        /// Releasing a context also cancels pending blocking calls made on it.
        /// </summary>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardReleaseContext")]
        public static extern SCardFunctionReturnCodes SCardReleaseContext(IntPtr hContext);

        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardSetAttrib")]
        public static extern SCardFunctionReturnCodes SCardSetAttrib(IntPtr hCard, uint dwAttrId, [In] byte[] pbAttr, uint cbAttrLen);

        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardStatus")]
        public static extern SCardFunctionReturnCodes SCardStatus(IntPtr hCard, string szReaderName, ref uint pcchReaderLen, out uint pdwState,
                       out uint pdwProtocol, ref IntPtr pbAtr, ref uint pcbAtrLen);

        /// <summary>Sends a service request to the smart card and expects to receive data back from the card.</summary>
        /// <param name="hCard">Reference value obtained from a previous call to SCardConnect.</param>
        /// <param name="pioSendPci">Protocol control information (PCI) for the sent data. The Microsoft-supplied value for either T0 or T1.</param>
        /// <param name="pbSendBuffer">Pointer to the actual data to be written to the card.</param>
        /// <param name="cbSendLength">Length, in bytes, of the pbSendBuffer parameter.</param>
        /// <param name="pioRecvPci">Protocol control information (PCI) for the received data. May be SCARD_PCI_T0 or SCARD_PCI_T1.</param>
        /// <param name="pbRecvBuffer">Buffer to which the function assigns the received data.</param>
        /// <param name="pcbRecvLength">Length, in bytes, of the pbRecvBuffer parameter.</param>
        /// <returns>
        /// <para>Returns SCARD_S_SUCCESS if successful or one of the errors noted in Return Values If the function fails, the zero length is returned in
        /// the pcbRecvLength parameter.</para>
        /// </returns>
        [DllImport("WINSCARD.DLL", SetLastError = false, CharSet = CharSet.Auto, EntryPoint = "SCardTransmit")]
        public static extern SCardFunctionReturnCodes SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, [In] byte[] pbSendBuffer,
                       uint cbSendLength, ref SCARD_IO_REQUEST pioRecvPci, [In, Out] byte[] pbRecvBuffer, ref uint pcbRecvLength);

        ///<summary>
        /// Retrieves the device type identifier of a smart card reader.
        ///</summary>
        ///<param name="hContext">Smart card context that was returned by SCardEstablishContext.</param>
        ///<param name="szReader">Reader name.</param>
        ///<param name="deviceIDType">Pointer to a variable that receives the type of device ID.</param>
        /// <returns>
        ///	Returns <b>SCARD_S_SUCCESS</b> if successful or error otherwise.
        ///</returns>
        [DllImport("WINSCARD.DLL", EntryPoint = "SCardGetDeviceTypeId")]
        public static extern SCardFunctionReturnCodes SCardGetDeviceTypeId(IntPtr hContext, string szReader, out UInt32 deviceIDType);

        ///<summary>
        /// Retrieves the device instance ID for the device associated with a smart card reader.
        ///</summary>
        ///<param name="hContext">Smart card context that was returned by SCardEstablishContext.</param>
        ///<param name="szReader">Reader name.</param>
        ///<param name="response">Pointer to a buffer that receives the device instance ID.</param>
        ///<param name="respSz">Number of elements in the buffer that the response parameter points to.</param>
        /// <returns>
        ///	Returns <b>SCARD_S_SUCCESS</b> if successful or error otherwise.
        ///</returns>
        [DllImport("WINSCARD.DLL", EntryPoint = "SCardGetReaderDeviceInstanceId")]
        public static extern SCardFunctionReturnCodes SCardGetReaderDeviceInstanceId(IntPtr hContext, string szReader, byte[] response, ref UInt32 respSz);

        #endregion

        #region General Helper Methods
        /// <summary>
        /// Wrapper routine for winscard API's SCardGetAttrib().
        /// Allows retrieval of card reader or smart card attributes.
        /// </summary>
        /// <param name="hndCtx">Handle to smart card subsystem context.</param>
        /// <param name="attribID">Attribute ID whose value is to be retrieved</param>
        /// <param name="attribBuf">Variable to store attribute value.</param>
        /// <param name="attribBufSz">Size of buffer storing attribute.</param>
        /// <returns></returns>
        public static SCardFunctionReturnCodes GetAttribArray(IntPtr hndCtx, uint attribID, out byte[] attribBuf, out uint attribBufSz)
        {
            // Need to start with allocating 0 bytes.
            // We can then test to see how much of
            // memory we need to allocate to
            // retrieve attribID's value.
            uint bufLenVar = SCARD_AUTOALLOCATE;
            IntPtr pAttribVar = IntPtr.Zero;
            byte[] tmpBuffer;
            SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            attribBuf = null;
            attribBufSz = 0;

            // A zero handle returns SCARD_E_INVALID_VALUE without calling winscard. On every
            // failure attribBuf stays null and attribBufSz 0.
            if (hndCtx == IntPtr.Zero)
            {
                return SCardFunctionReturnCodes.SCARD_E_INVALID_VALUE;
            }

            try
            {
                //Ref uses because we declared SCARD_AUTOALLOCATE 'bufLenVar'.  Which means
                //The SCardGetAttrib API will allocate the full storage required for the attribute,
                //Update the length variable, bufferLenVar, and set a pointer to the attribute, pAttribVar.
                retVal = SCardGetAttrib(hndCtx, attribID, ref pAttribVar, ref bufLenVar);

                if (retVal == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // A successful call that returns zero bytes also leaves attribBuf null and
                    // attribBufSz 0.
                    if (bufLenVar > 0)
                    {
                        tmpBuffer = new byte[bufLenVar];
                        Marshal.Copy(pAttribVar, tmpBuffer, 0, (int)bufLenVar);
                        attribBuf = tmpBuffer;
                        attribBufSz = bufLenVar;
                    }

                    // Must free attribute memory allocation.
                    // we passed bufLenVar by reference, 
                    // so it's value has been updated to
                    // represent the # of bytes required for storage.
                    if (pAttribVar != IntPtr.Zero)
                    {
                        // The managed copy made above stays valid after winscard's buffer is
                        // released.
                        SCardFreeMemory(hndCtx, pAttribVar);
                    }
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed SCardGetAttrib - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                }
            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exp.Message}");

                // If Marshal.Copy throws, the winscard buffer is freed here instead, and
                // SCARD_F_UNKNOWN_ERROR replaces the code.
                if (pAttribVar != IntPtr.Zero)
                {
                    SCardFreeMemory(hndCtx, pAttribVar);
                }

                retVal = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
            }

            return retVal;
        }


        /// <summary>
        /// Pretty straight forward this call... returns the value of 
        /// a card/reader attribute that is represented as well as something
        /// that can be represented as a DWORD.  
        /// Calls SCardGetAttrib().
        /// If the retrieval of the attribute succeeds, then the function 
        /// DWORD that is passed by reference is set with the value
        /// returned from SCardGetAttrib()
        /// </summary>
        /// <param name="hndCtx">Handle to smart card subsystem context.</param>
        /// <param name="attribID">Attribute ID whose value is to be retrieved</param>
        /// <param name="value">Variable to store DWORD card/reader attribute value.</param>
        /// <returns>value stored as UInt32.</returns>
        public static SCardFunctionReturnCodes GetAttribDWORD(IntPtr hndCtx, uint attribID, out uint value)
        {
            value = 0;
            SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                // There is no SCARD_AUTOALLOCATE here. The IntPtr variable itself is the 4-byte
                // receive buffer, so it must start at zero and the value is read back by casting
                // it.
                IntPtr pAttribDword = IntPtr.Zero;
                uint dwordVarSz = sizeof(UInt32);

                retVal = SCardGetAttrib(hndCtx, attribID, ref pAttribDword, ref dwordVarSz);

                if (retVal == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // Only the low 32 bits hold the attribute. The zero start keeps the upper bits
                    // clear on 64-bit.
                    value = (uint)(int)pAttribDword;
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed SCardGetAttrib - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                }
            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exp.Message}");

                retVal = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
            }

            return retVal;
        }


        /// <summary>
        /// Wrapper to winscard APIs - SCardGetAttrib.
        /// This call will transpose the card/reader attribute string
        /// into it's equivelent string representation - attribStr.
        /// </summary>
        /// <param name="hndCtx">Handle to smart card subsystem context.</param>
        /// <param name="attribID">Attribute ID whose value is to be retrieved</param>
        /// <param name="attribStr">Variable to store string representation of card/reader attribute value.</param>
        /// <returns></returns>
        public static SCardFunctionReturnCodes GetAttribString(IntPtr hndCtx, uint attribID, out string attribStr)
        {
            uint bufLenVar = SCARD_AUTOALLOCATE;
            IntPtr pAttribVar = IntPtr.Zero;
            SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            // attribStr stays null on every failure and when the attribute is empty.
            attribStr = null;

            if (hndCtx == IntPtr.Zero)
            {
                return SCardFunctionReturnCodes.SCARD_E_INVALID_VALUE;
            }

            try
            {
                retVal = SCardGetAttrib(hndCtx, attribID, ref pAttribVar, ref bufLenVar);

                if (retVal == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    if (bufLenVar > 0)
                    {
                        byte[] tmpBuffer = new byte[bufLenVar];
                        Marshal.Copy(pAttribVar, tmpBuffer, 0, (int)bufLenVar);
                        // All bufLenVar bytes are decoded as ASCII, so any terminating NUL in the
                        // attribute stays at the end of the string, and bytes above 0x7F become
                        // '?'.
                        attribStr = Encoding.ASCII.GetString(tmpBuffer, 0, (int)bufLenVar);
                        tmpBuffer = null;
                    }

                    // Free memory regardless if bufLenVar
                    // is non-0.
                    if (pAttribVar != IntPtr.Zero)
                    {
                        SCardFreeMemory(hndCtx, pAttribVar);
                    }
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed SCardGetAttrib - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                }
            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exp.Message}");

                if (pAttribVar != IntPtr.Zero)
                {
                    SCardFreeMemory(hndCtx, pAttribVar);
                }

                retVal = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
            }

            return retVal;
        }



        /// <summary>
        /// Returns the value of 
        /// a card/reader attribute that is represented as a byte.  
        /// Calls SCardGetAttrib().
        /// </summary>
        /// <param name="hndCtx">Handle to smart card subsystem context.</param>
        /// <param name="attribID">Attribute ID whose value is to be retrieved</param>
        /// <param name="byteVal">Variable to store Byte card/reader attribute value.</param>
        /// <returns>value stored as byte.</returns>
        public static SCardFunctionReturnCodes GetAttribByte(IntPtr hndCtx, uint attribID, out byte byteVal)
        {
            byteVal = 0;
            SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

            try
            {
                IntPtr pAttribVar = IntPtr.Zero;
                // Up to 4 bytes can be written into the IntPtr slot. Only the lowest byte is kept,
                // so 0x1234 gives 0x34.
                uint bufLenVar = sizeof(UInt32);

                retVal = SCardGetAttrib(hndCtx, attribID, ref pAttribVar, ref bufLenVar);

                if (retVal == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    byteVal = (byte)(int)pAttribVar;
                }
                else
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed SCardGetAttrib - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                }
            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exp.Message}");

                retVal = SCardFunctionReturnCodes.SCARD_F_UNKNOWN_ERROR;
            }

            return retVal;
        }


        /// <summary>
        /// convert SCARD_READER_TYPE to string
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static String SCardReadTypeToString(SCardReaderType type)
        {
            switch (type)
            {
                case SCardReaderType.SCARD_READER_TYPE_IDE:
                    return "IDE";
                case SCardReaderType.SCARD_READER_TYPE_KEYBOARD:
                    return "Keyboard";
                case SCardReaderType.SCARD_READER_TYPE_NFC:
                    return "Near Field Contact (NFC)";
                case SCardReaderType.SCARD_READER_TYPE_PARALELL:
                    return "Paralell";
                case SCardReaderType.SCARD_READER_TYPE_PCMCIA:
                    return "PCICMA";
                case SCardReaderType.SCARD_READER_TYPE_SCSI:
                    return "SCSI";
                case SCardReaderType.SCARD_READER_TYPE_SERIAL:
                    return "Serial";
                case SCardReaderType.SCARD_READER_TYPE_TPM:
                    return "TPM";
                case SCardReaderType.SCARD_READER_TYPE_UICC:
                    return "UICC";
                case SCardReaderType.SCARD_READER_TYPE_UNKNOWN:
                    return "Unknown";
                case SCardReaderType.SCARD_READER_TYPE_USB:
                    return "USB";
                case SCardReaderType.SCARD_READER_TYPE_VENDOR:
                    return "Vendor";
                // Values not listed fall through to "Unknown", the same text as
                // SCARD_READER_TYPE_UNKNOWN.
                default:
                    return "Unknown";
            }
        }


        // winscard returns a string that has error codes in them.
        //
        public static String WinScardErrorString(int retVal)
        {
            // The message text comes from TaltaRen. This method only adds the "WinSCard: " prefix
            // so log lines show their source.
            String retStr = TaltaRen.Utilities.GetLastErrorMessage(retVal);
            retStr = $"WinSCard: {retStr}";
            return retStr;
        }


        // winscard returns a string that has error codes in them.
        //
        public static String WinScardErrorString(SCardFunctionReturnCodes retVal)
        {
            String retStr = TaltaRen.Utilities.GetLastErrorMessage((int)retVal);
            retStr = $"WinSCard: {retStr}";
            return retStr;
        }


        /// <summary>
        /// Join the SmartCard state to one string.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="seperator"></param>
        /// <returns></returns>
        public static String SCardStateToString(SCardState state, String seperator = ", ")
        {
            List<String> retStateList = SCardStateToStringList(state);
            // Starts as null, so a state with none of the listed flags gives null rather than an
            // empty string. Example: PRESENT | CHANGED gives "Changed, Present", in list order
            // rather than bit order.
            String retStateStr = null;

            foreach (String desc in retStateList)
            {
                if (retStateStr != null)
                {
                    retStateStr += seperator;
                }

                retStateStr += desc;
            }

            return retStateStr;
        }


        /// <summary>
        /// Join the SmartCard state to a list of smart card state strings.
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        public static List<String> SCardStateToStringList(SCardState state)
        {
            // Flags are tested in a fixed order, and each set flag adds one entry.
            // SCardStateToString joins them in this order.
            List<String> retStateList = new List<String>();

            if ((state & SCardState.IGNORE) == SCardState.IGNORE)
            {
                retStateList.Add("Ignore");
            }

            if ((state & SCardState.CHANGED) == SCardState.CHANGED)
            {
                retStateList.Add("Changed");
            }

            if ((state & SCardState.UNKNOWN) == SCardState.UNKNOWN)
            {
                retStateList.Add("Unknown");
            }

            if ((state & SCardState.UNAVAILABLE) == SCardState.UNAVAILABLE)
            {
                retStateList.Add("Unavailable");
            }

            if ((state & SCardState.EMPTY) == SCardState.EMPTY)
            {
                retStateList.Add("Empty");
            }

            if ((state & SCardState.PRESENT) == SCardState.PRESENT)
            {
                retStateList.Add("Present");
            }

            if ((state & SCardState.ATRMATCH) == SCardState.ATRMATCH)
            {
                retStateList.Add("ATR Match");
            }

            if ((state & SCardState.EXCLUSIVE) == SCardState.EXCLUSIVE)
            {
                retStateList.Add("Exclusive");
            }

            if ((state & SCardState.INUSE) == SCardState.INUSE)
            {
                retStateList.Add("In Use");
            }

            if ((state & SCardState.MUTE) == SCardState.MUTE)
            {
                retStateList.Add("Mute");
            }

            if ((state & SCardState.UNPOWERED) == SCardState.UNPOWERED)
            {
                retStateList.Add("Unpowered");
            }

            return retStateList;
        }




        /// <summary>
        /// Identify card type by ATR
        /// </summary>
        /// <param name="ATR"></param>
        /// <param name="ATRsz"></param>
        /// <param name="scInfo"></param>
        /// <returns></returns>
        public static int IdentifyCardType(
                byte[] ATR, uint ATRsz,
                out SCardInfo scInfo)
        {
            // Returns 1 for an empty ATR, 2 when ATREntries was never set, 3 when the search
            // throws, and otherwise 0. A result of 0 with scInfo null means no entry matched.
            SCardInfo tmpScInfo = null;
            scInfo = null;

            if (ATR == null || ATRsz == 0)
            {
                return 1;
            }

            if (m_ATREntries == null)
            {
                return 2;
            }

            try
            {
                // C# magic - fancy LINQ statement to return
                // what we want if it exists in m_ATREntries.
                //
                tmpScInfo =
                        m_ATREntries.Find(e => e.ATRArray.SequenceEqual(ATR));
            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exp.Message}");
                return 3;
            }

            // If tmpScInfo is not null then we have
            // a match for this known ATR!
            //
            scInfo = tmpScInfo;

            return 0;


        }



        // This routine decodes and smartcard ATR.
        //
        public static int DecodeATR(byte[] ATR, uint ATRsz,
                out SCardAtr outATR)
        {
            // Returns 1 for a too-short ATR, 2 for an unknown TS, 3 when parsing throws, and
            // otherwise IdentifyCardType's code. On an exception outATR is null.
            int retVal = 0;
            SCardInfo tmpScInfo;
            int atrIndex = 0;
            int intfBytesCounter;
            uint TDi;
            String tmpStr = null;
            byte tmpHiNibble, tmpLoNibble;
            List<HSINTFVAL> matchList = null;

            // locals that define the protocol translation values
            uint[] FiArray = new uint[] {
                372, 372, 558, 744, 1116, 1488, 1860, 0, 0, 512, 768, 1024, 1536, 2048, 0, 0 };

            // The TA1 tables need 16 entries each so that every nibble index stays in range.
            // TAi3String needs 4 entries, one for each value of a two-bit field.
            byte[] DiArray = new byte[] {
                0, 1, 2, 4, 8, 16, 32, 64, 12, 20, 0, 0, 0, 0, 0, 0 };

            double[] FMaxArray = new double[] {
                4, 5, 6, 8, 12, 16, 20, 0, 0, 5, 7.5, 10, 15, 20, 0, 0 };

            string[] TAi3String = new string[] {
                "not supported", "state L", "state H", "no preference" };


            outATR = null;

            // Fewer than two bytes cannot hold both TS and T0, so 1 is returned and outATR stays
            // null.
            if (ATR == null || ATRsz == 0 || ATRsz < 2)
            {
                return 1;
            }

            // TS must be 0x3B (direct convention) or 0x3F (inverse convention). Any other first
            // byte returns 2 before parsing starts.
            if (((ATR[0] != 0x3F) && (ATR[0] != 0x3B)))
            {
                return 2;
            }

            try
            {
                outATR = new SCardAtr();
                outATR.TS = ATR[0];
                outATR.T0 = ATR[1];
                // T0 doubles as the first presence map because its high nibble uses the same bit
                // positions as a TD byte.
                outATR.TDi = ATR[1];
                outATR.TAi = 0;
                outATR.protocolNo = (byte)1;
                outATR.TCK = 0;
                outATR.Y1 = (byte)(outATR.T0 >> 4);
                outATR.historicalByteSz = (byte)(outATR.T0 & 0x0F);

                intfBytesCounter = 1;
                TDi = 0;
                tmpStr = null;

                while (intfBytesCounter < ATRsz)
                {
                    tmpStr = null;
                    // TDi holds the current presence map: T0 at first, then each TD byte in turn.
                    // OR-ing with 0xEF gives 0xFF only when bit 0x10 is set, and that bit
                    // announces a TA byte. Example: T0 = 0x95 has bits 0x10 and 0x80 set, so TA1
                    // and TD1 follow and 5 historical bytes come after them.
                    if ((outATR.TDi | 0xEF) == 0xFF)
                    {
                        intfBytesCounter++;
                        tmpStr = "TA" + outATR.protocolNo;

                        if (outATR.TAiVec == null)
                        {
                            outATR.TAiVec = new List<HSINTFVAL>();
                        }
                        outATR.TAiVec.Add(new HSINTFVAL((byte)TDi, outATR.protocolNo, ATR[intfBytesCounter], tmpStr));
                        outATR.mask |= SCardAtrMask.TAIV;
                    }

                    // Bit 0x20 announces a TB byte. Within a group the bytes appear in TA, TB, TC,
                    // TD order, so these tests must keep that order.
                    if ((outATR.TDi | 0xDF) == 0xFF)
                    {
                        intfBytesCounter++;
                        tmpStr = "TB" + outATR.protocolNo;

                        if (outATR.TBiVec == null)
                        {
                            outATR.TBiVec = new List<HSINTFVAL>();
                        }
                        outATR.TBiVec.Add(new HSINTFVAL((byte)TDi, outATR.protocolNo, ATR[intfBytesCounter], tmpStr));
                        outATR.mask |= SCardAtrMask.TBIV;
                    }

                    // Bit 0x40 announces a TC byte.
                    if ((outATR.TDi | 0xBF) == 0xFF)
                    {
                        intfBytesCounter++;
                        tmpStr = "TC" + outATR.protocolNo;

                        if (outATR.TCiVec == null)
                        {
                            outATR.TCiVec = new List<HSINTFVAL>();
                        }
                        outATR.TCiVec.Add(new HSINTFVAL((byte)TDi, outATR.protocolNo, ATR[intfBytesCounter], tmpStr));
                        outATR.mask |= SCardAtrMask.TCIV;
                    }

                    // With bit 0x80 clear no TD byte follows. This group is the last one, and the
                    // loop ends with intfBytesCounter on the last interface byte it read.
                    if ((outATR.TDi | 0x7F) != 0xFF)
                    {
                        break;
                    }

                    // Each index is advanced before the read. An ATR whose presence bits promise
                    // more bytes than it holds throws IndexOutOfRangeException, and the catch then
                    // nulls outATR and returns 3.
                    intfBytesCounter++;
                    // The low nibble of a TD byte is the protocol T it announces. It is kept in
                    // TDi and stored with every TA, TB and TC of the next group.
                    TDi = (byte)(ATR[intfBytesCounter] & 0x0F);
                    tmpStr = "TD" + outATR.protocolNo;

                    if (outATR.TDiVec == null)
                    {
                        outATR.TDiVec = new List<HSINTFVAL>();
                    }
                    outATR.TDiVec.Add(new HSINTFVAL((byte)TDi, outATR.protocolNo, ATR[intfBytesCounter], tmpStr));

                    // The whole TD byte becomes the new presence map, so its high nibble drives
                    // the next round of TA/TB/TC/TD tests.
                    outATR.TDi = ATR[intfBytesCounter];

                    // A TD byte announcing any protocol other than T=0 means a TCK byte follows
                    // the historical bytes. Until then TCK only serves as a flag; the real byte
                    // replaces it later.
                    if ((outATR.TDi & 0x0F) != 0)
                    {
                        outATR.TCK = 1;
                    }

                    // protocolNo counts groups, so the bytes after TD1 are labelled TA2, TB2 and
                    // so on. The decoding further down finds TA1, TA2 and TB1 by these labels.
                    outATR.protocolNo++;
                    tmpStr = null;
                    outATR.mask |= SCardAtrMask.TDIV;
                }


                // The loop leaves the counter on the last interface byte, or on T0 when there are
                // none, so one step reaches the first historical byte. Example: for 3B 80 01 81 it
                // stops on TD1 at index 2, and historical bytes would start at index 3.
                intfBytesCounter++;

                if (outATR.historicalByteSz > 0)
                {
                    // Copies into the existing historicalBytes array of the SCardAtr; nothing is
                    // allocated here.
                    Array.Copy(ATR, intfBytesCounter, outATR.historicalBytes, 0, outATR.historicalByteSz);

                    if (DecodeHistoricalBytes(outATR, outATR.historicalBytes, outATR.historicalByteSz) == 0)
                    {
                        outATR.mask |= SCardAtrMask.HBYTES;
                    }
                    outATR.mask |= SCardAtrMask.HBYTES;
                }

                // atrIndex now points just past the historical bytes, which is where TCK sits when
                // present.
                atrIndex = intfBytesCounter + outATR.historicalByteSz;

                // If TCK was announced but the ATR ends too early, TCK goes back to 0 and its mask
                // bit stays clear, so no checksum is computed.
                if (outATR.TCK > 0)
                {
                    if (atrIndex < ATRsz)
                    {
                        outATR.TCK = ATR[atrIndex];
                        outATR.mask |= SCardAtrMask.TCK;
                    }
                    else
                    {
                        outATR.TCK = 0;
                    }
                    atrIndex++;
                }

                // Bytes after TCK, or after the historical bytes when there is no TCK, are kept in
                // extra rather than dropped. They are copied into the existing extra array.
                if ((ATRsz > atrIndex) && ((ATRsz - atrIndex) > 0))
                {
                    Array.Copy(ATR, atrIndex, outATR.extra, 0, ATRsz - atrIndex);
                    outATR.extraSz = (int)(ATRsz - atrIndex);
                    outATR.mask |= SCardAtrMask.EXTRA;
                }


                if (outATR.TDiVec != null)
                {
                    matchList = null;

                    matchList = outATR.TDiVec.FindAll((val) =>
                    {
                        if (val.protocolNo >= 1 && val.protocolNo <= 5)
                        {
                            return true;
                        }
                        return false;
                    }
                    );

                    if (matchList != null && matchList.Count > 0)
                    {
                        foreach (HSINTFVAL val in matchList)
                        {
                            val.Y = (byte)(val.value >> 4);
                            val.mask |= TxnValDefs.Y;
                        }
                    }
                }

                if (outATR.TAiVec != null)
                {
                    matchList = null;

                    matchList = outATR.TAiVec.FindAll((val) =>
                    {
                        if (val.detailStr.Equals("TA1"))
                        {
                            return true;
                        }
                        return false;
                    }
                    );

                    if (matchList != null && matchList.Count > 0)
                    {
                        foreach (HSINTFVAL val in matchList)
                        {
                            // The high nibble of TA1 indexes Fi and FMax and the low nibble
                            // indexes Di. Example: TA1 = 0x96 gives Fi 512, Di 32 and FMax 5. That
                            // is 512 / 32 = 16 cycles per ETU, 4,000,000 / 16 = 250,000 bits at 4
                            // MHz, and 5,000,000 / 16 = 312,500 at FMax.
                            val.Fi = (uint)FiArray[(val.value >> 4)];
                            val.Di = (byte)DiArray[val.value & 0x0F];
                            val.FMax = (double)FMaxArray[(int)val.value >> 4];

                            val.cyclesETU = (val.Fi / val.Di);
                            val.FourMHzBits = (4000000 / val.cyclesETU);
                            val.FMaxMHzBits = ((val.FMax * 1000000) / val.cyclesETU);
                            val.mask |= (TxnValDefs.FI | TxnValDefs.DI | TxnValDefs.FMAX | TxnValDefs.CYCETU | TxnValDefs.FOURMHZBITS | TxnValDefs.FMXMHZBITS);
                        }
                    }

                    matchList = null;

                    matchList = outATR.TAiVec.FindAll((val) =>
                    {
                        if (val.detailStr.Equals("TA2"))
                        {
                            return true;
                        }
                        return false;
                    }
                    );

                    if (matchList != null && matchList.Count > 0)
                    {
                        // Only the first TA2 is decoded. The low nibble is the specific protocol.
                        // protoChange keeps bit 0x80 of the byte as the value 8 rather than 1, and
                        // protoDef keeps bit 0x10. Example: 0x81 gives specProto 1, protoChange 8,
                        // protoDef 0.
                        tmpHiNibble = (byte)(matchList[0].value >> 4);
                        tmpLoNibble = (byte)(matchList[0].value & 0x0F);

                        matchList[0].specProto = tmpLoNibble;
                        matchList[0].protoChange = (byte)(tmpHiNibble & 8);
                        matchList[0].protoDef = (byte)(tmpHiNibble & 0x01);

                        matchList[0].mask |= (TxnValDefs.SPECPROTO | TxnValDefs.PROTOCHNG | TxnValDefs.PROTODEF);
                    }

                    matchList = null;

                    // TA bytes of groups 3 to 5 are decoded here. A T=1 entry is reported as IFSC,
                    // and any other as clock stop plus accepted classes.
                    matchList = outATR.TAiVec.FindAll((val) =>
                    {
                        if (val.protocolNo >= 3 && val.protocolNo <= 5)
                        {
                            return true;
                        }
                        return false;
                    }
                    );

                    if (matchList != null && matchList.Count > 0)
                    {
                        tmpStr = null;

                        foreach (HSINTFVAL val in matchList)
                        {
                            if (val.T == 1)
                            {
                                tmpStr = "IFSC: " + val.value;
                            }
                            else
                            {
                                // The top two bits select the clock stop text and the low six bits
                                // form the class mask. Example: 0xC3 gives clock stop 3 ("no
                                // preference") and classes A and B.
                                tmpHiNibble = (byte)(val.value >> 6);
                                tmpLoNibble = (byte)(val.value % 64);
                                val.TAiVolts = (byte)tmpLoNibble;
                                val.TAiClockStop = (byte)tmpHiNibble;

                                tmpStr = "Clock stop: ";
                                tmpStr += (tmpHiNibble > 3 ? "Unknown" : TAi3String[tmpHiNibble]);
                                tmpStr += " - Class accepted by the card: (3G) ";
                                if ((tmpLoNibble & 0x01) == 0x01)
                                {
                                    tmpStr += "A 5V ";
                                }
                                if ((tmpLoNibble & 0x02) == 0x02)
                                {
                                    tmpStr += "B 3V ";
                                }
                                if ((tmpLoNibble & 0x04) == 0x04)
                                {
                                    tmpStr += "C 1.8V ";
                                }
                                if ((tmpLoNibble & 0x08) == 0x08)
                                {
                                    tmpStr += "D RFU ";
                                }
                                if ((tmpLoNibble & 0x10) == 0x10)
                                {
                                    tmpStr += "E RFU";
                                }

                                val.mask |= (TxnValDefs.TAIVOLTS | TxnValDefs.TAICLOCK);
                            }

                            val.TAi = tmpStr;
                            val.mask |= TxnValDefs.TAISTR;
                        }
                    }
                }

                if (outATR.TBiVec != null)
                {
                    matchList = null;

                    matchList = outATR.TBiVec.FindAll((val) =>
                    {
                        if (val.detailStr.Equals("TB1"))
                        {
                            return true;
                        }
                        return false;
                    }
                    );

                    if (matchList != null && matchList.Count > 0)
                    {
                        foreach (HSINTFVAL val in matchList)
                        {
                            // The low five bits go to VPPVolts and the high three bits to
                            // VPPMilamps. Example: 0x25 gives 5 and 1.
                            val.VPPVolts = (byte)(val.value & 0x1F);
                            val.VPPMilamps = (byte)(val.value >> 5);
                            val.mask |= (TxnValDefs.VPPVOLTS | TxnValDefs.VPPMILAMPS);
                        }
                    }


                    matchList = null;

                    matchList = outATR.TBiVec.FindAll((val) =>
                    {
                        if (val.protocolNo >= 3 && val.protocolNo <= 5)
                        {
                            return true;
                        }
                        return false;
                    }
                    );

                    if (matchList != null && matchList.Count > 0)
                    {
                        foreach (HSINTFVAL val in matchList)
                        {
                            if (val.T == 1)
                            {
                                // For T=1, BWI is the high nibble and CWI the low nibble. Example:
                                // 0x45 gives BWI 4 and CWI 5. For other protocols only T = 15 sets
                                // a flag, and no value is decoded.
                                val.BWI = (byte)(val.value >> 4);
                                val.CWI = (byte)(val.value % 16);
                            }
                            else if (val.protocolNo > 2 && val.T == 15)
                            {
                                val.mask |= TxnValDefs.TRMINTVAL;
                            }
                        }
                    }
                }

                // DecodeATR returns whatever code IdentifyCardType gives. That is 0 even when no
                // known card matches (cardInfo then stays unset), and 2 when no ATR table was
                // assigned, although the decode itself finished.
                if ((retVal = IdentifyCardType(ATR, ATRsz, out tmpScInfo)) == 0)
                {
                    if (tmpScInfo != null)
                    {
                        outATR.cardInfo = tmpScInfo;
                    }
                }

                if ((outATR.mask & SCardAtrMask.TCK) == SCardAtrMask.TCK)
                {
                    // The checksum is computed only when a TCK byte was actually read, so it can
                    // be compared with outATR.TCK. It ends at TCK (atrIndex is one past it), so
                    // extra bytes after TCK are left out.
                    outATR.calculatedChecksum = SCardATRChecksum(ATR, (uint)atrIndex);
                }
            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exp.Message}");
                outATR = null;
                retVal = 3;
            }

            return retVal;

        }




        // Decodes optional contents of Historic Characters
        // field of an SmartCard's ATR 
        //
        public static int DecodeHistoricalBytes(SCardAtr crdATR,
                byte[] histBytes, int histBytesSz)
        {
            // Returns 1 for null or empty input. Returns 2 for a category 0x00 set shorter than
            // three bytes or when decoding throws. Otherwise it returns 0. Results go into
            // crdATR.historicalBytesContent, which is created on first use.
            int retVal = 0;
            byte TLVbyte = 0;
            HSTLVENTRY tmpEntry = null;
            String tmpStr = null;

            if (crdATR == null || histBytes == null || histBytesSz == 0)
            {
                return 1;
            }

            try
            {
                if (crdATR.historicalBytesContent == null)
                {
                    crdATR.historicalBytesContent = new HSDECHISTBYTES();
                }

                // The first historical byte is the category indicator and selects the layout
                // decoded below.
                crdATR.historicalBytesContent.category = (byte)histBytes[0];

                if (crdATR.historicalBytesContent.category == 0x00)
                {
                    if (histBytesSz < 3)
                    {
                        // ERR_INVALSZ is assigned on its own, replacing any mask bits set before.
                        crdATR.historicalBytesContent.mask = HistroicBytesMask.ERR_INVALSZ;
                        return 2;
                    }

                    // In category 0x00 the last three bytes form a status indicator: life-cycle
                    // status, then SW1 and SW2.
                    crdATR.historicalBytesContent.LCS = (byte)(histBytes[histBytesSz - 3]);
                    crdATR.historicalBytesContent.SW1 = (byte)(histBytes[histBytesSz - 2]);
                    crdATR.historicalBytesContent.SW2 = (byte)(histBytes[histBytesSz - 1]);
                    // LCS values with no branch below (2 and 8 to 11) keep NOINFO.
                    crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.NOINFO;

                    if (crdATR.historicalBytesContent.LCS == 0)
                    {
                        crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.NOINFO;
                    }
                    else if (crdATR.historicalBytesContent.LCS == 1)
                    {
                        crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.CSTATE;
                    }
                    else if (crdATR.historicalBytesContent.LCS == 3)
                    {
                        crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.ISTATE;
                    }
                    else if (crdATR.historicalBytesContent.LCS == 4 || crdATR.historicalBytesContent.LCS == 6)
                    {
                        crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.OSTATE_D;
                    }
                    else if (crdATR.historicalBytesContent.LCS == 5 || crdATR.historicalBytesContent.LCS == 7)
                    {
                        crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.OSTATE_A;
                    }
                    else if (crdATR.historicalBytesContent.LCS >= 12 && crdATR.historicalBytesContent.LCS <= 15)
                    {
                        crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.TERM;
                    }
                    else if (crdATR.historicalBytesContent.LCS > 15)
                    {
                        // LCS values above 15 count as proprietary.
                        crdATR.historicalBytesContent.LCSStatus = LifeCycleStatus.PROPRY;
                    }

                    int histByteCnt = 1;

                    // break down historical bytes
                    // into TLV subFields identified
                    // by the first nibble of the historical
                    // byte as the TAG.  2nd nibble is the
                    // length. The walk stops before the
                    // status indicator.
                    //
                    while (histByteCnt < histBytesSz - 3)
                    {
                        // Zero bytes are skipped as padding. Example: header 0x31 is tag 3 with
                        // one value byte.
                        TLVbyte = histBytes[histByteCnt];

                        if (TLVbyte == 0)
                        {
                            histByteCnt++;
                            continue;
                        }

                        // In this branch a header with a length of 0 is also skipped.
                        if ((TLVbyte % 0x10) == 0)
                        {
                            histByteCnt++;
                            continue;
                        }

                        histByteCnt++;

                        tmpEntry = new HSTLVENTRY();

                        // Only entries built without error are added. Either way the counter moves
                        // past the declared length, so a bad entry cannot stall the walk.
                        if (BuildHstlvEntry(TLVbyte, histBytes, histByteCnt, tmpEntry) == 0)
                        {
                            if (crdATR.historicalBytesContent.TLVEntries == null)
                            {
                                crdATR.historicalBytesContent.TLVEntries = new List<HSTLVENTRY>();
                            }

                            crdATR.historicalBytesContent.TLVEntries.Add(tmpEntry);
                        }

                        // Example: header 0x31 at index 1 moves the counter to 2 and then here to
                        // 3.
                        histByteCnt += TLVbyte % 0x10;
                    }

                    crdATR.historicalBytesContent.mask
                        |= (HistroicBytesMask.TLVOBJ | HistroicBytesMask.LCSTATUS | HistroicBytesMask.SW1 | HistroicBytesMask.SW2);
                }

                // TLV scheme
                else if (crdATR.historicalBytesContent.category == 0x80)
                {
                    int histByteCnt = 1;

                    // Since not TLV or Proprietary scheme
                    // must be TLV (indentified by 0x80).
                    // break down historical bytes
                    // into TLV subFields identified
                    // by the first nibble of the historical
                    // byte as the TAG.  2nd nibble is the
                    // length.
                    //
                    while (histByteCnt < histBytesSz)
                    {
                        TLVbyte = histBytes[histByteCnt];

                        // Here only zero bytes are skipped. A header with length 0 becomes an
                        // entry with no value bytes.
                        if (TLVbyte == 0)
                        {
                            histByteCnt++;
                            continue;
                        }

                        histByteCnt++;

                        tmpEntry = new HSTLVENTRY();

                        if (BuildHstlvEntry(TLVbyte, histBytes, histByteCnt, tmpEntry) == 0)
                        {
                            if (crdATR.historicalBytesContent.TLVEntries == null)
                            {
                                crdATR.historicalBytesContent.TLVEntries = new List<HSTLVENTRY>();
                            }

                            crdATR.historicalBytesContent.TLVEntries.Add(tmpEntry);
                        }

                        histByteCnt += TLVbyte % 0x10;
                    }

                    crdATR.historicalBytesContent.mask |= HistroicBytesMask.TLVOBJ;

                }

                // Data reference
                else if (crdATR.historicalBytesContent.category == 0x10)
                {
                    // Reads the second historical byte. A one-byte set throws here, and 2 is
                    // returned.
                    crdATR.historicalBytesContent.dataRef =
                        (byte)(histBytes[1]);
                    crdATR.historicalBytesContent.mask |= HistroicBytesMask.DATAREF;
                }

                // RFU
                else if (crdATR.historicalBytesContent.category >= 0x81
                        && crdATR.historicalBytesContent.category <= 0x8F)
                {
                    // Categories 0x81 to 0x8F are only flagged; their bytes are not decoded.
                    crdATR.historicalBytesContent.mask |= HistroicBytesMask.RFU;
                }

                // Anything else (proprietary)... get's ASCII string value
                // if available.
                else
                {
                    tmpStr = null;

                    // The category byte is included, and so is the last historical byte.
                    // Non-printable bytes show as '.'. Example: 41 42 07 43 gives "AB.C" in quotes.
                    for (int tmpCnt = 0; tmpCnt < histBytesSz; tmpCnt++)
                    {
                        if (tmpCnt == 0)
                        {
                            tmpStr += "\"";
                        }
                        if (histBytes[tmpCnt] >= 0x20 && histBytes[tmpCnt] <= 0x7E)
                        {
                            tmpStr += ((char)histBytes[tmpCnt]).ToString();
                        }
                        else
                        {
                            tmpStr += ".";
                        }
                        if (tmpCnt + 1 >= histBytesSz)
                        {
                            tmpStr += "\"";
                        }
                    }

                    crdATR.historicalBytesContent.proprietaryFormat = tmpStr;

                    // Assigned rather than OR-ed, so this replaces any earlier mask bits.
                    crdATR.historicalBytesContent.mask = HistroicBytesMask.PROPFORMAT;

                }

            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exp.Message}");
                retVal = 2;
            }

            return retVal;
        }


        /// <summary>
        /// This method returns a built TLV entry given a TLV byte, histBytes byte array,
        /// </summary>
        /// <param name="TLV"></param>
        /// <param name="histBytes"></param>
        /// <param name="offset"></param>
        /// <param name="tmpEnt"></param>
        /// <returns></returns>
        public static int BuildHstlvEntry(byte TLV, byte[] histBytes, int offset, HSTLVENTRY tmpEnt)
        {
            // Fills tmpEnt from one compact-TLV header and the len bytes starting at offset.
            // Returns 1 for null input and 2 when the bytes run past the array, leaving the entry
            // partly filled. Otherwise it returns 0.
            int retVal = 0;

            if (histBytes == null || tmpEnt == null)
            {
                return 1;
            }

            try
            {
                tmpEnt.mask = TlvEntryDefs.UNKNOWN;
                // Example: header 0x73 gives tag 7 and len 3.
                tmpEnt.tag = (HSTLVTAG)(TLV / 0x10);
                tmpEnt.len = (byte)(TLV % 0x10);

                if (tmpEnt.len > 0)
                {
                    tmpEnt.value = new byte[tmpEnt.len];
                    Array.Copy(histBytes, offset, tmpEnt.value, 0, tmpEnt.len);
                }

                if (tmpEnt.tag == HSTLVTAG.CSDBYTE)
                {
                    // This sets mask outright, while the CRDCAP branch below ORs its bits in.
                    tmpEnt.mask = TlvEntryDefs.EXTRA1;
                    // extra1 is bits 1 to 3 of the first value byte. Example: 0x0E gives 7.
                    tmpEnt.extra1 = (byte)((histBytes[offset] >> 1) & 0x7);
                }

                if (tmpEnt.tag == HSTLVTAG.CRDCAP)
                {
                    if (tmpEnt.len >= 0x02)
                    {
                        tmpEnt.mask |= TlvEntryDefs.EXTRA1;
                        // Bits 5 and 6 of the second value byte. Example: 0x60 gives 3.
                        tmpEnt.extra1 = (byte)((histBytes[offset + 1] & 0x60) >> 5);
                    }

                    if (tmpEnt.len >= 0x03)
                    {
                        tmpEnt.mask |= TlvEntryDefs.EXTRA2;
                        // extra2 is bits 3 and 4 of the third byte. extra3 is that byte plus one,
                        // masked to three bits. Example: 0x1A gives extra2 3 and extra3 3.
                        tmpEnt.extra2 = (byte)((histBytes[offset + 2] >> 3) & 0x3);
                        tmpEnt.mask |= TlvEntryDefs.EXTRA3;
                        tmpEnt.extra3 = (byte)((histBytes[offset + 2] + 1) & 0x7);
                    }
                }


            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exp.Message}");
                retVal = 2;
            }

            return retVal;
        }


        /// <summary>
        /// This method calculates smartcard ATR checksum.
        /// </summary>
        /// <param name="cardATR"></param>
        /// <param name="cardATRsz"></param>
        /// <returns></returns>
        public static byte SCardATRChecksum(byte[] cardATR, uint cardATRsz)
        {
            byte ckVal = 0;
            uint i;

            // A null or empty ATR returns 0, which looks the same as a computed checksum of 0.
            if (cardATR == null || cardATRsz == 0)
            {
                return 0;
            }

            // The running value starts at byte 0, and the loop XORs byte 0 again, so TS cancels
            // out. The result is the XOR of bytes 1 through size−2, which leaves the final byte
            // out. Example: 3B 80 01 81 gives 0x80 ^ 0x01 = 0x81, the same as its last byte, the
            // TCK. Bytes after TCK must therefore not be counted in cardATRsz.
            ckVal = (byte)cardATR[0];

            for (i = 0; i < (cardATRsz - 1); i++)
            {
                ckVal ^= (byte)cardATR[i];
            }

            return ckVal;
        }


        /// <summary>
        /// Read all the names of registered smart card readers and
        /// return in a passed string list object.
        /// </summary>
        /// <param name="readerNames"></param>
        public static SCardFunctionReturnCodes getListOfSmartCardReaders(ref List<String> readerNames)
        {
            int strCßount;
            SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hndCtx = IntPtr.Zero;
            IntPtr pReaders = IntPtr.Zero;
            String currReader = null;
            List<String> sorted = null;
            uint l;
            int firstIndex = -1;
            char zeroChar = (char)0;

            try
            {
                // The caller's list is cleared in place first. After a failure it is left empty,
                // and after an exception the reference itself is set to null.
                if (readerNames != null)
                {
                    readerNames.Clear();
                }

                retVal = SCardEstablishContext(
                        SCardScope.SCARD_SCOPE_SYSTEM,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        out hndCtx);

                if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed during SCardEstablishContext - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                    return retVal;
                }

                l = unchecked(SCARD_AUTOALLOCATE);

                // A null group lists readers from all groups. With SCARD_AUTOALLOCATE, winscard
                // allocates the multi-string, sets pReaders to it and puts its length in
                // characters into l.
                retVal = SCardListReaders(hndCtx, null, ref pReaders, ref l);

                if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // No readers is logged as information only, but SCARD_E_NO_READERS_AVAILABLE
                    // is still returned and readerNames is not replaced.
                    if (retVal == SCardFunctionReturnCodes.SCARD_E_NO_READERS_AVAILABLE)
                    {
                        sorted = new List<string>();
                        LogManager.GetCurrentClassLogger()?.Info("No Smartcard readers present on the system.");
                    }
                    else
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed during SCardListReaders - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                    }
                }
                else
                {
                    // The import uses CharSet.Auto and so does PtrToStringAuto, so both pick the
                    // same character width. Then l characters cover the whole multi-string,
                    // including its final NUL.
                    var readersRaw = Marshal.PtrToStringAuto(pReaders, (int)l);
                    strCßount = (int)l;

                    if (sorted == null)
                    {
                        sorted = new List<string>();
                    }

                    currReader = null;



                    // The buffer holds names that each end in NUL, closed by one extra NUL.
                    // Example: "A\0B\0\0" with l = 5 yields "A" (3 chars left, "B\0\0"), then "B"
                    // (1 left, "\0"), and the loop stops at the empty name.
                    while (readersRaw[0] != zeroChar)
                    {
                        firstIndex = readersRaw.IndexOf(zeroChar);
                        currReader = readersRaw.Substring(0, firstIndex);
                        strCßount -= currReader.Length + 1;

                        // Duplicate names are dropped. The list keeps the order winscard gave.
                        if (!sorted.Contains(currReader))
                        {
                            sorted.Add(currReader);
                        }

                        readersRaw = readersRaw.Substring(firstIndex + 1, strCßount);
                    }

                    // Free memory regardless if l is nonzero.
                    if ((retVal = SCardFreeMemory(hndCtx, pReaders)) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        // A failed SCardFreeMemory leaves retVal non-success, so the reader list
                        // is not returned either.
                        LogManager.GetCurrentClassLogger()?.Error($"Failed during SCardFreeMemory - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                    }
                    else
                    {
                        // pReaders is cleared only once it is freed, so the catch block below
                        // never frees it a second time.
                        pReaders = IntPtr.Zero;
                    }
                }

                if (hndCtx != IntPtr.Zero)
                {
                    SCardReleaseContext(hndCtx);
                    hndCtx = IntPtr.Zero;
                }

                // If we've made it here and
                // return status is good... then set
                // the return list.
                if (retVal == SCardFunctionReturnCodes.SCARD_S_SUCCESS && sorted != null)
                {
                    // This replaces the caller's reference with the new list. The caller's
                    // original list object was only cleared.
                    readerNames = sorted;
                }

            } // try

            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred - {exp.Message}");
                LogManager.GetCurrentClassLogger()?.Error("Tidying up...");

                if (hndCtx != IntPtr.Zero && pReaders != IntPtr.Zero)
                {
                    retVal = SCardFreeMemory(hndCtx, pReaders);

                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed during SCardFreeMemory - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                    }
                }

                if (hndCtx != IntPtr.Zero)
                {
                    SCardReleaseContext(hndCtx);
                    hndCtx = IntPtr.Zero;
                }

                if (readerNames != null)
                {
                    readerNames.Clear();
                }

                // After an exception callers get null, not an empty list.
                readerNames = null;

                retVal = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
            }

            return retVal;
        }


        /// <summary>
        /// Given a reader name, this function returns
        /// a byte array containing the smartcard
        /// Answer to Reset (ATR) as well as an unsigned
        /// 32 bit int representing the ATR array size.
        /// If unsuccessful w/ returning the ATR,
        /// then both byte array and uint representing
        /// the ATR size will be null and 0 respectively.
        /// </summary>
        /// <param name="readerName"></param>
        /// <returns></returns>
        public static SCardFunctionReturnCodes GetSmartCardATR(String readerName, out byte[] ATR, out uint ATRsz)
        {
            SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hndCtx = IntPtr.Zero;
            // Any of T=0, T=1 or raw is accepted, so the connect does not fail just because the
            // card speaks only one protocol.
            uint preferredProtocol = 0x00000001 | 0x00000002 | 0x00000004; // T0, T1 or Raw
            IntPtr hndReaderCard = IntPtr.Zero;
            IntPtr pVarOut = IntPtr.Zero;
            ATR = null;
            ATRsz = 0;

            // A null or empty name returns SCARD_E_INVALID_PARAMETER before winscard is touched.
            if (String.IsNullOrEmpty(readerName))
            {
                return SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER;
            }

            try
            {
                // Begin by establishing a user context to contact  the 
                // the SmartCard subsystem.
                retVal = SCardEstablishContext(SCardScope.SCARD_SCOPE_USER,
                          IntPtr.Zero, IntPtr.Zero, out hndCtx);

                if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed during SCardEstablishContext - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                    return retVal;
                }

                // Shared access lets other applications keep using the card. This connection only
                // reads the ATR attribute.
                retVal = SCardConnect(hndCtx, readerName, SCardShareMode.SCARD_SHARE_SHARED, preferredProtocol,
                        out hndReaderCard, out pVarOut);

                if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    if (retVal != SCardFunctionReturnCodes.SCARD_W_REMOVED_CARD)
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed during SCardConnect - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                    }
                    else
                    {
                        // A removed card is expected when the reader is empty, so it is logged as
                        // a warning only.
                        LogManager.GetCurrentClassLogger()?.Warn($"No Smartcard present in Reader '{readerName}'");
                    }

                    // The context is released and zeroed here so the finally block does not
                    // release it again.
                    SCardReleaseContext(hndCtx);
                    hndCtx = IntPtr.Zero;
                    hndReaderCard = IntPtr.Zero;

                    return retVal;
                }

                // On failure both outputs are reset, so callers never see a partial ATR.
                retVal = GetAttribArray(hndReaderCard, SCardAtrributes.SCARD_ATTR_ATR_STRING, out ATR, out ATRsz);

                if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed during SCardConnect - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                    ATR = null;
                    ATRsz = 0;
                }
            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred  - {exp.Message}");
                ATR = null;
                ATRsz = 0;
                retVal = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
            }
            finally
            {
                if (hndReaderCard != IntPtr.Zero)
                {
                    // SCARD_LEAVE_CARD disconnects without resetting or unpowering the card, so
                    // other sessions on it keep their state.
                    SCardDisconnect(hndReaderCard, SCardDisposition.SCARD_LEAVE_CARD);
                }
                if (hndCtx != IntPtr.Zero)
                {
                    SCardReleaseContext(hndCtx);
                }
            }

            return retVal;
        }


        /// <summary>
        /// Returns the smartcard ATR as a string and not
        /// a byte array.  This simplifies some scenarios 
        /// where we will want to log the ATR to the debug() or
        /// a file.  Could've achieved the same thing via
        /// ConversionUtilities.ByteArrayToHexString( byte[] ) 
        /// but we'ld have to establish a smartcard context, 
        /// connect, release, etc.. .
        /// 
        /// This routine simplifies some of that debug code.
        /// 
        /// Function utilizes GetSmartCardATR().
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="ATR"></param>
        /// <returns></returns>
        public static SCardFunctionReturnCodes GetSmartCardATRString(String readerName, out String ATR)
        {
            SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            ATR = null;
            byte[] tmpATR = null;
            uint tmpATRsz = 0;

            if (String.IsNullOrEmpty(readerName))
            {
                return SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER;
            }

            try
            {
                retVal = GetSmartCardATR(readerName, out tmpATR, out tmpATRsz);

                if (retVal == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // The bytes are joined as hex with a single space between them.
                    ATR = ConversionUtilities.ByteArrayToHexString(tmpATR, " ");
                }
            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred  - {exp.Message}");
                return SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
            }

            return retVal;
        }



        /// <summary>
        /// Make a blocking call to SCardGetStatusChange.
        /// this should return any time there is a state
        /// change on SmartCard Reader device name passed as arg.
        /// If status return matches what's passed as cardState,
        /// then return retVal code from SCardGetStatusChange directly.
        /// If time-out occurs on blocking call, retVal set 
        /// to SCARD_E_TIMEOUT.
        /// </summary>
        /// <param name="readerName"></param>
        /// <param name="cardState"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static SCardFunctionReturnCodes WaitForCardReaderStateChange(String readerName,
                    SCardState cardState,
                    uint timeout = 0xFFFFFFFF)
        {
            bool mustLoop = true;
            SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            IntPtr hndCtx = IntPtr.Zero;

            LogManager.GetCurrentClassLogger()?.Info($"starting to wait for state change on Card Reader '{readerName}'.");

            try
            {
                // This method owns the context, and each return path releases it, including the
                // path after the catch.
                retVal = SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, IntPtr.Zero,
                                IntPtr.Zero, out hndCtx);

                if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    LogManager.GetCurrentClassLogger()?.Error($"Failed during SCardEstablishContext - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                    return retVal;
                }

                // Set the SCARD_READERSTATE struct and discard the rest
                uint nReaders = 1;
                SCARD_READERSTATE[] dataBlock = new SCARD_READERSTATE[(int)nReaders];
                dataBlock[0].szReader = readerName;
                // A current state of 0 tells winscard nothing is known yet, so the first call
                // returns at once with the reader's present state.
                dataBlock[0].dwCurrentState = 0;
                dataBlock[0].pvUserData = IntPtr.Zero;
                dataBlock[0].dwEventState = 0;
                dataBlock[0].cbAtr = 0;

                while (mustLoop)
                {
                    // The timeout applies to each call, not to the whole wait. With repeated
                    // non-matching changes the total wait can exceed it. The default 0xFFFFFFFF
                    // equals INFINITE.
                    retVal = SCardGetStatusChange(hndCtx, timeout, dataBlock, nReaders);

                    if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS && retVal != SCardFunctionReturnCodes.SCARD_E_TIMEOUT)
                    {
                        LogManager.GetCurrentClassLogger()?.Error($"Failed during SCardGetStatusChange - 0x{retVal:X} - {WinScardErrorString(retVal)}");

                        if (hndCtx != IntPtr.Zero)
                        {
                            SCardReleaseContext(hndCtx);
                            hndCtx = IntPtr.Zero;
                        }

                        return retVal;
                    }

                    if (retVal == SCardFunctionReturnCodes.SCARD_E_TIMEOUT)
                    {
                        LogManager.GetCurrentClassLogger()?.Warn($"SCardGetStatusChange timed out after {timeout} ms.");

                        if (hndCtx != IntPtr.Zero)
                        {
                            SCardReleaseContext(hndCtx);
                            hndCtx = IntPtr.Zero;
                        }
                        
                        return retVal;
                    }


                    LogManager.GetCurrentClassLogger()?.Info($"Smartcard status change detected - {SCardStateToString((SCardState)dataBlock[0].dwEventState)}");

                    // The wait succeeds only when every bit of cardState is set in the event
                    // state. A cardState of 0 matches the first report.
                    if ((dataBlock[0].dwEventState & (uint)cardState) == (uint)cardState)
                    {
                        mustLoop = false;
                        retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                    }
                    else
                    {
                        // The reported state is fed back as the current state, so the next call
                        // blocks until the reader moves away from it.
                        dataBlock[0].dwCurrentState = dataBlock[0].dwEventState;
                    }
                }
            }
            catch (Exception exp)
            {
                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred when executing Smartcard Reader Monitor Thread - {exp.Message}");
                retVal = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
            }

            // Reached after a match or an exception. The earlier returns have already released the
            // context.
            if (hndCtx != IntPtr.Zero)
            {
                SCardReleaseContext(hndCtx);
            }

            return retVal;
        }


        /// <summary>
        /// Sets supportedReader to false only when a UICC ISO indicator matches the reader name,
        /// device instance ID, driver description or a hardware ID. When the check cannot be made,
        /// the reader is reported as supported and a non-success code is returned. hContext belongs
        /// to the caller and is not released here.
        /// </summary>
        public static SCardFunctionReturnCodes isSupportedSmartCardReader(
            IntPtr hContext,
            String readerName,
            ref Boolean supportedReader,
            out Dictionary<HSSetupDiGetDeviceRegistryPropertyEnum, Object> properties)
        {

            SCardFunctionReturnCodes retVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
            String description = null;
            List<String> hardwareIDs = null;
            byte[] RespBuf;
            uint RespBufSz = 0;
            String deviceIDEntry = String.Empty;
            HSUnsupportedReader unsupportedReasonMask = HSUnsupportedReader.Supported;

            properties = null;

            try
            {
                // The default is supported, so every early exit below leaves the reader usable.
                supportedReader = true;

                //Pessimistic Logic
                //For now do not allow any card reader using "Microsoft UICC ISO Reader" device driver
                //to be used.  This is because support for UCC is removed in the CTA and therefore the reader
                //is useless for CTA.  Presence of this reader prevents ATR decode from working and also
                //breaks the "Smartcard > LPA > Set VPAD..." functions.
                if (String.IsNullOrWhiteSpace(readerName))
                {
                    // Exceptions act as early exits. The catch keeps any code already set and
                    // turns a still-successful one into SCARD_F_INTERNAL_ERROR, which is what a
                    // blank name gets.
                    throw new Exception("The supplied Smartcard Reader Name is invalid");
                }

                if (!TaltaRen.HSOSVersionHelper.IsWindows8OrGreater() && !TaltaRen.HSOSVersionHelper.IsWindowsServer())
                {
                    // Client is using Windows 7 or some other OS we don't
                    // know how to get this info above.
                    // Neither Windare 7 or below 
                    // support this SCardGetReaderDeviceInstanceId.
                    retVal = SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE;
                    supportedReader = true;
                    throw new Exception("This version of Windows does not support this feature. All readers treated as supported.");
                }

                // 512 zeroed bytes hold the instance ID. RespBufSz gives winscard the capacity and
                // comes back as the length written.
                RespBuf = Enumerable.Repeat((byte)0, (int)512).ToArray();
                RespBufSz = 512;

                // Get the Reader Device Instance ID.
                //
                retVal = SCardGetReaderDeviceInstanceId(hContext, readerName, RespBuf, ref RespBufSz);

                if (retVal != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    retVal = SCardFunctionReturnCodes.SCARD_E_UNSUPPORTED_FEATURE;
                    supportedReader = true;
                    // log the message that we're unable to determine if the card is supported or not, but
                    // we'll treat it as a supported reader anyway.
                    throw new Exception($"Failed during SCardGetDeviceTypeId - 0x{retVal:X} - {WinScardErrorString(retVal)}");
                }

                // The last byte of the returned length is taken as the terminating NUL and left
                // out.
                deviceIDEntry = Encoding.ASCII.GetString(RespBuf, 0, (int)RespBufSz - 1);

                //Client will check if reader name is ISO based UICC....
                if (readerName.ToUpper().Contains("MICROSOFT UICC ISO READER"))
                {
                    unsupportedReasonMask |= HSUnsupportedReader.ReaderName;
                }

                if (deviceIDEntry.ToUpper().Contains("SWD\\UICCISO"))
                {
                    unsupportedReasonMask |= HSUnsupportedReader.DeviceInstanceID;
                }

                // Get registry information for this device.
                //
                if (TaltaRen.HSSetupAPI.GetPnPDevicePropertiesByDeviceID(deviceIDEntry, ref properties) == TaltaRen.CommonReturnCode.SUCCESS)
                {
                    if (properties.ContainsKey(TaltaRen.HSSetupDiGetDeviceRegistryPropertyEnum.DriverDesc))
                    {
                        description = (String)properties[TaltaRen.HSSetupDiGetDeviceRegistryPropertyEnum.DriverDesc];

                        if (!String.IsNullOrWhiteSpace(description) && description.ToUpper().Contains("UICC ISO DEVICE"))
                        {
                            unsupportedReasonMask |= HSUnsupportedReader.DeviceDescription;
                        }
                    }

                    if (properties.ContainsKey(TaltaRen.HSSetupDiGetDeviceRegistryPropertyEnum.HardwareID))
                    {
                        // The HardwareID entry must be a List<String>. Any other type throws
                        // InvalidCastException, and the catch returns SCARD_F_INTERNAL_ERROR with
                        // properties null and the reader still marked supported.
                        hardwareIDs = (List<String>)properties[TaltaRen.HSSetupDiGetDeviceRegistryPropertyEnum.HardwareID];

                        if (hardwareIDs != null)
                        {
                            foreach (String hwID in hardwareIDs)
                            {
                                if (hwID.ToUpper().Contains("ROOT\\UICCISO"))
                                {
                                    unsupportedReasonMask |= HSUnsupportedReader.HardwareID;
                                }
                            }
                        }
                    }

                }

                if (unsupportedReasonMask == HSUnsupportedReader.Supported)
                {
                    supportedReader = true;
                }
                else
                {
                    supportedReader = false;
                }

            }
            catch (Exception exp)
            {
                // The property dictionary is discarded on every failure.
                properties = null;

                if (retVal == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    retVal = SCardFunctionReturnCodes.SCARD_F_INTERNAL_ERROR;
                }

                LogManager.GetCurrentClassLogger()?.Error($"Exception occurred determining if Smartcard Reader is of supported type - {exp.Message}");
            }

            return retVal;
        }

        #endregion
		#endregion
	}
}
