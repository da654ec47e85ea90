/*
 * Reads an XML configuration file into properties: log file paths and options, debug console
 * settings, and a list of SCardInfo records with one record per complete SmartCard entry.
 * LoadConfigFile loads the document into XmlDoc and stores the root XPath. It then calls
 * ParseLoggingInformation, ParseDebugInformation, ParseSmartCardDetailInformation and the virtual
 * ParseSpecializedContent in that order, and each of these reads the shared XmlDoc and
 * _xmlRootPath. Card DLL associations are built through the virtual ParseDLLAssociation and
 * OnCreateDLLAssociation, so a derived class can change how associations are made and can add its
 * own sections. Results are CommonReturnCode values cast to int, with raw 3 and 6 for some
 * failures.
 */
using TaltaRen;
using BravaRaAPI;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace SelleMex
{
    public class SmartCardConfigXml
    {
        /// <summary>
        /// Holds the document only from a successful load onward. It is set back to null when
        /// LoadConfigFile ends in any non-success, and after that every Parse method returns
        /// UNINITIALIZED.
        /// </summary>
        protected XmlDocument XmlDoc;
        /// <summary>
        /// This root path is prefixed to every section query. With a root of "/Root", logging is
        /// read from "/Root/Logging" and cards from "/Root/SmartCardDetails/SmartCard".
        /// </summary>
        protected string _xmlRootPath;

        /// <summary>
        /// These defaults stand for "nothing loaded". The card list object is created only here, so
        /// later loads append to the same list.
        /// </summary>
        public SmartCardConfigXml()
        {
            ConfigFileName = null;
            XmlDoc = null;
            LogFilePath = null;
            LogFileOptions = 0;
            StoreLastLogFile = false;
            LogFilePathOTDLL = null;
            StoreLastOTDLLLog = false;
            LogFilePathGEMDLL = null;
            StoreLastGEMDLLLog = false;
            LogFilePathCertGenDLL = null;
            StoreLastCertGenDLLLog = false;
            DebugConsole = false;
            DebugConsoleWidth = 0;
            DebugConsoleHeight = 0;
            SmartCardInfoList = new List<SCardInfo>();
        }

        /// <summary>
        /// Assigned only after XmlDoc.Load succeeds, so a file that cannot be read or parsed leaves
        /// the earlier name in place.
        /// </summary>
        public string ConfigFileName
        {
            get;
            private set;
        }

        public string LogFilePath
        {
            get;
            set;
        }

        /// <summary>
        /// A flags value. ParseLoggingInformation ORs tokens into the current value instead of
        /// replacing it, so a second load adds to the options of the first.
        /// </summary>
        public LogOptions LogFileOptions
        {
            get;
            set;
        }

        public bool StoreLastLogFile
        {
            get;
            set;
        }

        public string LogFilePathOTDLL
        {
            get;
            set;
        }

        public bool StoreLastOTDLLLog
        {
            get;
            set;
        }

        public string LogFilePathGEMDLL
        {
            get;
            set;
        }

        public bool StoreLastGEMDLLLog
        {
            get;
            set;
        }

        public string LogFilePathCertGenDLL
        {
            get;
            set;
        }

        public bool StoreLastCertGenDLLLog
        {
            get;
            set;
        }

        public bool DebugConsole
        {
            get;
            set;
        }

        /// <summary>
        /// Zero means the setting was absent or could not be parsed; the same holds for the height.
        /// </summary>
        public int DebugConsoleWidth
        {
            get;
            set;
        }

        public int DebugConsoleHeight
        {
            get;
            set;
        }

        /// <summary>
        /// Only a getter, but callers still get the live list and can add or remove entries.
        /// </summary>
        public List<SCardInfo> SmartCardInfoList
        {
            get;
        }

        /// <summary>
        /// Only the smart card details and specialized content decide the result; missing logging
        /// or debug sections just log a warning. A failure of either gives FAIL.
        /// </summary>
        public int LoadConfigFile(string xmlFile, string xmlRootPath)
        {
            int rc = (int)CommonReturnCode.SUCCESS;
            string errorStr;

            try
            {
                // XmlDoc must be set before the Parse methods run, as each returns UNINITIALIZED
                // when it is null. The reader is closed even when the file fails to load.
                using (XmlReader reader = XmlReader.Create(xmlFile))
                {
                    XmlDoc = new XmlDocument();
                    XmlDoc.Load(reader);
                    XmlDoc.PreserveWhitespace = false;
                }

                // Set before parsing so the card parser's error text can name the file.
                ConfigFileName = xmlFile;

                _xmlRootPath = xmlRootPath;

                //Parse the xml file for logging information.
                rc = ParseLoggingInformation();
                // A logging failure only warns. rc is overwritten by the next step, so this result
                // never reaches the caller.
                if (rc != (int)CommonReturnCode.SUCCESS)
                {
                    errorStr = ("Failed to parse config file for Logging information. Is logging Node present?");
                    Console.WriteLine((Utilities.__FUNCTION__) + " : " + errorStr);
                    LogManager.GetCurrentClassLogger()?.Warn(errorStr);
                }

                //Parse the xml file for Debuginformation.
                rc = ParseDebugInformation();
                if (rc != (int)CommonReturnCode.SUCCESS)
                {
                    errorStr = ("Failed to parse config file for Debug information. Is debug Node present?");
                    Console.WriteLine((Utilities.__FUNCTION__) + " : " + errorStr);
                    LogManager.GetCurrentClassLogger()?.Warn(errorStr);
                }

                //Parse the xml file for SmartCard information.
                rc = ParseSmartCardDetailInformation();
                // Any non-success from card parsing is reported as FAIL. This includes INVALID
                // when no SmartCard nodes exist and the raw 3 from a failing card.
                if (rc != (int)CommonReturnCode.SUCCESS)
                {
                    errorStr = ("Failed to parse config file for Smartcard Details. Can not continue.");
                    Console.WriteLine((Utilities.__FUNCTION__) + " : " + errorStr);
                    LogManager.GetCurrentClassLogger()?.Error(errorStr);

                    rc = (int)CommonReturnCode.FAIL;
                }

                //Parse specialized content from derived class(es).
                if (ParseSpecializedContent() != (int)CommonReturnCode.SUCCESS)
                {
                    // This runs even after card parsing has failed. Its own failure also gives
                    // FAIL, so at this point rc can only be SUCCESS or FAIL.
                    errorStr = ("Failed to parse config file for Specialized content. Can not continue.");
                    Console.WriteLine((Utilities.__FUNCTION__) + " : " + errorStr);
                    LogManager.GetCurrentClassLogger()?.Error(errorStr);

                    rc = (int)CommonReturnCode.FAIL;
                }
            }
            catch (Exception ex)
            {
                errorStr = string.Format("Exception occurred - {0}", ex.Message);
                Console.WriteLine((Utilities.__FUNCTION__) + " : " + errorStr);
                LogManager.GetCurrentClassLogger()?.Error(errorStr);

                // Only failures of XmlReader.Create or XmlDoc.Load land here, such as a missing
                // file or malformed XML. The Parse methods catch their own exceptions and return
                // codes instead.
                rc = (int)CommonReturnCode.CALLFAIL;
            }
            finally
            {
                if (rc != (int)CommonReturnCode.SUCCESS)
                {
                    // Only the document is dropped. Properties and cards already set by the parse
                    // steps keep their values.
                    XmlDoc = null;
                }
            }

            return rc;
        }

        protected int ParseLoggingInformation()
        {
            int rc = (int)CommonReturnCode.SUCCESS;
            string errorStr;

            // Calling this before a successful load, or after a failed one, returns UNINITIALIZED
            // and changes nothing.
            if (XmlDoc == null)
            {
                return (int)CommonReturnCode.UNINITIALIZED;
            }

            try
            {
                XmlNode xmlTag = XmlDoc.SelectSingleNode(_xmlRootPath + "/Logging");
                if (xmlTag != null)
                {
                    XmlNode logInfo = xmlTag.SelectSingleNode("LogFilePath");
                    // A missing LogFilePath element falls back to the built-in file name.
                    LogFilePath = logInfo?.InnerText ?? "SmatCardUtility.log";
                    try
                    {
                        // The flag comes from the first attribute of LogFilePath, whatever its
                        // name. A missing element gives "false", and so does an attribute read
                        // that throws.
                        errorStr = logInfo?.Attributes[0]?.InnerText ?? "false";
                    }
                    catch (Exception)
                    {
                        errorStr = "false";
                    }
                    // Convert.ToBoolean accepts only "true" or "false", in any case and with
                    // surrounding spaces. Other text such as "yes" throws into the outer catch,
                    // which returns CALLFAIL and leaves the options and DLL log settings below
                    // unparsed.
                    StoreLastLogFile = Convert.ToBoolean(errorStr);

                    logInfo = xmlTag.SelectSingleNode("LogOptions");
                    if (logInfo != null)
                    {
                        string[] opts;

                        errorStr = logInfo.InnerText;
                        // Tokens are split on '|' and uppercased but not trimmed. "info|Error"
                        // gives INFO | ERROR, while " WARN" matches no case and is ignored. ALL
                        // and ALLDBG add the combined option sets.
                        opts = errorStr.Split('|');
                        foreach (string opt in opts)
                        {
                            errorStr = opt.ToUpper();
                            switch (errorStr)
                            {
                                case "INFO":
                                    LogFileOptions |= LogOptions.INFO;
                                    break;
                                case "WARN":
                                    LogFileOptions |= LogOptions.WARN;
                                    break;
                                case "ERROR":
                                    LogFileOptions |= LogOptions.ERROR;
                                    break;
                                case "DEBUG":
                                    LogFileOptions |= LogOptions.DEBUG;
                                    break;
                                case "CONSOLE":
                                    LogFileOptions |= LogOptions.CONSOLE;
                                    break;
                                case "ALL":
                                    LogFileOptions |= LogOptions.NONVERBOSE_OPTIONS;
                                    break;
                                case "ALLDBG":
                                    LogFileOptions |= LogOptions.VERBOSE_OPTIONS;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // DEFAULT_OPTIONS is used only when the LogOptions element is absent. An
                        // empty element leaves the options as they were, which is 0 on a first
                        // load.
                        LogFileOptions = LogOptions.DEFAULT_OPTIONS;
                    }

                    logInfo = xmlTag.SelectSingleNode("LogFilePathOTDLL");
                    // The DLL log paths stay null when their element is missing; no default name
                    // is given, unlike the main log file.
                    LogFilePathOTDLL = logInfo?.InnerText;
                    try
                    {
                        errorStr = logInfo?.Attributes[0]?.InnerText ?? "false";
                    }
                    catch (Exception)
                    {
                        errorStr = "false";
                    }
                    StoreLastOTDLLLog = Convert.ToBoolean(errorStr);

                    logInfo = xmlTag.SelectSingleNode("LogFilePathGEMDLL");
                    LogFilePathGEMDLL = logInfo?.InnerText;
                    try
                    {
                        errorStr = logInfo?.Attributes[0]?.InnerText ?? "false";
                    }
                    catch (Exception)
                    {
                        errorStr = "false";
                    }
                    StoreLastGEMDLLLog = Convert.ToBoolean(errorStr);

                    logInfo = xmlTag.SelectSingleNode("LogFilePathCertGenDLL");
                    LogFilePathCertGenDLL = logInfo?.InnerText;
                    try
                    {
                        errorStr = logInfo?.Attributes[0]?.InnerText ?? "false";
                    }
                    catch (Exception)
                    {
                        errorStr = "false";
                    }
                    StoreLastCertGenDLLLog = Convert.ToBoolean(errorStr);
                }
                else
                {
                    //Since the xml file didn't have valid logging information - set it up with some defaults.
                    LogFilePath = "SmatCardUtility.log";
                    // With no Logging section at all, StoreLastLogFile becomes true, unlike the
                    // false used when only the attribute is missing. The DLL log properties are
                    // not touched in this branch.
                    LogFileOptions = LogOptions.DEFAULT_OPTIONS;
                    StoreLastLogFile = true;
                }
            }
            catch (Exception ex)
            {
                errorStr = string.Format("Exception occurred - {0}", ex.Message);
                Console.WriteLine((Utilities.__FUNCTION__) + " : " + errorStr);
                LogManager.GetCurrentClassLogger()?.Error(errorStr);

                // LoadConfigFile treats this code as a warning only.
                rc = (int)CommonReturnCode.CALLFAIL;
            }

            return rc;
        }

        protected int ParseDebugInformation()
        {
            int rc = (int)CommonReturnCode.SUCCESS;
            string errorStr;

            if (XmlDoc == null)
            {
                return (int)CommonReturnCode.UNINITIALIZED;
            }

            try
            {
                var xmlTag = XmlDoc.SelectSingleNode(_xmlRootPath + "/DebugConsole");
                if (xmlTag != null)
                {
                    try
                    {
                        // The console switch is the first attribute of DebugConsole, whatever its
                        // name.
                        errorStr = xmlTag?.Attributes[0]?.InnerText ?? "false";
                    }
                    catch (Exception)
                    {
                        errorStr = "false";
                    }
                    errorStr = errorStr.ToUpper();
                    // Only TRUE or FALSE in any case reach Convert.ToBoolean, so this step cannot
                    // throw. Any other text, including an empty attribute, turns the console off.
                    if (errorStr == "TRUE" || errorStr == "FALSE")
                    {
                        DebugConsole = Convert.ToBoolean(errorStr);
                    }
                    else
                    {
                        DebugConsole = false;
                    }

                    var debugInfo = xmlTag.SelectSingleNode("DebugConsoleWidth");
                    if (debugInfo != null)
                    {
                        try
                        {
                            // Non-numeric, empty or out-of-range text throws and is caught here,
                            // giving 0. An element text of "800" gives 800.
                            DebugConsoleWidth = Convert.ToInt32(debugInfo.InnerText);
                        }
                        catch (Exception)
                        {
                            DebugConsoleWidth = 0;
                        }
                    }
                    else
                    {
                        DebugConsoleWidth = 0;
                    }

                    debugInfo = xmlTag.SelectSingleNode("DebugConsoleHeight");
                    if (debugInfo != null)
                    {
                        try
                        {
                            DebugConsoleHeight = Convert.ToInt32(debugInfo.InnerText);
                        }
                        catch (Exception)
                        {
                            DebugConsoleHeight = 0;
                        }
                    }
                    else
                    {
                        DebugConsoleHeight = 0;
                    }
                }
                else
                {
                    // With no DebugConsole element, all three debug settings are reset, so values
                    // from an earlier load do not remain.
                    DebugConsole = false;
                    DebugConsoleWidth = 0;
                    DebugConsoleHeight = 0;
                }
            }
            catch (Exception ex)
            {
                errorStr = string.Format("Exception occurred - {0}", ex.Message);
                Console.WriteLine((Utilities.__FUNCTION__) + " : " + errorStr);
                LogManager.GetCurrentClassLogger()?.Error(errorStr);

                rc = (int)CommonReturnCode.CALLFAIL;
            }

            return rc;
        }

        protected int ParseSmartCardDetailInformation()
        {
            int rc = (int)CommonReturnCode.SUCCESS;
            string errorStr;

            if (XmlDoc == null)
            {
                return (int)CommonReturnCode.UNINITIALIZED;
            }

            try
            {
                // Every SmartCard element is processed, in document order.
                XmlNodeList xmlCardTags = XmlDoc.SelectNodes(_xmlRootPath + "/SmartCardDetails/SmartCard");
                if (xmlCardTags != null && xmlCardTags.Count > 0)
                {
                    /*
                     * For each smart card tag, create the details of the card.
                     */
                    foreach (XmlNode cardTag in xmlCardTags)
                    {
                        // Each card has its own try. An exception, such as non-numeric
                        // MaxCertificates or Serial text, is logged, sets rc to 3 and drops only
                        // that card. The loop then goes on to the next card.
                        try
                        {
                            List<DllAssociation> assocs = null;
                            XmlNode elem = null;
                            string uniqueID = null;

                            bool hasSerial = false;
                            uint serialStart = 0;
                            uint serialEnd = 0;

                            XmlNode xNode = cardTag.SelectSingleNode("ID");
                            if (xNode != null)
                            {
                                uniqueID = xNode.InnerText;
                            }
                            else
                            {
                                // A card without an ID is skipped with nothing logged. Each
                                // required element below is handled the same way through continue.
                                continue;
                            }

                            //Since there are two APIs to be supporterd - each card will need an association
                            //to the appropriate API for operation. Parse all the associations to operational
                            //APIs and create associations between card and API. Then parse information 
                            //specific to the card.
                            xNode = cardTag.SelectSingleNode("Associations");
                            // The Associations element is required. If it has no Association
                            // children, the card is still kept with a null association list.
                            if (xNode != null)
                            {
                                XmlNodeList defs = xNode.SelectNodes("Association");
                                if (defs != null && defs.Count > 0)
                                {
                                    foreach (XmlNode assoc in defs)
                                    {
                                        // Each call adds to assocs, so the entries of every
                                        // Association node are kept for the card.
                                        rc = ParseDLLAssociation(assoc, ref assocs);
                                        if (rc != (int)CommonReturnCode.SUCCESS)
                                        {
                                            // The first failing Association stops this card's
                                            // loop. The card is then skipped, and any associations
                                            // built so far are dropped.
                                            break;
                                        }
                                    }

                                    if (rc != (int)CommonReturnCode.SUCCESS)
                                    {
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                continue;
                            }

                            string atrString;
                            string manf;
                            string cardType;
                            string series;
                            string seriesDesc;
                            SCardFeatures features;

                            int maxCerts = 0;
                            KeySizes keySizes = 0;

                            // The elements required from here on are ATR, Manufacturer, CardType,
                            // CardSeries, CardSeriesDescription, and CardFeatures with both
                            // MaxCertificates and KeySizes.
                            xNode = cardTag.SelectSingleNode("ATR");
                            if (xNode != null)
                            {
                                atrString = xNode.InnerText;
                            }
                            else
                            {
                                continue;
                            }

                            xNode = cardTag.SelectSingleNode("Manufacturer");
                            if (xNode != null)
                            {
                                manf = xNode.InnerText;
                            }
                            else
                            {
                                continue;
                            }

                            xNode = cardTag.SelectSingleNode("CardType");
                            if (xNode != null)
                            {
                                cardType = xNode.InnerText;
                            }
                            else
                            {
                                continue;
                            }

                            xNode = cardTag.SelectSingleNode("CardSeries");
                            if (xNode != null)
                            {
                                series = xNode.InnerText;
                            }
                            else
                            {
                                continue;
                            }

                            xNode = cardTag.SelectSingleNode("CardSeriesDescription");
                            if (xNode != null)
                            {
                                seriesDesc = xNode.InnerText;
                            }
                            else
                            {
                                continue;
                            }

                            xNode = cardTag.SelectSingleNode("CardFeatures");
                            if (xNode != null)
                            {
                                elem = xNode.SelectSingleNode("MaxCertificates");
                                if (elem != null)
                                {
                                    // Text that is not an int throws into the per-card catch, so
                                    // the card is lost instead of defaulting to 0.
                                    maxCerts = Convert.ToInt32(elem.InnerText);
                                }
                                else
                                {
                                    continue;
                                }

                                elem = xNode.SelectSingleNode("KeySizes");
                                if (elem != null)
                                {
                                    // The value is a comma-separated list of integers. Each one is
                                    // cast to KeySizes and ORed in, and integer parsing allows
                                    // surrounding spaces. "1, x, 4" gives 1 | 4 = 5, with "x"
                                    // dropped. A list with no valid numbers leaves keySizes at 0,
                                    // and the card is still kept.
                                    string[] sizes = elem.InnerText.Split(',');
                                    if (sizes != null)
                                    {
                                        foreach (string val in sizes)
                                        {
                                            try
                                            {
                                                keySizes |= (KeySizes)Convert.ToInt32(val);
                                            }
                                            catch (Exception)
                                            {
                                                //Do nothing with this failure.
                                            }
                                        }
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    continue;
                                }

                                features = new SCardFeatures()
                                {
                                    KeySizes = keySizes,
                                    MaxCertificates = maxCerts
                                };
                            }
                            else
                            {
                                continue;
                            }

                            xNode = cardTag.SelectSingleNode("Serial");
                            if (xNode != null)
                            {
                                // hasSerial stays true only when both From and To exist; otherwise
                                // both bounds become 0. From 100 and To 200 give (true, 100, 200),
                                // while only From gives (false, 0, 0). Negative or non-numeric
                                // text throws into the per-card catch, which drops the card. With
                                // no Serial element the card has no range.
                                hasSerial = true;

                                elem = xNode.SelectSingleNode("From");
                                if (elem != null)
                                {
                                    serialStart = Convert.ToUInt32(elem.InnerText);
                                }
                                else
                                {
                                    hasSerial = false;
                                }

                                elem = xNode.SelectSingleNode("To");
                                if (elem != null)
                                {
                                    serialEnd = Convert.ToUInt32(elem.InnerText);
                                }
                                else
                                {
                                    hasSerial = false;
                                }

                                if (!hasSerial)
                                {
                                    serialStart = 0;
                                    serialEnd = 0;
                                }
                            }

                            // Every branch that leaves a required value unset ends in continue, so
                            // all of these are assigned when this point is reached.
                            var initStruct = new SCardInfoInit()
                            {
                                UniqueId = uniqueID,
                                Associations = assocs,
                                ATRString = atrString,
                                Manfacturer = manf,
                                CardType = cardType,
                                CardSeriesString = series,
                                CardSeriesDesc = seriesDesc,
                                CardFeatures = features,
                                HasSerial = hasSerial,
                                SerialStart = serialStart,
                                SerialEnd = serialEnd
                            };

                            // Cards are appended to the list, which is not cleared here. Entries
                            // that share an ID are all kept.
                            SmartCardInfoList.Add(new SCardInfo(initStruct));
                        }
                        catch (Exception ex)
                        {
                            errorStr = string.Format("Exception occurred (2) - {0}", ex.Message);
                            Console.WriteLine((Utilities.__FUNCTION__) + " : " + errorStr);
                            LogManager.GetCurrentClassLogger()?.Error(errorStr);

                            // A raw 3, which LoadConfigFile reports as FAIL like any other
                            // non-success.
                            rc = 3;
                        }
                    }//foreach (XmlNode cardTag in xmlCardTags)
                }
                else
                {
                    // With no SmartCard nodes, nothing is added and INVALID is returned.
                    // LoadConfigFile turns this into FAIL.
                    errorStr = string.Format("Failed to locate XML Path '{0}/SmartCardDetails/SmartCard' in XML configuration file '{1}'",
                        _xmlRootPath, ConfigFileName);
                    Console.WriteLine((Utilities.__FUNCTION__) + " : " + errorStr);
                    LogManager.GetCurrentClassLogger()?.Error(errorStr);

                    rc = (int)CommonReturnCode.INVALID;
                }
            }
            catch (Exception ex)
            {
                errorStr = string.Format("Exception occurred (1) - {0}", ex.Message);
                Console.WriteLine((Utilities.__FUNCTION__) + " : " + errorStr);
                LogManager.GetCurrentClassLogger()?.Error(errorStr);

                // Reached only by failures outside the per-card try, such as an invalid XPath
                // built from _xmlRootPath.
                rc = (int)CommonReturnCode.CALLFAIL;
            }

            return rc;
        }

        //This method parses a single DLL association from the xml file. It is the virtual method.
        protected virtual int ParseDLLAssociation(XmlNode assocNode, ref List<DllAssociation> dllAssocs)
        {
            int rc = (int)CommonReturnCode.SUCCESS;

            try
            {
                AtrMode mode = AtrMode.UNKNOWN;

                // Reads the AssociatedCardDllID children of one Association node and appends one
                // association per child with a valid ATRMode. Results are added to the list shared
                // through ref.
                if (assocNode == null)
                {
                    return (int)CommonReturnCode.FAIL;
                }

                // The list is created on the first call for a card. Later Association nodes of the
                // same card then add to that same object through ref.
                dllAssocs = dllAssocs ?? new List<DllAssociation>();

                // If there are no AssociatedCardDllID children, the loop does not run, nothing is
                // added, and SUCCESS is returned.
                XmlNodeList defNodes = assocNode.SelectNodes("AssociatedCardDllID");
                if (defNodes == null)
                {
                    return 3;
                }

                foreach (XmlNode node in defNodes)
                {
                    string id = node.InnerText;
                    rc = (int)CommonReturnCode.SUCCESS;

                    // The ATRMode attribute is matched case-sensitively. "gemalto", or a child
                    // without the attribute, counts as INVALID.
                    switch (node.Attributes["ATRMode"]?.Value)
                    {
                        case "OBERTHUR":
                            mode = AtrMode.OBERTHUR;
                            break;
                        case "GEMALTO":
                            mode = AtrMode.GEMALTO;
                            break;
                        default:
                            rc = (int)CommonReturnCode.INVALID;
                            break;
                    }

                    // A missing or invalid mode skips this node only; rc is reset for each node,
                    // so it stays non-success only when the last node fails.
                    if (rc != (int)CommonReturnCode.SUCCESS)
                    {
                        continue;
                    }

                    // The factory receives the mode, the child's text as the ID, and the enclosing
                    // Association node.
                    var assoc = OnCreateDLLAssociation(mode, id, assocNode);
                    if (assoc != null)
                    {
                        dllAssocs.Add(assoc);
                        rc = (int)CommonReturnCode.SUCCESS;
                    }
                    else
                    {
                        // A null from the factory marks this child INITIALIZE, but the next child
                        // resets rc.
                        rc = (int)CommonReturnCode.INITIALIZE;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred - {0}", ex.Message));

                // A raw 6 is returned on any exception. Associations already added stay in the
                // list, though the caller then drops the card.
                rc = 6;
            }

            return rc;
        }

        protected virtual DllAssociation OnCreateDLLAssociation(AtrMode ATRMode, string assocID, XmlNode assocNode)
        {
            try
            {
                // The default factory. A constructor exception is logged and null is returned,
                // which ParseDLLAssociation records as INITIALIZE.
                return new SupportedDllAssociation(ATRMode, assocID);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger()?.Error(string.Format("Exception occurred - {0}", ex.Message));
            }

            return null;
        }

        //This method will begin parsing specialized content. This method is virtual.
        protected virtual int ParseSpecializedContent()
        {
            // The default adds nothing. An override runs after card parsing and can read XmlDoc
            // and _xmlRootPath, and a non-success result makes LoadConfigFile return FAIL.
            return (int)CommonReturnCode.SUCCESS;
        }
    }
}
