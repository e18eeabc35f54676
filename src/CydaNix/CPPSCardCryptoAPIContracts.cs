/*
 * Loads a native PIV signing library, picking the 32-bit or 64-bit DLL by pointer size, binds its
 * nine named exports to delegates, and wraps each native call in a method that checks the library
 * is loaded, turns failures into Win32 or HRESULT style int codes and logs exceptions through
 * NLog. Callers start with InitializePIVExtension, which checks the Windows version, loads and
 * maps the library and then initializes the native signing environment; UninitializePIVExtension
 * tears these down in reverse order. The module handle, loaded flag, library name, delegates and
 * initialized flag are all static and guarded by one lock, so every instance and subclass shares
 * one native library. The two signing helpers copy a managed hash into unmanaged memory, call the
 * native signer, copy the returned signature back into a managed array and free both native
 * buffers. Subclasses supply the abstract signing, freeing and session members.
 */
namespace CydaNix
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using NLog;
    using HSUtils;

    /// <summary>
    /// The class keeps no instance fields; all library state is static, so every subclass and
    /// instance sees the same loaded module and delegates, and the lock in _guard serializes every
    /// native call made through them.
    /// </summary>
    public abstract class CPPSCardCryptoAPIContract
    {
        /// <summary>
        /// Note the parameter order: hashData comes before hashAlgorithm here, while
        /// OnCPPSignHashGeneratingPKCS1v1_5ByteArrayEx takes hashAlgorithm first, so the two must
        /// be swapped when one forwards to the other.
        /// </summary>
        protected abstract int SignHashGeneratingPKCS1v1_5Signature(string readerName, string keyContainerName, string pinNumber, SCardSignOptions options, byte[] hashData, string hashAlgorithm, out byte[] signature);

        /// <summary>
        /// Both signing helpers call this from their finally blocks whenever the native signer
        /// handed back a non-zero signature pointer, so the override decides how that native buffer
        /// is released; OnCPPFreeDigitalSignatureResult is the helper that reaches the mapped
        /// native export.
        /// </summary>
        protected abstract void FreeDigitalSignatureResult(ref IntPtr signature);

        /// <summary>
        /// The matching helper OnCPPSmartCardRequiresPIVPinCaching uses 0 for "pin caching
        /// required" and a non-zero code for "not required" or for a failure, the reverse of a
        /// boolean reading.
        /// </summary>
        protected abstract int SmartCardRequiresPIVPinCaching(string readerName);

        /// <summary>
        /// Public entry point that takes a managed certificate, whereas the shown helper
        /// OnCPPInitSigningSession takes a raw certificate context pointer and writes the native
        /// session handle through a ref parameter.
        /// </summary>
        public abstract int InitSigningSession(string readerName, string pinNumber, X509Certificate2 signingCert, out SigningSessionDetails outSigningSessionDetails);

        /// <summary>
        /// Takes the session details by ref, in line with OnCPPUninitSigningSession, which passes
        /// the native session handle by ref so the native side can change it.
        /// </summary>
        public abstract int UninitSigningSession(ref SigningSessionDetails signingSessionDetails);

        /// <summary>
        /// Intializes the Shared Context State
        /// </summary>
        /// <returns>Returns 0 for success, non-zero on failure</returns>
        public static int InitializePIVExtension()
        {
            // retval carries the first specific error code; the catch only replaces it with
            // NTE_FAIL while it is still 0, so a non-zero code from LoadLibrary or
            // InitSigningEnvironment is what the caller receives.
            int retval = 0;

            // Monitor locks are re-entrant for the owning thread, so the nested LoadLibrary,
            // OnMapDLLMethods and InitSigningEnvironment calls, which each lock _guard again, do
            // not deadlock; the outer lock also stops two threads from loading the library at the
            // same time.
            lock (_guard)
            {
                try
                {
                    // Needs Windows 10.0 build 1507 or later; below that, or when the version
                    // can't be read, this returns WINVER_UNSUPPORTED and leaves the library and
                    // flags untouched. The return inside try still releases the lock.
                    if (!IsWindowsVersionOrGreater(10, 0, 1507, 0))
                    {
                        return WINVER_UNSUPPORTED;
                    }

                    // A repeat call is a no-op that returns ALREADY_INITIALIZED rather than 0, so
                    // a caller that only needs the extension running should accept either value.
                    if (_isPIVExtensionInitialized == true)
                    {
                        return ALREADY_INITIALIZED;
                    }

                    // LoadLibrary also maps every native export; when it fails it has already
                    // unloaded the module and cleared _isLibraryLoaded, so the catch below has
                    // nothing left to free.
                    retval = LoadLibrary();
                    if (0 != retval)
                    {
                        throw new ApplicationException("Failed to load PIV Extension library");
                    }

                    // ENABLE_PIV3S is the only option passed; a non-zero native result stays in
                    // retval and is thrown so the catch unloads the library that is still loaded
                    // at this point.
                    retval = InitSigningEnvironment(SCardInitOptions.ENABLE_PIV3S);
                    if (0 != retval)
                    {
                        throw new ApplicationException("InitSigningEnvironment failed");
                    }

                    // Set only as the last step, so the flag is true only after loading, mapping
                    // and environment setup have all returned 0.
                    _isPIVExtensionInitialized = true;
                }

                catch (Exception exc)
                {
                    // Example: if the library loads but InitSigningEnvironment returns a non-zero
                    // code, that code is kept; if an exception is thrown before any code was set,
                    // retval becomes NTE_FAIL.
                    if (retval == 0)
                    {
                        retval = NTE_FAIL;
                    }

                    // Rolls back a partly finished init, such as a loaded library whose
                    // environment setup failed, so a later InitializePIVExtension starts from an
                    // unloaded state.
                    if (_isLibraryLoaded == true)
                    {
                        UnloadLibrary();
                    }
                    _isPIVExtensionInitialized = false;

                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }

                return retval;
            }
        }

        /// <summary>
        /// Uninitalizes the PIV provider
        /// </summary>
        /// <returns>Returns 0 on successful unloading of provider, non-zero on failure.</returns>
        public static int UninitializePIVExtension()
        {
            // Same error convention as InitializePIVExtension: a specific code set before the
            // throw is returned, and NTE_FAIL is only the fallback.
            int retval = 0;

            lock (_guard)
            {
                try
                {
                    // This check uses build 1709; when it fails the method returns
                    // WINVER_UNSUPPORTED and the library stays loaded and marked initialized.
                    if (!IsWindowsVersionOrGreater(10, 0, 1709, 0))
                    {
                        return WINVER_UNSUPPORTED;
                    }

                    // Calling this when nothing is initialized returns ALREADY_UNINITIALIZED and
                    // changes no state.
                    if (_isPIVExtensionInitialized == false)
                    {
                        return ALREADY_UNINITIALIZED;
                    }

                    // Need to give time to the extension to finish off any running operations
                    Thread.Sleep(500);

                    // A failing environment teardown is only logged; the method still goes on to
                    // unload the library, and retval is then overwritten by UnloadLibrary's
                    // result, so the teardown code is not what the caller gets back.
                    retval = UninitSigningEnvironment();
                    if(retval != 0)
                    {
                        string errorMessage = string.Format("Failed to Uninitailze the PIV Signing extensions. Error Code: {0}", retval);
                        LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                    }

                    // UnloadLibrary clears _hModule, _isLibraryLoaded and _PIVExtensionLibrary in
                    // its finally block, so those fields read as unloaded after this call even if
                    // freeing the module failed.
                    retval = UnloadLibrary();
                    if (0 != retval)
                    {
                        throw new ApplicationException("Failed to unload PIV Extension library");
                    }

                    // Both sleeps run while _guard is held, so on the success path this method
                    // blocks for at least 500 + 500 = 1000 ms, and every other caller into this
                    // class waits that long as well.
                    _isPIVExtensionInitialized = false;

                    // Need to give time to the extension to finish off any running operations
                    Thread.Sleep(500);

                }
                catch (Exception exc)
                {
                    // A specific code, such as the non-zero result from UnloadLibrary, is kept;
                    // only a throw with retval still 0 maps to NTE_FAIL.
                    if (retval == 0)
                    {
                        retval = NTE_FAIL;
                    }

                    // After the unload-failure throw, _isLibraryLoaded has already been cleared by
                    // UnloadLibrary, so this branch only acts when an exception arrives while the
                    // module is still marked loaded.
                    if (_isLibraryLoaded == true)
                    {
                        UnloadLibrary();
                    }

                    // Cleared on every failure as well, so the next InitializePIVExtension
                    // attempts a fresh load instead of returning ALREADY_INITIALIZED.
                    _isPIVExtensionInitialized = false;

                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
                return retval;
            }

        }

        /// <summary>
        /// Loads appropriate provider
        /// </summary>
        /// <returns>Returns 0 on success, non-zero on failure</returns>
        protected static int LoadLibrary()
        {
            // result ends up as the load error, the mapping code from OnMapDLLMethods, or NTE_FAIL
            // when an exception occurred without either being set.
            int result = 0;

            lock (_guard)
            {
                try
                {
                    string pivExtensionLibrary = "";
                    // A process can only load a native DLL built for its own bitness; IntPtr.Size
                    // is 4 in a 32-bit process and 8 in a 64-bit one, and this picks the file name
                    // to match.
                    if (IntPtr.Size == 4)
                    {
                        pivExtensionLibrary = "HSSCardCrypto32.dll";
                    }
                    else if(IntPtr.Size == 8)
                    {
                        pivExtensionLibrary = "HSSCardCrypto64.dll";
                    }

                    // A zero module handle is treated as a failed load; the handle is stored in
                    // the shared field before the check.
                    _hModule = Utilities.loadLibrary(pivExtensionLibrary);
                    if (_hModule == IntPtr.Zero)
                    {
                        // The last Win32 error is read straight after the load attempt, before
                        // anything else runs; if it is 0 the catch below turns the result into
                        // NTE_FAIL.
                        result = Marshal.GetLastWin32Error();
                        throw new ApplicationException("Failed to load " + pivExtensionLibrary);
                    }

                    // Both are set before mapping because OnMapDLLMethods refuses to run unless
                    // _isLibraryLoaded is true, and the catch relies on the same flag to know the
                    // module has to be freed.
                    _isLibraryLoaded = true;
                    _PIVExtensionLibrary = pivExtensionLibrary;

                    // Any export that can't be mapped fails the whole load: the catch unloads the
                    // module and returns the mapping code, which is E_POINTER for a missing or
                    // unconvertible export.
                    result = OnMapDLLMethods();
                    if(0 != result)
                    {
                        throw new ApplicationException("Failed to Map the required DLL methods");
                    }
                }

                catch (Exception exc)
                {
                    // Frees a module that loaded but couldn't be mapped, leaving _hModule, the
                    // flag and the name in their empty state.
                    if (_isLibraryLoaded == true)
                    {
                        UnloadLibrary();
                    }

                    if (result == 0)
                    {
                        result = NTE_FAIL;
                    }
                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }

                return result;
            }
        }

        /// <summary>
        /// Unloads the loaded library
        /// </summary>
        /// <returns>Returns 0 on success, non-zero on failure</returns>
        protected static int UnloadLibrary()
        {
            // result is the only value returned; code only steers whether
            // Marshal.GetLastWin32Error is used to fill result.
            int result = 0;
            CommonReturnCode code = CommonReturnCode.SUCCESS;

            lock (_guard)
            {
                try
                {
                    // Both the handle and the flag must say loaded; if either does not, the call
                    // is reported as already unloaded.
                    if (_hModule != IntPtr.Zero && _isLibraryLoaded == true)
                    {

                        // Utilities.freeLibrary reports through CommonReturnCode instead of a
                        // bool; any value other than SUCCESS is raised as a CommonException.
                        code = Utilities.freeLibrary(_hModule);
                        if (code != CommonReturnCode.SUCCESS)
                        {
                            throw new CommonException("Failed to successfully unloaded library " + _PIVExtensionLibrary);
                        }
                    }
                    else
                    {
                        // Example: on a second UnloadLibrary in a row this branch runs, code
                        // becomes INVALID_HANDLE, the GetLastWin32Error step is skipped because
                        // code is no longer SUCCESS, and the method returns NTE_FAIL.
                        throw new CommonException("Library already unloaded", CommonReturnCode.INVALID_HANDLE);
                    }
                }
                catch (Exception exc)
                {
                    // The comparison is on the exact type, so only a CommonException itself, not a
                    // type derived from it, contributes its returnCode.
                    if (exc.GetType() == typeof(CommonException))
                    {
                        code = (exc as CommonException).returnCode;
                    }

                    // When no specific CommonReturnCode is known, the Win32 last error becomes the
                    // result; if that is also 0, the next check turns it into NTE_FAIL.
                    if (code == CommonReturnCode.SUCCESS && result == 0)
                    {
                        code = CommonReturnCode.DLL_FREE_FAILED;
                        result = Marshal.GetLastWin32Error();
                    }

                    if (result == 0)
                    {
                        result = NTE_FAIL;
                    }
                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
                finally
                {
                    // Runs on every path, including a failed free, so afterwards the shared state
                    // always reads as unloaded and the old handle must not be used again.
                    _hModule = IntPtr.Zero;
                    _isLibraryLoaded = false;
                    _PIVExtensionLibrary = string.Empty;
                }
            }
            return result;
        }

        /// <summary>
        /// Maps the exposed DLL methods to the delegate variables
        /// </summary>
        /// <returns>Returns 0 on sucess, non-zero on failure</returns>
        protected static int OnMapDLLMethods()
        {
            // result is set just before each throw: ERROR_BAD_ARGUMENTS when no library is loaded,
            // E_POINTER for any export that can't be found or turned into a delegate, and NTE_FAIL
            // for anything else.
            int result = 0;
            IntPtr procedureAddress = IntPtr.Zero;
            lock (_guard)
            {
                try
                {
                    // Must run after LoadLibrary has set both _hModule and _isLibraryLoaded, which
                    // is why LoadLibrary sets them before calling this.
                    if (_hModule == IntPtr.Zero || _isLibraryLoaded == false)
                    {
                        result = ERROR_BAD_ARGUMENTS;
                        throw new ArgumentException("Library not initialized");
                    }

                    // The nine exports are looked up in a fixed order by their exact exported
                    // names; the first one that fails stops the mapping, so exports later in the
                    // list are not looked up at all.
                    procedureAddress = Utilities.getProcedureAddress(_hModule, "InitSigningEnvironment");
                    if (procedureAddress == IntPtr.Zero)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to map 'InitSigningEnvironment'");
                    }

                    // Marshal.GetDelegateForFunctionPointer wraps the raw address using the
                    // delegate type's Cdecl calling convention and ANSI string marshalling, so
                    // each delegate signature has to match the export's real signature.
                    _InitSigningEnvironmentDelegate = (InitSigningEnvironmentPtr)Marshal.GetDelegateForFunctionPointer(procedureAddress, typeof(InitSigningEnvironmentPtr));
                    if (_InitSigningEnvironmentDelegate == null)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to marshall 'InitSigningEnvironment' to delegate");
                    }

                    procedureAddress = Utilities.getProcedureAddress(_hModule, "UninitSigningEnvironment");
                    if (procedureAddress == IntPtr.Zero)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to map 'UninitSigningEnvironment'");
                    }

                    _UninitSigningEnvironmentDelegate = (UninitSigningEnvironmentPtr)Marshal.GetDelegateForFunctionPointer(procedureAddress, typeof(UninitSigningEnvironmentPtr));
                    if (_UninitSigningEnvironmentDelegate == null)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to marshall 'UninitSigningEnvironment' to delegate");
                    }

                    // The running-status export takes no arguments; its delegate is used by
                    // OnCPPPIV3SExtensionRunningStatus, which turns every failure into 0.
                    procedureAddress = Utilities.getProcedureAddress(_hModule, "PIV3SExtensionRunningStatus");
                    if (procedureAddress == IntPtr.Zero)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to map 'PIV3SExtensionRunningStatus'");
                    }

                    _PIV3SExtensionRunningStatusDelegate = (PIV3SExtensionRunningStatusPtr)Marshal.GetDelegateForFunctionPointer(procedureAddress, typeof(PIV3SExtensionRunningStatusPtr));
                    if (_PIV3SExtensionRunningStatusDelegate == null)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to marshall 'PIV3SExtensionRunningStatus' to delegate");
                    }

                    // The Ex export signs per call using a reader name, container name and PIN,
                    // while the session export mapped further down signs with a handle obtained
                    // from InitSigningSession.
                    procedureAddress = Utilities.getProcedureAddress(_hModule, "SignHashGeneratingPKCS1v1_5ByteArrayEx");
                    if (procedureAddress == IntPtr.Zero)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to map 'SignHashGeneratingPKCS1v1_5ByteArrayEx'");
                    }

                    _SignHashGeneratingPKCS1v1_5ByteArrayExDelegate = (SignHashGeneratingPKCS1v1_5ByteArrayExPtr)Marshal.GetDelegateForFunctionPointer(procedureAddress, typeof(SignHashGeneratingPKCS1v1_5ByteArrayExPtr));
                    if (_SignHashGeneratingPKCS1v1_5ByteArrayExDelegate == null)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to marshall 'SignHashGeneratingPKCS1v1_5ByteArrayEx' to delegate");
                    }

                    // This export releases the signature buffers that both native signing exports
                    // hand back through their ref outSignature parameter.
                    procedureAddress = Utilities.getProcedureAddress(_hModule, "FreeDigitalSignatureResult");
                    if (procedureAddress == IntPtr.Zero)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to map 'FreeDigitalSignatureResult'");
                    }

                    _FreeDigitalSignatureResultDelegate = (FreeDigitalSignatureResultPtr)Marshal.GetDelegateForFunctionPointer(procedureAddress, typeof(FreeDigitalSignatureResultPtr));
                    if (_FreeDigitalSignatureResultDelegate == null)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to marshall 'FreeDigitalSignatureResult' to delegate");
                    }

                    // The native result of this export is a bool that
                    // OnCPPSmartCardRequiresPIVPinCaching converts into a 0 or non-zero int.
                    procedureAddress = Utilities.getProcedureAddress(_hModule, "SmartCardRequiresPIVPinCaching");
                    if (procedureAddress == IntPtr.Zero)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to map 'SmartCardRequiresPIVPinCaching'");
                    }

                    _SmartCardRequiresPIVPinCachingDelegate = (SmartCardRequiresPIVPinCachingPtr)Marshal.GetDelegateForFunctionPointer(procedureAddress, typeof(SmartCardRequiresPIVPinCachingPtr));
                    if (_SmartCardRequiresPIVPinCachingDelegate == null)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to marshall 'SmartCardRequiresPIVPinCaching' to delegate");
                    }

                    // The session pair mapped here and below gives out and releases the native
                    // session handle used by the session signing export.
                    procedureAddress = Utilities.getProcedureAddress(_hModule, "InitSigningSession");
                    if (procedureAddress == IntPtr.Zero)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to map 'InitSigningSession'");
                    }

                    _InitSigningSessionDelegate = (InitSigningSessionPtr)Marshal.GetDelegateForFunctionPointer(procedureAddress, typeof(InitSigningSessionPtr));
                    if (_InitSigningSessionDelegate == null)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to marshall 'InitSigningSession' to delegate");
                    }

                    procedureAddress = Utilities.getProcedureAddress(_hModule, "UninitSigningSession");
                    if (procedureAddress == IntPtr.Zero)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to map 'UninitSigningSession'");
                    }

                    _UninitSigningSessionDelegate = (UninitSigningSessionPtr)Marshal.GetDelegateForFunctionPointer(procedureAddress, typeof(UninitSigningSessionPtr));
                    if (_UninitSigningSessionDelegate == null)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to marshall 'UninitSigningSession' to delegate");
                    }

                    procedureAddress = Utilities.getProcedureAddress(_hModule, "SigningSession_SignHashGeneratingPKCS1v1_5ByteArray");
                    if (procedureAddress == IntPtr.Zero)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to map 'SigningSession_SignHashGeneratingPKCS1v1_5ByteArray'");
                    }

                    _SigningSession_SignHashGeneratingPKCS1v1_5ByteArrayDelegate = (SigningSession_SignHashGeneratingPKCS1v1_5ByteArrayPtr)Marshal.GetDelegateForFunctionPointer(procedureAddress, typeof(SigningSession_SignHashGeneratingPKCS1v1_5ByteArrayPtr));
                    if (_SigningSession_SignHashGeneratingPKCS1v1_5ByteArrayDelegate == null)
                    {
                        result = E_POINTER;
                        throw new ApplicationException("Failed to marshall 'SigningSession_SignHashGeneratingPKCS1v1_5ByteArray' to delegate");
                    }
                }

                catch (Exception exc)
                {
                    // Exceptions thrown with a code already set keep that code; any other
                    // exception, for example one raised inside
                    // Marshal.GetDelegateForFunctionPointer, maps to NTE_FAIL.
                    if (result == 0)
                    {
                        result = NTE_FAIL;
                    }
                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
            }
            return result;
        }

        /// <summary>
        /// Nulls the Provider delegate variables
        /// </summary>
        /// <returns>Returns 0 (always)</returns>
        protected static int OnUnMapDLLMethods()
        {
            // Clears all nine delegates under the lock; afterwards every wrapper stops at its null
            // check or load check before calling into the module.
            lock (_guard)
            {
                _InitSigningEnvironmentDelegate = null;

                _UninitSigningEnvironmentDelegate = null;

                _SignHashGeneratingPKCS1v1_5ByteArrayExDelegate = null;

                _FreeDigitalSignatureResultDelegate = null;

                _PIV3SExtensionRunningStatusDelegate = null;

                _SmartCardRequiresPIVPinCachingDelegate = null;

                _InitSigningSessionDelegate = null;

                _UninitSigningSessionDelegate = null;

                _SigningSession_SignHashGeneratingPKCS1v1_5ByteArrayDelegate = null;
            }
            // Clearing can't fail, so the result is a constant 0.
            return 0;
        }
        /// <summary>
        /// Holds the DLL file name chosen by LoadLibrary, or an empty string whenever no library is
        /// loaded, since UnloadLibrary resets it.
        /// </summary>
        protected static string ActiveLibrary
        {
            get
            {
                return _PIVExtensionLibrary;
            }
        }

        /// <summary>
        /// Passing the pointer by ref gives the native free function the address of the caller's
        /// variable, so it can change that variable as well as free the buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate void FreeDigitalSignatureResultPtr(ref IntPtr signature);

        #region DLL_Native_Methods

        /// <summary>
        /// Intializes the Provider's Shared Context State
        /// </summary>
        /// <returns>Returns 0 on successful initialization, non-zero on failure</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int InitSigningEnvironmentPtr(SCardInitOptions options);

        /// <summary>
        /// Initializes the session for signing with the token/certificate
        /// </summary>
        /// <param name="readerName">Name of the smart card reader being used. This value can be obtained from the <see cref="SCardListReaders(string)"/>  method.</param>
        /// <param name="pinNumber">The device's (pivtoken's) PIN number</param>
        /// <param name="certificateContext">The certificate content obtained via the <see cref="SCardGetIdentityCertificateContext(string, ref IntPtr)"/> function</param>
        /// <param name="options">Sign options</param>
        /// <param name="outSession">The session context for signing</param>
        /// <returns>Returns 0 on sucess, non-zero on failure</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int InitSigningSessionPtr(string readerName, string pinNumber, IntPtr certificateContext, SCardSignOptions options, ref IntPtr outSession);

        /// <summary>
        /// Returns the current O/S version, service pack major value and build number
        /// </summary>
        /// <param name="versionInfo">The current O/S Version information</param>
        /// <returns>0 if query is successful, non-zero on failure</returns>
        [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion", SetLastError = true)]
        [SecurityCritical]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// Sequential Unicode layout matches the native version structure RtlGetVersion fills; it
        /// marshals to 284 bytes: five 4-byte fields (20), 128 UTF-16 characters (256), three
        /// 2-byte fields (6) and two single bytes (2).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            /// <summary>
            /// Must hold the struct's size before RtlGetVersion is called so the native side knows
            /// which layout it is filling; IsWindowsVersionOrGreater sets it from Marshal.SizeOf.
            /// </summary>
            public UInt32 OSVersionInfoSize;
            public UInt32 MajorVersion;
            public UInt32 MinorVersion;
            /// <summary>
            /// Compared against the requested build, such as 1507 or 1709, by
            /// IsWindowsVersionOrGreater.
            /// </summary>
            public UInt32 BuildNumber;
            public UInt32 PlatformId;
            /// <summary>
            /// ByValTStr with the Unicode charset makes this an inline 128-character UTF-16 buffer
            /// inside the struct rather than a pointer, which keeps the marshalled size fixed.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CSDVersion;
            /// <summary>
            /// ServicePackMajor is the only service pack field that IsWindowsVersionOrGreater
            /// compares; the others are read but not used there.
            /// </summary>
            public UInt16 ServicePackMajor;
            public UInt16 ServicePackMinor;
            public UInt16 SuiteMask;
            public byte ProductType;
            public byte Reserved;
        }

        /// <summary>
        /// Returns the status of the PIV3S buffered extension.
        /// </summary>
        /// <returns>Extension status. 0 means not running, otherwise running</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int PIV3SExtensionRunningStatusPtr();

        /// <summary>
        /// Signs a hash (of predetermined length) using the default hashing scheme (PKCS#1v1.5). This method is a CSP CPHashData, CPSignHash equivalent.
        /// </summary>
        /// <param name="readerName">Target smart card reader to use for signing</param>
        /// <param name="keyContainerName">The concerned certificate alias name, this will internally map to a unique container name (based upon certificate keyid value). This value must not be NULL.</param>
        /// <param name="pinNumber">The smart card's pin number. Must not be NULL.</param>
        /// <param name="options">Smart card signing operation options</param>
        /// <param name="hashAlgorithm">Hashing algorithm used to compute the hashData. Use the following values, or CALG_SHA1, CALG_SHA256, CALG_SHA384, CALG_SHA512. Values are: SHA1, SHA256, SHA384, SHA512.</param>
        /// <param name="hashData">Byte array for hashed content</param>
        /// <param name="hashDataSz">Size of the hash
        /// </param>
        /// <param name="outSignature">The output PKCS#v1.5 signature of the hashData</param>
        /// <param name="outSignatureSz">Size of the outSignature</param>
        /// <returns>Returns 0 on success, non-zero on failure</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int SignHashGeneratingPKCS1v1_5ByteArrayExPtr(string readerName, string keyContainerName, string pinNumber, SCardSignOptions options, uint hashAlgorithm, IntPtr hashData, uint hashDataSz, ref IntPtr outSignature, ref UInt32 outSignatureSz);

        /// <summary>
        /// Signs a hash (of predetermined length) using the default hashing scheme (PKCS#1v1.5). This method is a CSP CPHashData, CPSignHash equivalent.
        /// </summary>
        /// <param name="session">The signing session</param>
        /// <param name="certContext">The certificate content obtained via the <see cref="SCardGetIdentityCertificateContext(string, ref IntPtr)"/> function</param>
        /// <param name="options">Smart card signing operation options</param>
        /// <param name="hashAlgorithm">Hashing algorithm used to compute the hashData. Use the following values, or CALG_SHA1, CALG_SHA256, CALG_SHA384, CALG_SHA512. Values are: SHA1, SHA256, SHA384, SHA512.</param>
        /// <param name="hashData">Byte array for hashed content</param>
        /// <param name="hashDataSz">Size of the hash
        /// </param>
        /// <param name="outSignature">The output PKCS#v1.5 signature of the hashData</param>
        /// <param name="outSignatureSz">Size of the outSignature</param>
        /// <returns>Returns 0 on success, non-zero on failure</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int SigningSession_SignHashGeneratingPKCS1v1_5ByteArrayPtr(IntPtr session, IntPtr certContext, SCardSignOptions options, uint hashAlgorithm, IntPtr hashData, uint hashDataSz, ref IntPtr outSignature, ref UInt32 outSignatureSz);

        /// <summary>
        /// Returns whether the smartcard requires pin caching
        /// </summary>
        /// <param name="readerName">The 0-slot indexed reader name</param>
        /// <returns>Returns true if the smart card requires pin caching</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate bool SmartCardRequiresPIVPinCachingPtr(string readerName);

        /// <summary>
        /// Uninitializes the signing session
        /// </summary>
        /// <param name="session">Session to uninitialize</param>
        /// <returns>Returns 0 on success, non-zero on failure</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int UninitSigningSessionPtr(ref IntPtr session);

        /// <summary>
        /// Uninitializes the Provider
        /// </summary>
        /// <returns>Returns 0 on successful unintialization, non-zero on failure</returns>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        protected internal delegate int UninitSigningEnvironmentPtr();

        #endregion

        /// <summary>
        /// Each delegate field stays null until OnMapDLLMethods binds it to an export of the loaded
        /// module; the wrappers check the load state and their delegate before making a native
        /// call.
        /// </summary>
        protected static InitSigningEnvironmentPtr _InitSigningEnvironmentDelegate = null;

        protected static UninitSigningEnvironmentPtr _UninitSigningEnvironmentDelegate = null;

        /// <summary>
        /// Called by OnCPPSignHashGeneratingPKCS1v1_5ByteArrayEx with an unmanaged copy of the hash
        /// and its length.
        /// </summary>
        protected static SignHashGeneratingPKCS1v1_5ByteArrayExPtr _SignHashGeneratingPKCS1v1_5ByteArrayExDelegate = null;

        /// <summary>
        /// Called by OnCPPFreeDigitalSignatureResult to release signature buffers returned by the
        /// native signers.
        /// </summary>
        protected static FreeDigitalSignatureResultPtr _FreeDigitalSignatureResultDelegate = null;

        /// <summary>
        /// Called by OnCPPPIV3SExtensionRunningStatus; a non-zero native result means the extension
        /// is running.
        /// </summary>
        protected static PIV3SExtensionRunningStatusPtr _PIV3SExtensionRunningStatusDelegate = null;

        protected static SmartCardRequiresPIVPinCachingPtr _SmartCardRequiresPIVPinCachingDelegate = null;

        protected static InitSigningSessionPtr _InitSigningSessionDelegate = null;

        protected static UninitSigningSessionPtr _UninitSigningSessionDelegate = null;

        /// <summary>
        /// Called by OnCPPSigningSession_SignHashGeneratingPKCS1v1_5ByteArray with a session handle
        /// from InitSigningSession.
        /// </summary>
        protected static SigningSession_SignHashGeneratingPKCS1v1_5ByteArrayPtr _SigningSession_SignHashGeneratingPKCS1v1_5ByteArrayDelegate = null;

        /// <summary>
        /// Returns whether the PIV extension is initialized
        /// </summary>
        public static bool IsPIVExtensionInitialized
        {
            // True only between a fully successful InitializePIVExtension and the next
            // uninitialize or failed init.
            get { return _isPIVExtensionInitialized; }
        }

        /// <summary>
        /// Intializes the Provider's Shared Context State. The client cannot use any of the delegated methods unless the library is initialized
        /// </summary>
        /// <param name="options">The options for the session to be configurable. Only the ones starting with ENABLE are supported (for now) <see cref="SCardInitOptions"/></param>
        /// <returns>Returns 0 on successful initialization, non-zero on failure</returns>
        protected static int OnCPPInitSigningEnvironment(SCardInitOptions options)
        {
            // Same code convention as the other wrappers: specific codes are set before each throw
            // and NTE_FAIL is the fallback.
            int retval = 0;

            lock (_guard)
            {
                try
                {
                    // Requires a loaded library but not _isPIVExtensionInitialized, since
                    // InitializePIVExtension calls this before it sets that flag.
                    if (_hModule == IntPtr.Zero || _isLibraryLoaded == false)
                    {
                        retval = ERROR_INTERNAL_ERROR;
                        throw new ApplicationException("Library not initialized");
                    }

                    if (_InitSigningEnvironmentDelegate == null)
                    {
                        retval = E_POINTER;
                        throw new ApplicationException("InitSigningEnvironment function pointer not set");
                    }

                    // The native result is returned unchanged; a non-zero result is neither thrown
                    // nor logged here, so InitializePIVExtension is the one that reacts to it.
                    retval = _InitSigningEnvironmentDelegate(options);
                }
                catch (Exception exc)
                {
                    if (retval == 0)
                    {
                        retval = NTE_FAIL;
                    }
                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
            }
            return retval;
        }

        /// <summary>
        /// Forwards to OnCPPInitSigningEnvironment and adds nothing; InitializePIVExtension calls
        /// this name.
        /// </summary>
        protected static int InitSigningEnvironment(SCardInitOptions options)
        {
            return OnCPPInitSigningEnvironment(options);
        }

        /// <summary>
        /// Unintializes the Provider.
        /// </summary>
        /// <returns>Returns 0 on successful unintialization, non-zero on failure</returns>
        protected static int OnCPPUninitSigningEnvironment()
        {
            // A non-zero native result is returned without logging here; UninitializePIVExtension
            // logs it and carries on unloading.
            int retval = 0;

            lock (_guard)
            {
                try
                {
                    if (_hModule == IntPtr.Zero || _isLibraryLoaded == false)
                    {
                        retval = ERROR_INTERNAL_ERROR;
                        throw new ApplicationException("Library not initialized");
                    }

                    if (_InitSigningEnvironmentDelegate == null)
                    {
                        retval = E_POINTER;
                        throw new ApplicationException("UninitSigningEnvironment function pointer not set");
                    }

                    retval = _UninitSigningEnvironmentDelegate();
                }
                catch (Exception exc)
                {
                    if (retval == 0)
                    {
                        retval = NTE_FAIL;
                    }
                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }

            }
            return retval;
        }

        /// <summary>
        /// Forwards to OnCPPUninitSigningEnvironment; UninitializePIVExtension calls this name.
        /// </summary>
        protected static int UninitSigningEnvironment()
        {
            return OnCPPUninitSigningEnvironment();
        }

        /// <summary>
        /// Determines whether the PIV3S buffered extension is already running for a prior call request to sign a digital signature
        /// </summary>
        /// <returns>0 if not running, otherwise running</returns>
        protected static int OnCPPPIV3SExtensionRunningStatus()
        {
            // Every failure path yields 0, so a result of 0 can mean not running, library not
            // loaded or a failed call; only a successful native call can report running.
            int returnCode = 0;

            lock (_guard)
            {
                try
                {
                    // An unloaded library is logged as a warning rather than an error, and the
                    // method reports "not running".
                    if (_hModule == IntPtr.Zero || _isLibraryLoaded == false)
                    {
                        // not fatal, just log it and return.
                        LogManager.GetCurrentClassLogger()?.Warn("Library not initialized");
                        returnCode = 0;
                        return returnCode;
                    }

                    if (_PIV3SExtensionRunningStatusDelegate == null)
                    {
                        throw new ApplicationException("PIV3SExtensionRunningStatusfunction pointer not set");
                    }

                    // Any non-zero native value is passed back unchanged as "running".
                    returnCode = _PIV3SExtensionRunningStatusDelegate();
                }
                catch (Exception exc)
                {
                    returnCode = 0;

                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Forwards to OnCPPPIV3SExtensionRunningStatus.
        /// </summary>
        protected static int PIV3SExtensionRunningStatus()
        {
            return OnCPPPIV3SExtensionRunningStatus();
        }

        /// <summary>
        /// Signs a hash (of predetermined length) using the default hashing scheme (PKCS#1v1.5)
        /// </summary>
        /// <param name="readerName">Target smart card reader to use for signing</param>
        /// <param name="keyContainerName">The key container name is the unique smart card id (base64) of the SCard CHUID value. This value must not be NULL.</param>
        /// <param name="pinNumber">The smart card's pin number. Must not be NULL.</param>
        /// <param name="options">Smart card signing operation options</param>
        /// <param name="hashAlgorithm">Hashing algorithm used to compute the hash buffer (SHA1, SHA256, SHA384, SHA512)</param>
        /// <param name="hashData">Byte array for hashed content</param>
        /// <param name="signature">The output PKCS#v1.5 signature of the hashData</param>
        /// <returns>Returns 0 on success, non-zero on failure</returns>
        protected int OnCPPSignHashGeneratingPKCS1v1_5ByteArrayEx(string readerName, string keyContainerName, string pinNumber, SCardSignOptions options, string hashAlgorithm, byte[] hashData, out byte[] signature)
        {
            int returnCode = 0;
            uint calgHashValue = 0;
            IntPtr hashPtr = IntPtr.Zero;
            IntPtr outSignatureUnmanagedPtr = IntPtr.Zero;
            UInt32 outSignatureUnmanagedPtrSz = 0;

            // Stays null unless the native call succeeds and the copy completes, so the out
            // signature is null after every failure.
            byte[] mcgPeerAllocatedPKCS1v1_5sig = null;

            lock (_guard)
            {
                try
                {
                    if (_hModule == IntPtr.Zero || _isLibraryLoaded == false)
                    {
                        returnCode = ERROR_INTERNAL_ERROR;
                        throw new ApplicationException("Library not initialized");
                    }

                    if (_SignHashGeneratingPKCS1v1_5ByteArrayExDelegate == null)
                    {
                        returnCode = E_POINTER;
                        throw new ApplicationException("SignHashGeneratingPKCS1v1_5SByteArrayEx function pointer not set");
                    }

                    // The name, such as "SHA256", is converted before any unmanaged memory is
                    // allocated, so an unsupported name fails with nothing to free; its code,
                    // ERROR_UNSUPPORTED_TYPE, is kept through the catch.
                    returnCode = StringHashNameToCALGHashValue(hashAlgorithm, out calgHashValue);
                    if (returnCode != 0)
                    {
                        throw new ApplicationException("StringHashNameToCALGHashValue failed");
                    }

                    // The native export takes a raw pointer, so the hash is copied into an
                    // unmanaged buffer of exactly hashData.Length bytes; a null hashData throws
                    // here and the catch returns NTE_FAIL.
                    hashPtr = UnmanagedMemoryUtils.AllocateMemory(hashData.Length);
                    if (hashPtr == IntPtr.Zero)
                    {
                        returnCode = ERROR_OUTOFMEMORY;
                        throw new ApplicationException("Failed to allocate memory");
                    }

                    Marshal.Copy(hashData, 0, hashPtr, hashData.Length);

                    // For a SHA-256 hash the length passed is 32; the native side allocates its
                    // own signature buffer and reports it through the two ref parameters.
                    returnCode = _SignHashGeneratingPKCS1v1_5ByteArrayExDelegate(readerName, keyContainerName, pinNumber,
                        options, calgHashValue, hashPtr, (UInt32)(hashData.Length), ref outSignatureUnmanagedPtr, ref outSignatureUnmanagedPtrSz);
                    if (returnCode != 0)
                    {
                        throw new ApplicationException("Failed to invoke SignHashGeneratingPKCS1v1_5SByteArrayEx");
                    }

                    // The managed copy is exactly outSignatureUnmanagedPtrSz bytes; for a PKCS#1
                    // v1.5 RSA signature that equals the modulus size, for example 256 bytes for a
                    // 2048-bit key.
                    mcgPeerAllocatedPKCS1v1_5sig = new byte[outSignatureUnmanagedPtrSz];
                    Marshal.Copy(outSignatureUnmanagedPtr, mcgPeerAllocatedPKCS1v1_5sig, 0, (int)outSignatureUnmanagedPtrSz);
                }
                catch (Exception exc)
                {
                    if (returnCode == 0)
                    {
                        returnCode = NTE_FAIL;
                    }

                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
                finally
                {

                    // The native signature buffer is released only after the managed copy has been
                    // taken, and also when a failed native call still left a non-zero pointer
                    // behind.
                    if (outSignatureUnmanagedPtr != IntPtr.Zero)
                    {
                        FreeDigitalSignatureResult(ref outSignatureUnmanagedPtr);
                    }

                    // Assigned in finally so the out parameter is set on every path, as C#
                    // requires, including the exception paths.
                    signature = mcgPeerAllocatedPKCS1v1_5sig;

                    if (hashPtr != IntPtr.Zero)
                    {
                        // The unmanaged hash copy is freed last, whether signing succeeded or not.
                        UnmanagedMemoryUtils.FreeMemory(ref hashPtr);
                    }
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Returns nothing, so a missing library or unmapped delegate is only logged and the
        /// caller's pointer is left as it was.
        /// </summary>
        protected void OnCPPFreeDigitalSignatureResult(ref IntPtr signature)
        {
            int returnCode = 0;

            lock (_guard)
            {
                try
                {
                    if (_hModule == IntPtr.Zero || _isLibraryLoaded == false)
                    {
                        returnCode = ERROR_INTERNAL_ERROR;
                        throw new ApplicationException("Library not initialized");
                    }

                    if (_FreeDigitalSignatureResultDelegate == null)
                    {
                        returnCode = E_POINTER;
                        throw new ApplicationException("FreeDigitalSignatureResult function pointer not set");
                    }

                    // The native export receives the caller's pointer variable by ref and may
                    // change it.
                    _FreeDigitalSignatureResultDelegate(ref signature);
                }
                catch (Exception exc)
                {
                    if (returnCode == 0)
                    {
                        returnCode = NTE_FAIL;
                    }

                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
            }
        }

        /// <summary>
        /// Returns whether the smartcard requires PIV Pin caching option enabled for performance reasons
        /// </summary>
        /// <param name="readerName">The smart card reader name</param>
        /// <returns>0 if it does/needs, non-zero if it doesn't or on failure</returns>
        protected int OnCPPSmartCardRequiresPIVPinCaching(string readerName)
        {
            // The result is inverted from a boolean reading: 0 means the card needs pin caching,
            // ERROR_NOT_SUPPORTED means it does not, and any other code is a failure.
            int returnCode = 0;

            lock (_guard)
            {
                try
                {
                    if (_hModule == IntPtr.Zero || _isLibraryLoaded == false)
                    {
                        returnCode = ERROR_INTERNAL_ERROR;
                        throw new ApplicationException("Library not initialized");
                    }

                    if (_SmartCardRequiresPIVPinCachingDelegate == null)
                    {
                        returnCode = E_POINTER;
                        throw new ApplicationException("SmartCardRequiresPIVPinCaching function pointer not set");
                    }

                    // A bool return is marshalled by default as a 4-byte Win32 BOOL, so any
                    // non-zero native value counts as true; true maps to 0 and false to
                    // ERROR_NOT_SUPPORTED (50).
                    if (_SmartCardRequiresPIVPinCachingDelegate(readerName) == true)
                    {
                        returnCode = 0;
                    }
                    else
                    {
                        returnCode = ERROR_NOT_SUPPORTED;
                    }
                }
                catch (Exception exc)
                {
                    // Only exceptions reach here; a plain false result is not an exception and
                    // keeps ERROR_NOT_SUPPORTED.
                    if (returnCode == 0)
                    {
                        returnCode = NTE_FAIL;
                    }

                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
            }

            return returnCode;
        }

        /// <summary>
        /// Initializes the session for signing with the token/certificate
        /// </summary>
        /// <param name="readerName">Name of the smart card reader being used.</param>
        /// <param name="pinNumber">The device's (pivtoken's) PIN number</param>
        /// <param name="certificateContext">The certificate context. No sign operations are performed with this context</param>
        /// <param name="options">Sign options</param>
        /// <param name="outSession">The session context for signing</param>
        /// <returns>Returns 0 on sucess, non-zero on failure</returns>
        protected int OnCPPInitSigningSession(string readerName, string pinNumber, IntPtr certificateContext, SCardSignOptions options, ref IntPtr outSession)
        {
            // On success the native session handle is written to outSession, which the caller
            // later passes to the session signing helper and then to OnCPPUninitSigningSession.
            int returnCode = 0;

            lock (_guard)
            {
                try
                {
                    if (_hModule == IntPtr.Zero || _isLibraryLoaded == false)
                    {
                        returnCode = ERROR_INTERNAL_ERROR;
                        throw new ApplicationException("Library not initialized");
                    }

                    if (_InitSigningSessionDelegate == null)
                    {
                        returnCode = E_POINTER;
                        throw new ApplicationException("InitSigningSession function pointer not set");
                    }

                    // The certificate context pointer and options pass straight through; the
                    // session handle comes back through the ref parameter.
                    returnCode = _InitSigningSessionDelegate(readerName, pinNumber, certificateContext, options, ref outSession);
                    if (returnCode != 0)
                    {
                        // Example: if the native call returns 5, the throw here is caught,
                        // returnCode stays 5 because it is non-zero, and 5 is returned after
                        // logging.
                        throw new ApplicationException("Failed to invoke InitSigningSession");
                    }
                }
                catch (Exception exc)
                {
                    if (returnCode == 0)
                    {
                        returnCode = NTE_FAIL;
                    }

                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Uninitializes the signing session
        /// </summary>
        /// <param name="session">Session to uninitialize</param>
        /// <returns>Returns 0 on success, non-zero on failure</returns>
        protected int OnCPPUninitSigningSession(ref IntPtr session)
        {
            // Returns the native teardown code, or a wrapper code when the library or delegates
            // are not ready.
            int returnCode = 0;

            lock (_guard)
            {
                try
                {
                    if (_hModule == IntPtr.Zero || _isLibraryLoaded == false)
                    {
                        returnCode = ERROR_INTERNAL_ERROR;
                        throw new ApplicationException("Library not initialized");
                    }

                    if (_InitSigningSessionDelegate == null)
                    {
                        returnCode = E_POINTER;
                        throw new ApplicationException("InitSigningEnvironment function pointer not set");
                    }

                    // The session handle is passed by ref so the native side can update the
                    // caller's variable while tearing the session down.
                    returnCode = _UninitSigningSessionDelegate(ref session);
                    if (returnCode != 0)
                    {
                        throw new ApplicationException("Failed to invoke InitSigningSession");
                    }
                }
                catch (Exception exc)
                {
                    if (returnCode == 0)
                    {
                        returnCode = NTE_FAIL;
                    }

                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
            }
            return returnCode;
        }

        /// <summary>
        /// Signs a hash (of predetermined length) using the default hashing scheme (PKCS#1v1.5)
        /// </summary>
        /// <param name="session">The open and initialized signing session obtained via the <see cref="OnCPPInitSigningSession(string, string, IntPtr, SCardSignOptions, ref IntPtr)"/> call</param>
        /// <param name="certContext">The certificate context</param>
        /// <param name="options">Smart card signing operation options</param>
        /// <param name="hashAlgorithm">Hashing algorithm used to compute the hashData. Values are: SHA1, SHA256, SHA384, SHA512.</param>
        /// <param name="hashData">Byte array for hashed content</param>
        /// <param name="outSignature">The output PKCS#v1.5 signature of the hashData</param>
        /// <returns>Returns 0 on success, non-zero on failure</returns>
        protected int OnCPPSigningSession_SignHashGeneratingPKCS1v1_5ByteArray(IntPtr session, IntPtr certContext, SCardSignOptions options, string hashAlgorithm, byte[] hashData, out byte[] outSignature)
        {
            // Follows the same steps as OnCPPSignHashGeneratingPKCS1v1_5ByteArrayEx, but signs
            // with an existing session handle and certificate context instead of a reader,
            // container and PIN.
            int returnCode = 0;

            IntPtr outSignatureUnmanagedPtr = IntPtr.Zero;
            IntPtr mcgHashPtr = IntPtr.Zero;
            UInt32 outSignatureUnmanagedPtrSz = 0;
            UInt32 calgHashValue = 0;
            // Stays null unless signing and the copy both succeed, so outSignature is null after
            // every failure.
            byte[] mcgPeerAllocatedPKCS1v1_5sig = null;

            lock (_guard)
            {
                try
                {
                    if (_hModule == IntPtr.Zero || _isLibraryLoaded == false)
                    {
                        returnCode = ERROR_INTERNAL_ERROR;
                        throw new ApplicationException("Library not initialized");
                    }

                    if (_SigningSession_SignHashGeneratingPKCS1v1_5ByteArrayDelegate == null)
                    {
                        returnCode = E_POINTER;
                        throw new ApplicationException("SigningSession_SignHashGeneratingPKCS1v1_5ByteArray function pointer not set");
                    }

                    // Converting the hash name first means an unknown name fails before any
                    // unmanaged buffer exists.
                    returnCode = StringHashNameToCALGHashValue(hashAlgorithm, out calgHashValue);
                    if (returnCode != 0)
                    {
                        throw new ApplicationException("StringHashNameToCALGHashValue failed");
                    }

                    // A null hashData throws here and the catch returns NTE_FAIL; otherwise the
                    // buffer is exactly hashData.Length bytes.
                    mcgHashPtr = UnmanagedMemoryUtils.AllocateMemory(hashData.Length);
                    if (mcgHashPtr == IntPtr.Zero)
                    {
                        returnCode = ERROR_OUTOFMEMORY;
                        throw new ApplicationException("Failed to allocate memory");
                    }

                    Marshal.Copy(hashData, 0, mcgHashPtr, hashData.Length);

                    // The session must come from a successful OnCPPInitSigningSession; the native
                    // side allocates the signature buffer and reports it through the ref
                    // parameters.
                    returnCode = _SigningSession_SignHashGeneratingPKCS1v1_5ByteArrayDelegate(session, certContext,
                        options, calgHashValue, mcgHashPtr, (UInt32)(hashData.Length), ref outSignatureUnmanagedPtr, ref outSignatureUnmanagedPtrSz);
                    if (returnCode != 0)
                    {
                        throw new ApplicationException("Failed to invoke SigningSession_SignHashGeneratingPKCS1v1_5ByteArray");
                    }

                    // The managed copy is sized from the native length, such as 256 bytes for a
                    // 2048-bit RSA key.
                    mcgPeerAllocatedPKCS1v1_5sig = new byte[outSignatureUnmanagedPtrSz];
                    Marshal.Copy(outSignatureUnmanagedPtr, mcgPeerAllocatedPKCS1v1_5sig, 0, (int)outSignatureUnmanagedPtrSz);
                }
                catch (Exception exc)
                {
                    if (returnCode == 0)
                    {
                        returnCode = NTE_FAIL;
                    }

                    string errorMessage = "Exception occurred - " + exc.Message + ".";
                    LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
                finally
                {

                    // Release happens after the managed copy, through the abstract
                    // FreeDigitalSignatureResult, and also covers a pointer left by a failed
                    // native call.
                    if (outSignatureUnmanagedPtr != IntPtr.Zero)
                    {
                        FreeDigitalSignatureResult(ref outSignatureUnmanagedPtr);
                    }

                    // Assigned in finally so outSignature is set on every path.
                    outSignature = mcgPeerAllocatedPKCS1v1_5sig;

                    if (mcgHashPtr != IntPtr.Zero)
                    {
                        UnmanagedMemoryUtils.FreeMemory(ref mcgHashPtr);
                    }
                }
            }
            return returnCode;
        }


        /// <summary>
        /// Converts a string hash name to a CryptoAPI hash algorithm value
        /// </summary>
        /// <param name="hashValue">The hash value to convert</param>
        /// <param name="calgValue">The CryptoAPI value</param>
        /// <returns>Returns 0 on success, non-zero on failure</returns>
        protected static int StringHashNameToCALGHashValue(string hashValue, out uint calgValue)
        {
            int retval = 0;

            try
            {
                // The match is exact and case-sensitive: "SHA256" maps to CALG_SHA_256, while
                // "sha256" or "SHA-256" reach default; a null name also reaches default because no
                // case matches null.
                switch (hashValue)
                {
                    case "SHA1": calgValue = (uint)CryptoAPIHashAlgorithm.CALG_SHA1; break;
                    case "SHA256": calgValue = (uint)CryptoAPIHashAlgorithm.CALG_SHA_256; break;
                    case "SHA384": calgValue = (uint)CryptoAPIHashAlgorithm.CALG_SHA_384; break;
                    case "SHA512": calgValue = (uint)CryptoAPIHashAlgorithm.CALG_SHA_512; break;
                    default:
                        {
                            retval = ERROR_UNSUPPORTED_TYPE;
                            // Sets ERROR_UNSUPPORTED_TYPE (1630) before throwing so the catch
                            // keeps it instead of NTE_FAIL.
                            throw new ApplicationException("Unsupported hash algorithm '" + hashValue + "'");
                        }
                }
                ;
            }

            catch (Exception exc)
            {
                // calgValue is an out parameter, so it must be assigned on this path too; 0 marks
                // that no algorithm was chosen.
                calgValue = 0;
                if (retval == 0)
                {
                    retval = NTE_FAIL;
                }
                string errorMessage = "Exception occurred - " + exc.Message + ".";
                LogManager.GetCurrentClassLogger()?.Error(errorMessage);
            }

            return retval;
        }

        /// <summary>
        /// Not locked, so it can be called from inside or outside _guard; every failure reads as
        /// "not at least this version".
        /// </summary>
        protected static bool IsWindowsVersionOrGreater(uint majorVersion, uint minorVersion, uint buildVersion, UInt16 servicePackMajor)
        {
            bool retval = false;
            try
            {
                // With the check disabled, every version test passes, so both init and uninit skip
                // their Windows version gates.
                if (_checkWinVersion == false)
                {
                    return true;
                }

                OSVERSIONINFOEX osInfo = new OSVERSIONINFOEX();
                // Marshal.SizeOf gives 284 for this struct, the value RtlGetVersion expects for
                // the extended layout.
                osInfo.OSVersionInfoSize = (UInt32)Marshal.SizeOf(osInfo);
                // RtlGetVersion returns an NTSTATUS where 0 is success, and it reports the real OS
                // version without relying on an application manifest.
                if (RtlGetVersion(ref osInfo) != 0)
                {
                    throw new ApplicationException("Failed to get O/S Version details");
                }

                // Each field is compared on its own and all four must be at least the requested
                // value. Example: a system reporting 10.0 build 1709 service pack 0 passes a (10,
                // 0, 1507, 0) request since 10>=10, 0>=0, 1709>=1507 and 0>=0.
                if (osInfo.MajorVersion >= majorVersion &&
                    osInfo.MinorVersion >= minorVersion &&
                    osInfo.BuildNumber >= buildVersion &&
                    osInfo.ServicePackMajor >= servicePackMajor)
                {
                    retval = true;
                }

                else
                {
                    retval = false;
                }
            }
            catch (Exception exc)
            {
                // A failed version query is treated as too old, so InitializePIVExtension and
                // UninitializePIVExtension then return WINVER_UNSUPPORTED.
                retval = false;
                string errorMessage = "Exception occurred: " + exc.Message + ".";
                LogManager.GetCurrentClassLogger()?.Error(errorMessage);
            }

            return retval;
        }

        /// <summary>
        /// Protected because the class is abstract; derived classes supply the signing and session
        /// members.
        /// </summary>
        protected CPPSCardCryptoAPIContract()
        {
        }

        /* This setting determines whether the targetted O/S should be checked or not. */
        private static bool _checkWinVersion = true;

        /// <summary>
        /// One lock object shared by every instance; all library loading, mapping and native calls
        /// in this class take it, and re-entry on the same thread is allowed.
        /// </summary>
        private static object _guard = new object();

        /// <summary>
        /// Set true only at the end of a fully successful InitializePIVExtension and cleared by
        /// uninitialize or by any failed init.
        /// </summary>
        private static bool _isPIVExtensionInitialized = false;

        /// <summary>
        /// Set by LoadLibrary just before mapping and cleared by UnloadLibrary's finally block; the
        /// wrappers require it together with a non-zero _hModule.
        /// </summary>
        private static bool _isLibraryLoaded = false;

        /// <summary>
        /// Set together with _isLibraryLoaded and reset to empty by UnloadLibrary; exposed through
        /// ActiveLibrary.
        /// </summary>
        private static string _PIVExtensionLibrary = string.Empty;

        /// <summary>
        /// Native module handle returned by Utilities.loadLibrary; zero whenever no library is
        /// loaded.
        /// </summary>
        private static IntPtr _hModule = IntPtr.Zero;

        /// <summary>
        /// Returned by InitializePIVExtension when the extension is already initialized; the call
        /// leaves state unchanged.
        /// </summary>
        public static readonly int ALREADY_INITIALIZED = 1247;

        /// <summary>
        /// Returned by UninitializePIVExtension when nothing is initialized.
        /// </summary>
        public static readonly int ALREADY_UNINITIALIZED = 21;

        /// <summary>
        /// Returned by both public entry points when the Windows version check fails or the version
        /// can't be read.
        /// </summary>
        public static readonly int WINVER_UNSUPPORTED = 216;

        /// <summary>
        /// Fallback code used whenever an exception occurs before a more specific code was
        /// assigned.
        /// </summary>
        private const int NTE_FAIL = unchecked((int)0x80090020);

        /// <summary>
        /// Used when an export can't be mapped or a delegate is still null at call time.
        /// </summary>
        private const int E_POINTER = unchecked((int)0x80004003);

        /// <summary>
        /// Returned by the signing helpers when the unmanaged hash buffer can't be allocated.
        /// </summary>
        private const int ERROR_OUTOFMEMORY = 14;

        /// <summary>
        /// Returned by OnCPPSmartCardRequiresPIVPinCaching when the native check reports false.
        /// </summary>
        private const int ERROR_NOT_SUPPORTED = 50;

        /// <summary>
        /// Returned by OnMapDLLMethods when it is called without a loaded library.
        /// </summary>
        private const int ERROR_BAD_ARGUMENTS = 160;

        /// <summary>
        /// Returned by the wrappers when they are called without a loaded library.
        /// </summary>
        private const int ERROR_INTERNAL_ERROR = 1359;

        /// <summary>
        /// Returned by StringHashNameToCALGHashValue for any hash name other than SHA1, SHA256,
        /// SHA384 or SHA512.
        /// </summary>
        private const int ERROR_UNSUPPORTED_TYPE = 1630;

    }
}
