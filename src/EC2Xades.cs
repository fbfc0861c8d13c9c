/*
 * Exposes the functions of the native EC2XadesDll.dll library to managed code through P/Invoke,
 * with one public method per imported function. The constructor calls EC2XadesDLL and the
 * finalizer calls EC2XadesCloseDLL, so the native side is opened when an object is created and
 * closed only when that object is finalized. Every other method forwards its arguments unchanged
 * and returns the native result, keeping no state of its own. No call passes a handle, so whatever
 * one call sets up for a later one, such as input given before a sign or verify call, is held
 * inside the library rather than in this object.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Data.Odbc;

namespace Paka
{
    class EC2Xades
    {
        /// <summary>
        /// No CharSet or calling convention is given, so string arguments are marshalled as ANSI
        /// with the default platform convention, and bool parameters and results travel as 4-byte
        /// Win32 BOOL values.
        /// </summary>
        [DllImport("EC2XadesDll.dll")]
        private static extern void EC2XadesDLL();
        [DllImport("EC2XadesDll.dll")]
        private static extern void EC2XadesCloseDLL();
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SetSignatureFileDLL(Int16 nMode, String szData);
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SetXMLToSignDLL(Int16 nMode, String szReferenceURI, String szData);
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SetFileToSignDLL(Int16 nMode, String szReferenceURI, String szData);
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SignDLL(Int16 nMode);
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SignXadesTDLL(Int16 nMode, String szData, String szServer, String szLogin, String szPassword);
        /// <summary>
        /// For a string return the default marshaller copies the native character pointer into a
        /// managed string and then frees that pointer with CoTaskMemFree, so the library has to
        /// allocate it compatibly.
        /// </summary>
        [DllImport("EC2XadesDll.dll")]
        private static extern String GetSignedDLL();
        [DllImport("EC2XadesDll.dll")]
        private static extern String GetBase64SignedDLL();
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SetXMLToVerifyDLL(Int16 nMode, String szURIorData);
        [DllImport("EC2XadesDll.dll")]
        private static extern Int16 GetNumberOfSignaturesDLL();
        [DllImport("EC2XadesDll.dll")]
        private static extern bool VerifySignatureDLL(Int16 nNumber);
        /// <summary>
        /// nCheckCerts is passed as a pointer to a 16-bit integer that the library fills, while
        /// nLimit is a 32-bit int unlike the Int16 counters.
        /// </summary>
        [DllImport("EC2XadesDll.dll")]
        private static extern bool VerifyCertificateExDLL(Int16 nNumber, String szDate,
            bool bInstallCRl, bool bCheckOCSP, int nLimit, out Int16 nCheckCerts);
        [DllImport("EC2XadesDll.dll")]
        private static extern String GetCertificateDLL(Int16 nNumber);
        [DllImport("EC2XadesDll.dll")]
        private static extern uint GetErrorCodeDLL();
        [DllImport("EC2XadesDll.dll")]
        private static extern String GetErrorDescriptionDLL();
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SetCertificateSHA1DLL(String szCertSHA1);
        [DllImport("EC2XadesDll.dll")]
        private static extern bool InstallCRLDLL(Int16 nMode, String szCRL);
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SetCertificateDatabaseDLL(String szDBConnectionString, String szDBUsername, String szDBPassword);
        [DllImport("EC2XadesDll.dll")]
        private static extern bool LogAllOperationsDLL(String szLogFileName);
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SetFileContentDLL(Int16 nMode, String szReferenceURI, String szData);
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SetOCSPAddressDLL(Int16 nMode, String szCertificate, String szOCSPAddress);

        [DllImport("EC2XadesDll.dll")]
        private static extern bool SignXadesXLDLL(Int16 nMode, String szData);
        [DllImport("EC2XadesDll.dll")]
        private static extern bool SignXadesADLL(Int16 nMode, String szData, String szServer, String szLogin, String szPassword);


        /// <summary>
        /// Opens the native side before any other member of this object can be called.
        /// </summary>
        public EC2Xades()
        {
            EC2XadesDLL();
        }
        /// <summary>
        /// The close call runs only when the garbage collector finalizes the object, at a time the
        /// caller does not choose, and no Dispose method exists to run it earlier.
        /// </summary>
        ~EC2Xades()
        {
            EC2XadesCloseDLL();
        }
        public bool SetSignatureFile(Int16 nMode, String szData)
        {
            return SetSignatureFileDLL(nMode, szData);
        }
        public bool SetXMLToSign(Int16 nMode, String szReferenceURI, String szData)
        {
            return SetXMLToSignDLL(nMode, szReferenceURI, szData);
        }
        public bool SetFileToSign(Int16 nMode, String szReferenceURI, String szData)
        {
            return SetFileToSignDLL(nMode, szReferenceURI, szData);
        }
        public bool Sign(Int16 nMode)
        {
            return SignDLL(nMode);
        }
        public bool SignXadesT(Int16 nMode, String szData, String szServer, String szLogin, String szPassword)
        {
            return SignXadesTDLL(nMode, szData, szServer, szLogin, szPassword);
        }
        /// <summary>
        /// GetSigned and GetBase64Signed take no arguments, so they return whatever result the
        /// library holds from the preceding calls.
        /// </summary>
        public String GetSigned()
        {
            return GetSignedDLL();
        }
        public String GetBase64Signed()
        {
            return GetBase64SignedDLL();
        }
        public bool SetXMLToVerify(Int16 nMode, String szURIorData)
        {
            return SetXMLToVerifyDLL(nMode, szURIorData);
        }
        public Int16 GetNumberOfSignatures()
        {
            return GetNumberOfSignaturesDLL();
        }
        public bool VerifySignature(Int16 nNumber)
        {
            return VerifySignatureDLL(nNumber);
        }
        /// <summary>
        /// nCheckCerts is filled from the native out pointer, so the caller gets whatever the
        /// library left there, whether the call returns true or false.
        /// </summary>
        public bool VerifyCertificateEx(Int16 nNumber, String szDate, bool bInstallCRl, bool bCheckOCSP, int nLimit, out Int16 nCheckCerts)
        {
            return VerifyCertificateExDLL(nNumber, szDate, bInstallCRl, bCheckOCSP, nLimit, out nCheckCerts);
        }
        public String GetCertificate(Int16 nNumber)
        {
            return GetCertificateDLL(nNumber);
        }
        public uint GetErrorCode()
        {
            return GetErrorCodeDLL();
        }
        public String GetErrorDescription()
        {
            return GetErrorDescriptionDLL();
        }
        public bool SetCertificateSHA1(String szCertSHA1)
        {
            return SetCertificateSHA1DLL(szCertSHA1);
        }
        public bool InstallCRL(Int16 nMode, String szCRL)
        {
            return InstallCRLDLL(nMode, szCRL);
        }
        /// <summary>
        /// The connection string, user name and password reach the library as ANSI strings exactly
        /// as given, with no checks here.
        /// </summary>
        public bool SetCertificateDatabase(String szDBConnectionString, String szDBUsername, String szDBPassword)
        {
            return SetCertificateDatabaseDLL(szDBConnectionString, szDBUsername, szDBPassword);
        }
        public bool LogAllOperations(String szLogFileName)
        {
            return LogAllOperationsDLL(szLogFileName);
        }
        public bool SetFileContent(Int16 nMode, String szReferenceURI, String szData)
        {
            return SetFileContentDLL(nMode, szReferenceURI, szData);
        }
        public bool SetOCSPAddress(Int16 nMode, String szCertificate, String szOCSPAddress)
        {
            return SetOCSPAddressDLL(nMode, szCertificate, szOCSPAddress);
        }

        public bool SignXadesXL(Int16 nMode, String szData)
        {
            return SignXadesXLDLL(nMode, szData);
        }
        public bool SignXadesA(Int16 nMode, String szData, String szServer, String szLogin, String szPassword)
        {
            return SignXadesADLL(nMode, szData, szServer, szLogin, szPassword);
        }
    }
}// namespace
