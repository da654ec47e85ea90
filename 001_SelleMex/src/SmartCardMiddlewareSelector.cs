/*
 * Middleware vendor identifiers and the factory callback signature that builds an SCard from a
 * card context, reader, attributes, applet list and DLL.
 */
using System;
using BravaRaAPI;


namespace SelleMex
{
    public enum SCardMiddleware
    {
        UNKNOWN = 0,
        NONE = UNKNOWN,
        GEMALTO = 1,
        OBERTHUR,
        /// <summary>
        /// MAX aliases OBERTHUR, which implicitly takes the value 2.
        /// </summary>
        MAX = OBERTHUR
    }

    public delegate SCard OnCreateDLLSmartCardDelegate(IntPtr hCardContext, HSSCardReader cardRdr, SCardAttribs cardAttribs, System.Collections.Generic.List<AppletDetails> supportedApplets, SCardCppDll activeDLL);
}
