/*
 * Maps a configured host driver kind to a concrete driver class, then either builds an IHost
 * instance from it or calls its static methods that read and write per-merchant or per-terminal
 * driver settings. The class is found inside the engine's own assembly or in a separate driver DLL
 * beside it. All three entry points resolve the type through GetHostType and reach the driver only
 * through reflection, so the engine has no compile-time reference to any driver class. Failures
 * inside each entry point's try block become PTxCoreException, and reflection's
 * TargetInvocationException is unwrapped so the caller sees the driver's own message and exception
 * type name.
 */
using System;

using System.Reflection;
using System.IO;
using TELNOVO.PaymentTransactionEngine.HostDrivers;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

#pragma warning disable 1591

namespace TELNOVO.PaymentTransactionEngine
{
    internal static class HostObject
    {
        /// <summary>
        /// Returns the Type named by typeName, or null when it cannot be found. The executing
        /// assembly is searched first, so a driver compiled into the engine is used in preference
        /// to a DLL on disk. Only if that search fails is dllName loaded from the folder holding
        /// the assembly that defines PTxEngine. Each call repeats the lookup and the file check.
        /// </summary>
        private static Type GetHostType(string typeName, string dllName)
        {
            // GetDirectoryName returns the folder without a trailing separator, which is why every
            // dllName passed in starts with a backslash. For an engine loaded from dir\Engine.dll,
            // hostPath is dir and the probed file is dir\Driver.dll.
            string hostPath = Path.GetDirectoryName(Assembly.GetAssembly(typeof(PTxEngine)).Location);
            Assembly pTxEngineAssembly = Assembly.GetExecutingAssembly();
            // Assembly.GetType returns null rather than throwing when the name is absent, which
            // the null check below relies on.
            Type hostType = pTxEngineAssembly.GetType(typeName);

            if (hostType != null) return hostType;
            else
            {
                // A missing file yields null instead of an exception, and each caller decides
                // whether that counts as an error.
                if (File.Exists(hostPath + dllName))
                {
                    // LoadFile takes the full path built above. If the DLL exists but does not
                    // contain typeName, GetType returns null and callers treat that the same as a
                    // missing file. A file that cannot be loaded as an assembly throws, and that
                    // exception reaches the caller's catch blocks.
                    Assembly hostAssembly = Assembly.LoadFile(hostPath + dllName);
                    return hostAssembly.GetType(typeName);
                }
                else return null;
            }
        }

        /// <summary>
        /// Builds the host driver chosen by configObj.Host.HostDriverType, passing the same
        /// configuration, tag store and PIN pad objects to the driver's constructor. Failures in
        /// the selection and construction step all surface as PTxCoreException: an unsupported
        /// kind, a type that cannot be found, a constructor that throws, or a type that does not
        /// implement IHost. After a driver is created, the tag store's TransactionState is set to
        /// -1 before the driver is returned.
        /// </summary>
        internal static IHost CreateHostObj(PTxCoreConfig configObj, TagsObject tagsObj, IPINPad pinpadObj)
        {
            IHost hostObj = null;

            try
            {
                // Each supported case resolves the driver type and creates it only if the type was
                // found. A case that finds nothing leaves hostObj null for the check after the
                // switch.
                switch (configObj.Host.HostDriverType)
                {
                    // Asking for a host while the engine is in Configure mode is rejected. This
                    // throw sits inside the try, so the general catch below rewraps it into a new
                    // PTxCoreException carrying the same message and the type name
                    // PTxCoreException.
                    case PTxCoreHostDriverType.Configure:
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ConfigurationMode));
                    case PTxCoreHostDriverType.ChaseISO:
                        // Activator.CreateInstance picks the public constructor that takes these
                        // three arguments in this order. A driver without such a constructor
                        // throws MissingMethodException, which the general catch converts. The
                        // same pattern repeats in every case below, differing only in the type
                        // name and the DLL file.
                        Type ChaseISOHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.ChasePNSISO.ChasePNSISOHost", "\\B2DrvChaseISO.dll");
                        if (ChaseISOHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(ChaseISOHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.CredoraxAPI:
                        Type CredoraxAPIHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.CredoraxAPI.CredoraxAPIHost", "\\B2DrvCredoraxAPI.dll");
                        if (CredoraxAPIHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(CredoraxAPIHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.ElavonEncompass:
                        Type ElavonEncompassHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.ElavonEncompass.ElavonEncompassHost", "\\B2DrvElavonEnc.dll");
                        if (ElavonEncompassHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(ElavonEncompassHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.ElavonISO:
                        Type ElavonISOHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.ElavonISO.ElavonISOHost", "\\B2DrvElavonISO.dll");
                        if (ElavonISOHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(ElavonISOHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.GPIEastISO:
                        Type GPIEastISOHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO.GPIEastISOHost", "\\B2DrvGPIEastISO.dll");
                        if (GPIEastISOHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(GPIEastISOHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.GPIEastText:
                        Type GPIEastTextHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastText.GPIEastTextHost", "\\B2DrvGPIEastText.dll");
                        if (GPIEastTextHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(GPIEastTextHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.GPIGlobalTransport:
                        Type GPIGlobalTransportHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIGlobalTransport.GPIGlobalTransportHost", "\\B2DrvGPIGT.dll");
                        if (GPIGlobalTransportHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(GPIGlobalTransportHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.GPINorth:
                        Type GPINorthHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPINorth.GPINorthHost", "\\B2DrvGPINorth.dll");
                        if (GPINorthHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(GPINorthHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.GPIEnterpriseHub:
                        Type GPIEnterpriseHubHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEnterpriseHub.GPIEnterpriseHubHost", "\\B2DrvGPIEnterpriseHub.dll");
                        if (GPIEnterpriseHubHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(GPIEnterpriseHubHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.GPIUcsApi:
                        Type GPIUcsApiHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIUcsApi.GPIUcsApiHost", "\\B2DrvGPIUcsApi.dll");
                        if (GPIUcsApiHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(GPIUcsApiHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.NBSEpos:
                        Type NBSEposHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.NBSEpos.NBSEposHost", "\\B2DrvNBSEpos.dll");
                        if (NBSEposHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(NBSEposHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    case PTxCoreHostDriverType.ULTLV:
                        Type ULTLVHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.ULTLV.ULTLVHost", "\\B2DrvULTLV.dll");
                        if (ULTLVHostType != null)
                            hostObj = (IHost)Activator.CreateInstance(ULTLVHostType, new object[] { configObj, tagsObj, pinpadObj });
                        break;
                    default:
                        // A kind added to PTxCoreHostDriverType but not listed here lands in
                        // default and is reported as an invalid host driver.
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidHostDriver));
                }

                // Catches every case where GetHostType returned null (no type in the engine, no
                // DLL, or a DLL without the type) and reports it with the same error as an unknown
                // kind.
                if (hostObj == null) throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidHostDriver));
            }
            catch (TargetInvocationException ex)
            {
                // Exceptions thrown by the driver's constructor arrive wrapped by reflection.
                // Unwrapping them reports the driver's real message and exception type name
                // instead of the generic reflection wrapper.
                throw new PTxCoreException(ex.InnerException.Message, ex.InnerException.GetType().Name);
            }
            catch (Exception ex)
            {
                // Any other failure is rewrapped with its message and the name of its type. This
                // includes the PTxCoreExceptions thrown inside the try and an InvalidCastException
                // when the created object is not an IHost.
                throw new PTxCoreException(ex.Message, ex.GetType().Name);
            }

            // Runs only after a driver was created, since every failure inside the try leaves by
            // throwing. It sets TransactionState to -1 in the tag store, which the new driver also
            // received.
            tagsObj.SetIntValue(TagsObject.Element.TransactionState, -1);

            return hostObj;
        }

        /// <summary>
        /// Fetches the settings object a driver keeps for a merchant, a terminal, or both, by
        /// calling that driver type's public static GetDriverConfigObject through reflection. The
        /// target is null because the method is static. The object comes back untyped, and its
        /// shape is defined by the driver. Unlike CreateHostObj, a driver type that cannot be found
        /// returns null rather than throwing.
        /// </summary>
        internal static object GetHostDriverConfigObject(PTxCoreHostDriverType hostDriverType, string merchantID, string terminalID)
        {
            try
            {
                switch (hostDriverType)
                {
                    // Returns null at once without resolving any driver type.
                    case PTxCoreHostDriverType.Configure:
                        return null;
                    // Arguments differ per driver and must match that driver's
                    // GetDriverConfigObject parameters in number and order. Some drivers take both
                    // IDs, some only the merchant ID, and most only the terminal ID. This case
                    // builds a two-element array, merchantID then terminalID. A mismatch throws
                    // from Invoke and is rewrapped by the general catch.
                    case PTxCoreHostDriverType.ChaseISO:
                        Type ChaseISOHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.ChasePNSISO.ChasePNSISOHost", "\\B2DrvChaseISO.dll");
                        // GetMethod returns null if the type has no public method of that name, so
                        // the Invoke then throws NullReferenceException, which the general catch
                        // converts. An overloaded name makes GetMethod throw
                        // AmbiguousMatchException instead.
                        if (ChaseISOHostType != null)
                            return ChaseISOHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { merchantID, terminalID });
                        break;
                    case PTxCoreHostDriverType.CredoraxAPI:
                        Type CredoraxAPIHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.CredoraxAPI.CredoraxAPIHost", "\\B2DrvCredoraxAPI.dll");
                        if (CredoraxAPIHostType != null)
                            return CredoraxAPIHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { merchantID });
                        break;
                    case PTxCoreHostDriverType.ElavonEncompass:
                        Type ElavonEncompassHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.ElavonEncompass.ElavonEncompassHost", "\\B2DrvElavonEnc.dll");
                        if (ElavonEncompassHostType != null)
                            return ElavonEncompassHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { terminalID });
                        break;
                    case PTxCoreHostDriverType.ElavonISO:
                        Type ElavonISOHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.ElavonISO.ElavonISOHost", "\\B2DrvElavonISO.dll");
                        if (ElavonISOHostType != null)
                            return ElavonISOHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { terminalID });
                        break;
                    case PTxCoreHostDriverType.GPIEastISO:
                        Type GPIEastISOHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO.GPIEastISOHost", "\\B2DrvGPIEastISO.dll");
                        if (GPIEastISOHostType != null)
                            return GPIEastISOHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { terminalID });
                        break;
                    case PTxCoreHostDriverType.GPIEastText:
                        Type GPIEastTextHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastText.GPIEastTextHost", "\\B2DrvGPIEastText.dll");
                        if (GPIEastTextHostType != null)
                            return GPIEastTextHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { merchantID, terminalID });
                        break;
                    case PTxCoreHostDriverType.GPIGlobalTransport:
                        Type GPIGlobalTransportHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIGlobalTransport.GPIGlobalTransportHost", "\\B2DrvGPIGT.dll");
                        if (GPIGlobalTransportHostType != null)
                            return GPIGlobalTransportHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { merchantID });
                        break;
                    case PTxCoreHostDriverType.GPINorth:
                        Type GPINorthHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPINorth.GPINorthHost", "\\B2DrvGPINorth.dll");
                        if (GPINorthHostType != null)
                            return GPINorthHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { terminalID });
                        break;
                    case PTxCoreHostDriverType.GPIEnterpriseHub:
                        Type GPIEnterpriseHubHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEnterpriseHub.GPIEnterpriseHubHost", "\\B2DrvGPIEnterpriseHub.dll");
                        if (GPIEnterpriseHubHostType != null)
                            return GPIEnterpriseHubHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { terminalID });
                        break;
                    case PTxCoreHostDriverType.GPIUcsApi:
                        Type GPIUcsApiHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIUcsApi.GPIUcsApiHost", "\\B2DrvGPIUcsApi.dll");
                        if (GPIUcsApiHostType != null)
                            return GPIUcsApiHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { terminalID });
                        break;
                    case PTxCoreHostDriverType.NBSEpos:
                        Type NBSEposHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.NBSEpos.NBSEposHost", "\\B2DrvNBSEpos.dll");
                        if (NBSEposHostType != null)
                            return NBSEposHostType.GetMethod("GetDriverConfigObject").Invoke(null, new object[] { terminalID });
                        break;
                    // ULTLV is a valid kind, but here it returns null without resolving any driver
                    // type, the same as Configure.
                    case PTxCoreHostDriverType.ULTLV:
                        return null;
                    default:
                        // Unknown kinds throw. Because this throw is inside the try, the general
                        // catch rewraps it and keeps the message.
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidHostDriver));
                }
            }
            catch (TargetInvocationException ex)
            {
                // If GetDriverConfigObject itself throws, Invoke wraps the exception. Unwrapping
                // it passes on the driver's own message and exception type name.
                throw new PTxCoreException(ex.InnerException.Message, ex.InnerException.GetType().Name);
            }
            catch (Exception ex)
            {
                throw new PTxCoreException(ex.Message, ex.GetType().Name);
            }
            // Reached only when a case breaks because its driver type could not be resolved, so a
            // missing driver reads as having no settings rather than as an error.
            return null;
        }

        /// <summary>
        /// Stores driverConfigObj for a merchant, a terminal, or both, by calling the driver type's
        /// public static SetDriverConfigObject through reflection. It mirrors
        /// GetHostDriverConfigObject case by case, passing the same identifier arguments with
        /// driverConfigObj appended last. The object is passed on unchecked, so it must be of a
        /// type that driver's method accepts. Otherwise Invoke throws ArgumentException, which is
        /// rewrapped.
        /// </summary>
        internal static void SetHostDriverConfigObject(PTxCoreHostDriverType hostDriverType, string merchantID, string terminalID, object driverConfigObj)
        {
            try
            {
                switch (hostDriverType)
                {
                    // Configure and ULTLV return without touching any driver, matching their null
                    // result on the read side.
                    case PTxCoreHostDriverType.Configure:
                        return;
                    case PTxCoreHostDriverType.ChaseISO:
                        Type ChaseISOHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.ChasePNSISO.ChasePNSISOHost", "\\B2DrvChaseISO.dll");
                        // When the driver type cannot be resolved, the case simply breaks, so the
                        // write is skipped without any error.
                        if (ChaseISOHostType != null)
                            ChaseISOHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { merchantID, terminalID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.CredoraxAPI:
                        Type CredoraxAPIHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.CredoraxAPI.CredoraxAPIHost", "\\B2DrvCredoraxAPI.dll");
                        if (CredoraxAPIHostType != null)
                            CredoraxAPIHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { merchantID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.ElavonEncompass:
                        Type ElavonEncompassHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.ElavonEncompass.ElavonEncompassHost", "\\B2DrvElavonEnc.dll");
                        if (ElavonEncompassHostType != null)
                            ElavonEncompassHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { terminalID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.ElavonISO:
                        Type ElavonISOHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.ElavonISO.ElavonISOHost", "\\B2DrvElavonISO.dll");
                        if (ElavonISOHostType != null)
                            ElavonISOHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { terminalID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.GPIEastISO:
                        Type GPIEastISOHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastISO.GPIEastISOHost", "\\B2DrvGPIEastISO.dll");
                        if (GPIEastISOHostType != null)
                            GPIEastISOHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { terminalID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.GPIEastText:
                        Type GPIEastTextHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEastText.GPIEastTextHost", "\\B2DrvGPIEastText.dll");
                        if (GPIEastTextHostType != null)
                            GPIEastTextHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { merchantID, terminalID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.GPIGlobalTransport:
                        Type GPIGlobalTransportHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIGlobalTransport.GPIGlobalTransportHost", "\\B2DrvGPIGT.dll");
                        if (GPIGlobalTransportHostType != null)
                            GPIGlobalTransportHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { merchantID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.GPINorth:
                        Type GPINorthHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPINorth.GPINorthHost", "\\B2DrvGPINorth.dll");
                        if (GPINorthHostType != null)
                            GPINorthHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { terminalID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.GPIEnterpriseHub:
                        Type GPIEnterpriseHubHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIEnterpriseHub.GPIEnterpriseHubHost", "\\B2DrvGPIEnterpriseHub.dll");
                        if (GPIEnterpriseHubHostType != null)
                            GPIEnterpriseHubHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { terminalID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.GPIUcsApi:
                        Type GPIUcsApiHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.GPIUcsApi.GPIUcsApiHost", "\\B2DrvGPIUcsApi.dll");
                        if (GPIUcsApiHostType != null)
                            GPIUcsApiHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { terminalID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.NBSEpos:
                        Type NBSEposHostType = GetHostType("TELNOVO.PaymentTransactionEngine.HostDrivers.NBSEpos.NBSEposHost", "\\B2DrvNBSEpos.dll");
                        if (NBSEposHostType != null)
                            NBSEposHostType.GetMethod("SetDriverConfigObject").Invoke(null, new object[] { terminalID, driverConfigObj });
                        break;
                    case PTxCoreHostDriverType.ULTLV:
                        return;
                    default:
                        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidHostDriver));
                }
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps exceptions raised inside the driver's SetDriverConfigObject so the
                // caller sees the driver's message and exception type name.
                throw new PTxCoreException(ex.InnerException.Message, ex.InnerException.GetType().Name);
            }
            catch (Exception ex)
            {
                // Covers the invalid-kind throw and reflection failures such as a missing method
                // or an argument mismatch.
                throw new PTxCoreException(ex.Message, ex.GetType().Name);
            }
        }
    }
}
