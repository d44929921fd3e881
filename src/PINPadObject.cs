/*
 * Finds a pinpad driver class at run time by its full type name. It looks first in the assembly
 * that holds this code, then in a driver DLL in the folder of the assembly containing PTxEngine.
 * The Type found is used three ways: to construct the driver as IPINPad, to call its static
 * GetDriverConfigObject, and to call its static SetDriverConfigObject. Each entry point switches
 * on PTxCorePINPadDriverType with the same type name and DLL file per driver, so a new driver
 * needs a matching case in all three switches. Every failure inside those switches leaves as a
 * PTxCoreException carrying the original message and exception type name.
 */
using System;
using System.IO;
using System.Reflection;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// Holds no state and caches nothing, so each call resolves the driver type again from scratch.
    /// </summary>
    internal static class PINPadObject
    {
        /// <summary>
        /// Attempt to get Type object for pinpad driver
        /// </summary>
        private static Type GetPinpadType(string typeName, string dllName)
        {
            // Path.GetDirectoryName returns the folder without a trailing separator, which is why
            // every DLL name passed in starts with a backslash. For example, a folder ending in
            // App plus "\Driver.dll" gives a path ending in App\Driver.dll.
            string installFolder = Path.GetDirectoryName(Assembly.GetAssembly(typeof(PTxEngine)).Location);
            // GetExecutingAssembly is the assembly holding this class, so a driver type compiled
            // into it is used in preference to any DLL on disk.
            Assembly currentAssembly = Assembly.GetExecutingAssembly();

            // Get type from executing assembly (as this is likely test harness)
            Type retVal = currentAssembly.GetType(typeName);
            // A match here skips the file check entirely, so no DLL is needed for such a type.
            if (retVal != null) return retVal;

            // Load the PINPad driver DLL
            if (File.Exists(installFolder + dllName))
            {
                // LoadFile takes the exact path. The GetType call below returns null if the DLL
                // does not define that full, case-sensitive name.
                Assembly driverAssembly = Assembly.LoadFile(installFolder + dllName);
                //Return the pinpad driver object type
                return driverAssembly.GetType(typeName);
            }
            // Null means neither location had the type, and each caller decides whether that is an
            // error.
            return null;
        }

        /// <summary>
        /// Create pinpad object using type definitns in runtime config XML file
        /// </summary>
        internal static IPINPad CreatePinpadObj(PTxCoreConfig configObj, TagsObject tagsObj)
        {
            // Stays null unless a driver case constructs an object. The check after the switch
            // turns null into an exception, so this method never returns null.
            IPINPad retVal = null;

            try
            {
                // Comms agent mode takes priority. When it is on, the configured driver type is
                // not read at all.
                if (configObj.CommsAgent.EnableCommsAgent) return new CommsAgentPINPadObject(configObj, tagsObj);

                switch (configObj.PINPad.PINPadDriverType)
                {
                    // No pinpad
                    case PTxCorePINPadDriverType.None:
                        // Choosing no pinpad is an error here, unlike in the config getter and
                        // setter, where None returns null or does nothing.
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.UNABLE_TO_OPEN_PINPAD_DRIVER));

                    // Ingenico CPX_8
                    case PTxCorePINPadDriverType.IngenicoCPX8:
                        // Activator.CreateInstance with these two arguments needs the driver class
                        // to have a public constructor taking the config and tags objects. An
                        // exception thrown by that constructor arrives wrapped in
                        // TargetInvocationException.
                        Type ingenicoCPX8Type = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.IngenicoCPX.IngenicoCPXPINPad", "\\CybeVoIngenicoCPX.dll");
                        if (ingenicoCPX8Type != null)
                            retVal = (IPINPad)Activator.CreateInstance(ingenicoCPX8Type, configObj, tagsObj);
                        break;

                    // Ingenico RBA
                    case PTxCorePINPadDriverType.IngenicoRBA:
                        Type ingenicoRBAType = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.IngenicoRBA.IngenicoRBAPINPad", "\\CybeVoIngenicoRBA.dll");
                        if (ingenicoRBAType != null)
                            retVal = (IPINPad)Activator.CreateInstance(ingenicoRBAType, configObj, tagsObj);
                        break;

                    // Modularity_MP3
                    case PTxCorePINPadDriverType.Modularity_MP3:
                        Type modularityMP3Type = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity.ModularityMP3PINPad", "\\CybeVoModularityMP3.dll");
                        if (modularityMP3Type != null)
                            retVal = (IPINPad)Activator.CreateInstance(modularityMP3Type, configObj, tagsObj);
                        break;
                    
                    // UICPP 791
                    case PTxCorePINPadDriverType.UIC_PP791:
                        Type pp791Type = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.UICPP791.UICPP791PINPad", "\\CybeVoUICPP791.dll");
                        if (pp791Type != null)
                            retVal = (IPINPad)Activator.CreateInstance(pp791Type, configObj, tagsObj);
                        break;

                    // VeriFone CXPI
                    case PTxCorePINPadDriverType.VeriFone_CXPI:
                        Type cxpiType = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneCXPI.VeriFoneCXPIPINPad", "\\CybeVoVeriFoneCXPI.dll");
                        if (cxpiType != null)
                            retVal = (IPINPad)Activator.CreateInstance(cxpiType, configObj, tagsObj);
                        break;

                    // VeriFone XPI
                    case PTxCorePINPadDriverType.VeriFone_XPI:
                        Type veriFoneXPIType = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI.VeriFoneXPIPINPad", "\\CybeVoVeriFoneXPI.dll");
                        if (veriFoneXPIType != null)
                            retVal = (IPINPad)Activator.CreateInstance(veriFoneXPIType, configObj, tagsObj);
                        break;

                    // Reached for any enum value that has no case in this switch.
                    default:
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_UnknownIPINPad));
                }

                // Covers a type that could not be found in either location. A class that does not
                // implement IPINPad fails earlier, at the cast, with InvalidCastException, and
                // that is rewrapped below.
                if (retVal == null)
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_UnknownIPINPad));
            }
            catch (TargetInvocationException te)
            {
                // Reflection wraps exceptions thrown inside the driver constructor, so the inner
                // exception's message and type name are reported instead of the wrapper's.
                throw new PTxCoreException(te.InnerException.Message, te.InnerException.GetType().Name);
            }
            catch (Exception ex)
            {
                // Also catches the PTxCoreExceptions thrown inside the try and rebuilds them from
                // their message, so the type name passed on for those is PTxCoreException.
                throw new PTxCoreException(ex.Message, ex.GetType().Name);
            }

            return retVal;
        }

        /// <summary>
        /// Get Pinpad Driver config object using reflection
        /// </summary>
        /// <param name="pinpadDriverType"></param>
        internal static object GetPinpadDriverConfigObject(PTxCorePINPadDriverType pinpadDriverType)
        {
            // Invoke(null, null) means GetDriverConfigObject must be a static method with no
            // parameters on the driver class.
            try
            {
                switch (pinpadDriverType)
                {
                    // No pinpad
                    case PTxCorePINPadDriverType.None:
                        // No pinpad means no driver config, so callers get null rather than an
                        // error.
                        return null;

                    // Ingenico CPX_8
                    case PTxCorePINPadDriverType.IngenicoCPX8:
                        // When the type is not found, the case breaks and the method ends at the
                        // final return null, so a missing DLL looks the same to callers as
                        // choosing no pinpad.
                        Type ingenicoCPX8Type = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.IngenicoCPX.IngenicoCPXPINPad", "\\CybeVoIngenicoCPX.dll");
                        if (ingenicoCPX8Type != null)
                            return ingenicoCPX8Type.GetMethod("GetDriverConfigObject").Invoke(null, null);
                        break;

                    // Ingenico RBA
                    case PTxCorePINPadDriverType.IngenicoRBA:
                        Type ingenicoRBAType = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.IngenicoRBA.IngenicoRBAPINPad", "\\CybeVoIngenicoRBA.dll");
                        if (ingenicoRBAType != null)
                            return ingenicoRBAType.GetMethod("GetDriverConfigObject").Invoke(null, null);
                        break;

                    // Modularity_MP3
                    case PTxCorePINPadDriverType.Modularity_MP3:
                        Type modularityMP3Type = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity.ModularityMP3PINPad", "\\CybeVoModularityMP3.dll");
                        if (modularityMP3Type != null)
                            return modularityMP3Type.GetMethod("GetDriverConfigObject").Invoke(null, null);
                        break;

                    // UICPP791
                    case PTxCorePINPadDriverType.UIC_PP791:
                        Type pp791Type = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.UICPP791.UICPP791PINPad", "\\CybeVoUICPP791.dll");
                        if (pp791Type != null)
                            return pp791Type.GetMethod("GetDriverConfigObject").Invoke(null, null);
                        break;

                    // VeriFone CXPI
                    case PTxCorePINPadDriverType.VeriFone_CXPI:
                        Type cxpiType = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneCXPI.VeriFoneCXPIPINPad", "\\CybeVoVeriFoneCXPI.dll");
                        if (cxpiType != null)
                            return cxpiType.GetMethod("GetDriverConfigObject").Invoke(null, null);
                        break;

                    // VeriFone XPI
                    case PTxCorePINPadDriverType.VeriFone_XPI:
                        Type veriFoneXPIType = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI.VeriFoneXPIPINPad", "\\CybeVoVeriFoneXPI.dll");
                        if (veriFoneXPIType != null)
                            return veriFoneXPIType.GetMethod("GetDriverConfigObject").Invoke(null, null);
                        break;

                    // Unknown enum values throw here, and the generic catch below rethrows that
                    // with the same message.
                    default:
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_UnknownIPINPad));
                }
            }
            catch (TargetInvocationException te)
            {
                // Exceptions thrown inside the driver's GetDriverConfigObject come wrapped by
                // reflection and are unwrapped here.
                throw new PTxCoreException(te.InnerException.Message, te.InnerException.GetType().Name);
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(ex.Message, ex.GetType().Name);
            }
            // Reached only when a driver case could not resolve its type.
            return null;
        }

        /// <summary>
        /// Set Pinpad Driver config object using reflection
        /// </summary>
        /// <param name="pinpadDriverType"></param>
        /// <param name="driverConfigObj"></param>
        internal static void SetPinpadDriverConfigObject(PTxCorePINPadDriverType pinpadDriverType, object driverConfigObj)
        {
            // The config object is passed as the single argument to a static
            // SetDriverConfigObject. Its runtime type must suit that method's parameter, or Invoke
            // throws an ArgumentException that the catch below rewraps.
            try
            {
                switch (pinpadDriverType)
                {
                    // No pinpad
                    case PTxCorePINPadDriverType.None:
                        // With no pinpad there is no driver to hold the config, so the call
                        // returns without error.
                        return;

                    // Ingenico CPX_8
                    case PTxCorePINPadDriverType.IngenicoCPX8:
                        // If the driver type cannot be resolved, the case breaks without error and
                        // the config is simply not applied.
                        Type ingenicoCPX8Type = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.IngenicoCPX.IngenicoCPXPINPad", "\\CybeVoIngenicoCPX.dll");
                        if (ingenicoCPX8Type != null)
                            ingenicoCPX8Type.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { driverConfigObj });
                        break;

                    // Ingenico RBA
                    case PTxCorePINPadDriverType.IngenicoRBA:
                        Type ingenicoRBAType = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.IngenicoRBA.IngenicoRBAPINPad", "\\CybeVoIngenicoRBA.dll");
                        if (ingenicoRBAType != null)
                            ingenicoRBAType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { driverConfigObj });
                        break;

                    // Modularity_MP3
                    case PTxCorePINPadDriverType.Modularity_MP3:
                        Type modularityMP3Type = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.Modularity.ModularityMP3PINPad", "\\CybeVoModularityMP3.dll");
                        if (modularityMP3Type != null)
                            modularityMP3Type.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { driverConfigObj });
                        break;

                    // UIC PP791
                    case PTxCorePINPadDriverType.UIC_PP791:
                        Type pp791Type = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.UICPP791.UICPP791PINPad", "\\CybeVoUICPP791.dll");
                        if (pp791Type != null)
                            pp791Type.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { driverConfigObj });
                        break;

                    // VeriFone CXPI
                    case PTxCorePINPadDriverType.VeriFone_CXPI:
                        Type cxpiType = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneCXPI.VeriFoneCXPIPINPad", "\\CybeVoVeriFoneCXPI.dll");
                        if (cxpiType != null)
                            cxpiType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { driverConfigObj });
                        break;

                    // VeriFone XPI
                    case PTxCorePINPadDriverType.VeriFone_XPI:
                        Type veriFoneXPIType = GetPinpadType("TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI.VeriFoneXPIPINPad", "\\CybeVoVeriFoneXPI.dll");
                        if (veriFoneXPIType != null)
                            veriFoneXPIType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { driverConfigObj });
                        break;

                    // Any enum value without a case is rejected, unlike None, which is accepted
                    // silently.
                    default:
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTXERR_UnknownIPINPad));
                }
            }
            catch (TargetInvocationException te)
            {
                // Unwraps exceptions thrown inside the driver's SetDriverConfigObject so the
                // caller sees the driver's own message.
                throw new PTxCoreException(te.InnerException.Message, te.InnerException.GetType().Name);
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(ex.Message, ex.GetType().Name);
            }
        }
    }
}
