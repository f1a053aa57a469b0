/*
 * Registers license keys for the zip and zip reader/writer components and holds the header data
 * used when streaming zip entries and the end of an archive. Each Licenser keeps a list of parsed
 * licenses. Setting LicenseKey parses the key, replaces any license with the same product and
 * version, and passes the key on to the other Licensers. VerifyLicense builds a license from an
 * empty key on first use outside design time. Its feature overload checks each feature against
 * product and version rules, and on failure it shows an upgrade prompt and throws. ZipEndHeader
 * keeps the archive comment and its stored length in step, and ZipItemLocalHeader describes one
 * entry's name, compression, encryption and comment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.FileSystem.Quick;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Licensing;
namespace Xceed.Zip {
    /// <summary>
    /// Licensing state for the Zip namespace, held in static members and shared by every caller in
    /// the process; a key set here is also pushed to the compression and file system Licensers.
    /// </summary>
    public static class Licenser {
        // Fields
        private static List<ProductLicense> LicenseList = new List<ProductLicense>();
        /// <summary>
        /// Starts empty so the getter returns an empty string, never null, before any key is set;
        /// afterwards it holds the last key that parsed without throwing.
        /// </summary>
        private static string _licenseKey = string.Empty;

        // Properties
        public static string LicenseKey {
            get {
                return _licenseKey;
            }
            set {
                if (value == null) {
                    throw new ArgumentNullException("LicenseKey");
                }
                // The key is parsed before it is stored, so if CreateLicense throws, _licenseKey
                // and the other Licensers keep their previous key.
                CreateLicense(value);
                _licenseKey = value;
                // Forwarding keeps the compression and file system layers on the same key, so a
                // caller only has to register once, in this class.
                Xceed.Compression.Licenser.LicenseKey = _licenseKey;
                Xceed.FileSystem.Licenser.LicenseKey = _licenseKey;
            }
        }

        /// <summary>
        /// True only when no non-trial license is present, which includes the case of an empty
        /// list; one full license among several trial ones makes this false.
        /// </summary>
        internal static bool IsTrial {
            get {
                foreach (ProductLicense item in LicenseList) {
                    ZipLicense license = (ZipLicense)item;
                    if (!license.IsTrial) {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// True if any single license qualifies. For the three Zip product values the version must
        /// be at least 2.2: version 2.1 fails, 2.2 passes, and 3.0 passes through the major-version
        /// test alone. Products that are not listed never grant the feature.
        /// </summary>
        internal static bool AllowExtraHeaders {
            get {
                foreach (ProductLicense item in LicenseList) {
                    ZipLicense license = (ZipLicense)item;
                    switch (license.Product) {
                        case LicensedProduct.XceedZipNET:
                        case LicensedProduct.XceedZipNETCF:
                        case LicensedProduct.XceedZipNETSfx:
                            if (license.VersionMajor > 2 || (license.VersionMajor == 2 && license.VersionMinor >= 2)) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedFtpNET:
                            if (license.VersionMajor >= 3) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedWorkflowActivitiesNET:
                            if (license.VersionMajor >= 1) {
                                return true;
                            }
                            break;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Unlike the other gates, plain XceedZipNET is not listed here, so only the CF and Sfx
        /// values at 2.0 or later, or XceedWorkflowActivitiesNET at 1.1 or later, allow this
        /// feature.
        /// </summary>
        internal static bool AllowNewSFX {
            get {
                foreach (ProductLicense item in LicenseList) {
                    ZipLicense license = (ZipLicense)item;
                    switch (license.Product) {
                        case LicensedProduct.XceedZipNETCF:
                        case LicensedProduct.XceedZipNETSfx:
                            if (license.VersionMajor >= 2) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedWorkflowActivitiesNET:
                            if (license.VersionMajor > 1 || (license.VersionMajor == 1 && license.VersionMinor >= 1)) {
                                return true;
                            }
                            break;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Same shape as AllowDeflate64: the Zip product values need major version 2, XceedFtpNET
        /// needs 3, and XceedWorkflowActivitiesNET needs 1; the minor version is not checked.
        /// </summary>
        internal static bool AllowSpanning {
            get {
                foreach (ProductLicense item in LicenseList) {
                    ZipLicense license = (ZipLicense)item;
                    switch (license.Product) {
                        case LicensedProduct.XceedZipNET:
                        case LicensedProduct.XceedZipNETCF:
                        case LicensedProduct.XceedZipNETSfx:
                            if (license.VersionMajor >= 2) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedFtpNET:
                            if (license.VersionMajor >= 3) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedWorkflowActivitiesNET:
                            if (license.VersionMajor >= 1) {
                                return true;
                            }
                            break;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Here XceedFtpNET shares the Zip threshold of 3.1 instead of having its own major-only
        /// rule, so an Ftp license at 3.0 is refused.
        /// </summary>
        internal static bool AllowWinZipAes {
            get {
                foreach (ProductLicense item in LicenseList) {
                    ZipLicense license = (ZipLicense)item;
                    switch (license.Product) {
                        case LicensedProduct.XceedZipNET:
                        case LicensedProduct.XceedZipNETCF:
                        case LicensedProduct.XceedFtpNET:
                        case LicensedProduct.XceedZipNETSfx:
                            if (license.VersionMajor > 3 || (license.VersionMajor == 3 && license.VersionMinor >= 1)) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedWorkflowActivitiesNET:
                            if (license.VersionMajor >= 1) {
                                return true;
                            }
                            break;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Zip values need 2.3 or later (2.2 fails, 2.3 and 3.0 pass); XceedFtpNET and
        /// XceedWorkflowActivitiesNET only need their major versions of 3 and 1.
        /// </summary>
        internal static bool AllowZip64 {
            get {
                foreach (ProductLicense item in LicenseList) {
                    ZipLicense license = (ZipLicense)item;
                    switch (license.Product) {
                        case LicensedProduct.XceedZipNET:
                        case LicensedProduct.XceedZipNETCF:
                        case LicensedProduct.XceedZipNETSfx:
                            if (license.VersionMajor > 2 || (license.VersionMajor == 2 && license.VersionMinor >= 3)) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedFtpNET:
                            if (license.VersionMajor >= 3) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedWorkflowActivitiesNET:
                            if (license.VersionMajor >= 1) {
                                return true;
                            }
                            break;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Only major versions are compared, so every 2.x Zip license, 3.x Ftp license or 1.x
        /// Workflow license qualifies.
        /// </summary>
        internal static bool AllowDeflate64 {
            get {
                foreach (ProductLicense item in LicenseList) {
                    ZipLicense license = (ZipLicense)item;
                    switch (license.Product) {
                        case LicensedProduct.XceedZipNET:
                        case LicensedProduct.XceedZipNETCF:
                        case LicensedProduct.XceedZipNETSfx:
                            if (license.VersionMajor >= 2) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedFtpNET:
                            if (license.VersionMajor >= 3) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedWorkflowActivitiesNET:
                            if (license.VersionMajor >= 1) {
                                return true;
                            }
                            break;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Zip and Ftp values need 3.4 or later, so 3.3 fails and 4.0 passes through the major
        /// test.
        /// </summary>
        internal static bool AllowBZip2_BWT {
            get {
                foreach (ProductLicense item in LicenseList) {
                    ZipLicense license = (ZipLicense)item;
                    switch (license.Product) {
                        case LicensedProduct.XceedZipNET:
                        case LicensedProduct.XceedZipNETCF:
                        case LicensedProduct.XceedFtpNET:
                        case LicensedProduct.XceedZipNETSfx:
                            if (license.VersionMajor > 3 || (license.VersionMajor == 3 && license.VersionMinor >= 4)) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedWorkflowActivitiesNET:
                            if (license.VersionMajor >= 1) {
                                return true;
                            }
                            break;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Highest thresholds in the class: 3.5 for the Zip and Ftp values and 1.1 for
        /// XceedWorkflowActivitiesNET.
        /// </summary>
        internal static bool AllowPPMd {
            get {
                foreach (ProductLicense item in LicenseList) {
                    ZipLicense license = (ZipLicense)item;
                    switch (license.Product) {
                        case LicensedProduct.XceedZipNET:
                        case LicensedProduct.XceedZipNETCF:
                        case LicensedProduct.XceedFtpNET:
                        case LicensedProduct.XceedZipNETSfx:
                            if (license.VersionMajor > 3 || (license.VersionMajor == 3 && license.VersionMinor >= 5)) {
                                return true;
                            }
                            break;
                        case LicensedProduct.XceedWorkflowActivitiesNET:
                            if (license.VersionMajor > 1 || (license.VersionMajor == 1 && license.VersionMinor >= 1)) {
                                return true;
                            }
                            break;
                    }
                }
                return false;
            }
        }

        // Methods
        internal static void VerifyLicense() {
            // Builds a default license from an empty key the first time a check runs with nothing
            // registered. At design time the list is left empty, so callers see no license rather
            // than a default one.
            if (LicenseList.Count == 0 && LicenseManager.UsageMode != LicenseUsageMode.Designtime) {
                CreateLicense(string.Empty);
            }
        }

        /// <summary>
        /// Runs the basic check first, then maps the requested feature to its Allow gate; callers
        /// call this before using a gated format or algorithm.
        /// </summary>
        internal static void VerifyLicense(FeatureID featureId) {
            VerifyLicense();
            // The list can still be empty only at design time, and then no feature is refused.
            if (LicenseList.Count == 0) {
                return;
            }
            // Stays null while the feature is allowed; a non-null message means the gate failed
            // and drives both the prompt and the exception below.
            string feature = null;
            switch (featureId) {
                case FeatureID.Deflate64:
                    if (!AllowDeflate64) {
                        feature = "Deflate64 feature available in Xceed Zip for .NET v2.0 or higher";
                    }
                    break;
                case FeatureID.Zip64:
                    if (!AllowZip64) {
                        feature = "Zip64 format feature available in Xceed Zip for .NET v2.3 or higher";
                    }
                    break;
                case FeatureID.Spanning:
                    if (!AllowSpanning) {
                        feature = "Splitting and Spanning features available in Xceed Zip for .NET v2.0 or higher";
                    }
                    break;
                case FeatureID.ExtraHeaders:
                    if (!AllowExtraHeaders) {
                        feature = "Extra Headers feature available in Xceed Zip for .NET v2.2 or higher";
                    }
                    break;
                case FeatureID.WinZipAes:
                    if (!AllowWinZipAes) {
                        feature = "AES encryption feature available in Xceed Zip for .NET v3.1 or higher.";
                    }
                    break;
                case FeatureID.BZip2_BWT:
                    if (!AllowBZip2_BWT) {
                        feature = "BZip2 and BWT feature available in Xceed Zip for .NET v3.4 or higher";
                    }
                    break;
                case FeatureID.PPMd:
                    if (!AllowPPMd) {
                        feature = "PPMd feature available in Xceed Zip for .NET v3.5 or higher";
                    }
                    break;
                case FeatureID.NewSFX:
                    if (!AllowNewSFX) {
                        feature = "Self-Extracting feature only available in product Xceed Zip for .NET with Self-Extractor";
                    }
                    break;
                // Feature IDs without a case are never refused by this method.
                default:
                    return;
            }
            if (feature != null) {
                // Reports the version of the last license added, which is the most recently set
                // key, not necessarily the license that came closest to qualifying.
                ProductLicense license = LicenseList[LicenseList.Count - 1];
                license.DisplayFeatureRequireUpgrade(license.VersionMajor, license.VersionMinor, license.Product, feature);
                // Example: with a 2.1 Zip license asking for Zip64, the message reads "You are
                // using a v2.1 registered license key but are accessing the Zip64 format feature
                // available in Xceed Zip for .NET v2.3 or higher."
                ExceptionThrower.ThrowLicenseException(null, null, string.Concat("You are using a v", license.VersionMajor, ".", license.VersionMinor, " registered license key but are accessing the ", feature, "."));
            }
        }

        /// <summary>
        /// Parses the key outside the lock, then swaps it into the list under the lock so that
        /// concurrent setters do not interleave the remove and the add.
        /// </summary>
        private static void CreateLicense(string licenseKey) {
            ProductLicense newLicense = ZipLicense.CreateLicense(licenseKey, typeof(Licenser));
            lock (((ICollection)LicenseList).SyncRoot) {
                foreach (ProductLicense item in LicenseList) {
                    ZipLicense existing = (ZipLicense)item;
                    // A license with the same product and major.minor version is dropped, so
                    // setting the same key again does not make the list grow. The break is needed
                    // because carrying on a foreach after Remove would throw
                    // InvalidOperationException.
                    if (existing.Product == newLicense.Product && existing.VersionMajor == newLicense.VersionMajor && existing.VersionMinor == newLicense.VersionMinor) {
                        LicenseList.Remove(existing);
                        break;
                    }
                }
                // Appending puts the newest license last, which is the one
                // VerifyLicense(FeatureID) reports in its error.
                LicenseList.Add(newLicense);
            }
        }
    }
    /// <summary>
    /// Quick-action step that turns the items found while listing a folder into QuickZipItem
    /// wrappers.
    /// </summary>
    internal class QuickZipCompression : AbstractQuickAction {
        // Constructors
        public QuickZipCompression() {
        }

        // Methods
        protected override AbstractQuickActionItem OnGetFolderContentItemFound(FileSystemItem fileSystemItem) {
            // Only ZippedFile items get a wrapper; any other FileSystemItem gives null.
            ZippedFile zippedFile = fileSystemItem as ZippedFile;
            if (zippedFile != null) {
                return new QuickZipItem(zippedFile);
            }
            return null;
        }
    }

}
namespace Xceed.Zip.ReaderWriter {
    /// <summary>
    /// Licensing for the streaming reader/writer, built the same way as the Zip Licenser but with
    /// its own list, and it forwards keys only to the compression Licenser.
    /// </summary>
    public static class Licenser {
        // Fields
        private static List<ProductLicense> LicenseList = new List<ProductLicense>();
        private static string _licenseKey = string.Empty;

        // Properties
        public static string LicenseKey {
            get {
                return _licenseKey;
            }
            set {
                if (value == null) {
                    throw new ArgumentNullException("LicenseKey");
                }
                // Parsing comes first here as well, so a key that fails in CreateLicense changes
                // neither _licenseKey nor the compression key.
                CreateLicense(value);
                _licenseKey = value;
                Xceed.Compression.Licenser.LicenseKey = _licenseKey;
            }
        }

        /// <summary>
        /// True when every stored license is a trial, and also when the list is empty.
        /// </summary>
        internal static bool IsTrial {
            get {
                foreach (ProductLicense item in LicenseList) {
                    ReaderWriterLicense license = (ReaderWriterLicense)item;
                    if (!license.IsTrial) {
                        return false;
                    }
                }
                return true;
            }
        }

        // Methods
        internal static void VerifyLicense() {
            // Lazily registers a license from an empty key, except at design time, exactly as the
            // Zip Licenser does.
            if (LicenseList.Count == 0 && LicenseManager.UsageMode != LicenseUsageMode.Designtime) {
                CreateLicense(string.Empty);
            }
        }

        /// <summary>
        /// Only makes sure a license exists; featureId is not consulted, so no feature is refused
        /// on version grounds here.
        /// </summary>
        internal static void VerifyLicense(FeatureID featureId) {
            VerifyLicense();
        }

        /// <summary>
        /// Replaces a license of the same product and major.minor under the list lock and appends
        /// the new one; the break avoids continuing the enumeration after Remove.
        /// </summary>
        private static void CreateLicense(string licenseKey) {
            ProductLicense newLicense = ReaderWriterLicense.CreateLicense(licenseKey, typeof(Licenser));
            lock (((ICollection)LicenseList).SyncRoot) {
                foreach (ProductLicense item in LicenseList) {
                    ReaderWriterLicense existing = (ReaderWriterLicense)item;
                    if (existing.Product == newLicense.Product && existing.VersionMajor == newLicense.VersionMajor && existing.VersionMinor == newLicense.VersionMinor) {
                        LicenseList.Remove(existing);
                        break;
                    }
                }
                LicenseList.Add(newLicense);
            }
        }
    }

    /// <summary>
    /// Mutable holder for the fields of the end-of-central-directory record and its Zip64 locator,
    /// along with the archive comment.
    /// </summary>
    public class ZipEndHeader {
        // Fields
        internal const uint Zip64Signature = 101075792u;
        internal const uint Zip64LocatorSignature = 117853008u;
        internal const uint Signature = 101010256u;
        internal long m_currentOffset;
        /// <summary>
        /// Starts at uint.MaxValue rather than 0, unlike the other disk and offset fields.
        /// </summary>
        internal uint m_currentDiskNumber = uint.MaxValue;
        internal uint m_centralDiskNumber;
        internal ulong m_nbCentralOnCurrDisk;
        internal ulong m_nbCentralHeaders;
        internal ulong m_centralDirSize;
        internal long m_centralDirOffset;
        internal string m_zipComment = string.Empty;
        /// <summary>
        /// Kept equal to m_zipComment.Length by the ZipComment setter; with the default empty
        /// comment both are zero.
        /// </summary>
        internal ushort m_zipCommentLength;
        internal uint m_zip64EndHeaderDisk;
        internal long m_zip64EndHeaderOffset;

        // Constructors
        public ZipEndHeader() {
        }

        /// <summary>
        /// Goes through the property so that the same length check applies to a comment passed to
        /// the constructor.
        /// </summary>
        public ZipEndHeader(string zipComment) {
            ZipComment = zipComment;
        }

        // Properties
        public string ZipComment {
            get {
                return m_zipComment;
            }
            set {
                // Length counts UTF-16 characters. A null value throws NullReferenceException
                // here, before either field is changed.
                if (value.Length > 65535) {
                    throw new ArgumentException("The zip comment can not exceed 65535 characters.");
                }
                // The cast cannot overflow because longer values were rejected above; for example,
                // a 10-character comment stores 10.
                m_zipCommentLength = (ushort)value.Length;
                m_zipComment = value;
            }
        }
    }

    /// <summary>
    /// Settings for one entry written in streaming mode: its name, compression method and level,
    /// encryption and comment.
    /// </summary>
    public class ZipItemLocalHeader {
        // Fields
        private CompressionMethod m_compressionMethod;
        private CompressionLevel m_compressionLevel;
        private EncryptionMethod m_encryptionMethod;
        private string m_encryptionPassword;
        private string m_fileName;
        private string m_comment;

        // Constructors
        public ZipItemLocalHeader(string fileName)
            : this(fileName, Xceed.Compression.CompressionMethod.Deflated, Xceed.Compression.CompressionLevel.Normal) {
        }

        /// <summary>
        /// The one-argument constructor chains to here with Deflated and Normal, and this one adds
        /// Compatible encryption with an empty password.
        /// </summary>
        public ZipItemLocalHeader(string fileName, CompressionMethod compressionMethod, CompressionLevel compressionLevel)
            : this(fileName, compressionMethod, compressionLevel, Xceed.Zip.EncryptionMethod.Compatible, string.Empty) {
        }

        public ZipItemLocalHeader(string fileName, CompressionMethod compressionMethod, CompressionLevel compressionLevel, EncryptionMethod encryptionMethod, string encryptionPassword) {
            // Makes sure the name starts with the platform separator; on Windows "docs\a.txt"
            // becomes "\docs\a.txt". Neither the FileName setter nor the internal constructor does
            // this, and a null fileName throws here.
            if (!fileName.StartsWith(Path.DirectorySeparatorChar.ToString())) {
                fileName = Path.DirectorySeparatorChar + fileName;
            }
            m_fileName = fileName;
            m_compressionMethod = compressionMethod;
            m_compressionLevel = compressionLevel;
            m_encryptionMethod = encryptionMethod;
            m_encryptionPassword = encryptionPassword;
            m_comment = string.Empty;
        }

        /// <summary>
        /// Builds a header from item information the reader has parsed. Level, encryption method
        /// and comment are copied, but the password is not set, so it stays null.
        /// </summary>
        internal ZipItemLocalHeader(ReaderWriterItemInfo streamingInfo) {
            m_fileName = streamingInfo.FileName;
            m_compressionLevel = streamingInfo.CompressionLevel;
            // Converts the reader's ZipCompressionMethod into the compression library's enum one
            // value at a time; any value outside these seven cases is refused.
            switch (streamingInfo.CompressionMethod) {
                case ZipCompressionMethod.Stored:
                    m_compressionMethod = Xceed.Compression.CompressionMethod.Stored;
                    break;
                case ZipCompressionMethod.Deflated:
                    m_compressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                    break;
                case ZipCompressionMethod.Deflated64:
                    m_compressionMethod = Xceed.Compression.CompressionMethod.Deflated64;
                    break;
                case ZipCompressionMethod.BZip2:
                    m_compressionMethod = Xceed.Compression.CompressionMethod.BZip2;
                    break;
                case ZipCompressionMethod.LZMA:
                    m_compressionMethod = Xceed.Compression.CompressionMethod.LZMA;
                    break;
                case ZipCompressionMethod.BWT:
                    m_compressionMethod = Xceed.Compression.CompressionMethod.BWT;
                    break;
                case ZipCompressionMethod.PPMd:
                    m_compressionMethod = Xceed.Compression.CompressionMethod.PPMd;
                    break;
                default:
                    // GetName returns null for a value that is not a named member, and ToString
                    // then gives its number, so the message always names the method.
                    string methodName = Enum.GetName(typeof(ZipCompressionMethod), streamingInfo.CompressionMethod);
                    if (methodName == null) {
                        methodName = streamingInfo.CompressionMethod.ToString();
                    }
                    // GetType() puts the runtime type name into the message, which helps when a
                    // subclass raises the error.
                    throw new ZipReaderException("Compression method " + methodName + " is not supported by " + GetType());
            }
            m_encryptionMethod = streamingInfo.EncryptionMethod;
            m_comment = streamingInfo.FileComment;
        }

        // Properties
        public CompressionMethod CompressionMethod {
            get {
                return m_compressionMethod;
            }
            set {
                m_compressionMethod = value;
            }
        }

        public CompressionLevel CompressionLevel {
            get {
                return m_compressionLevel;
            }
            set {
                m_compressionLevel = value;
            }
        }

        public string EncryptionPassword {
            get {
                return m_encryptionPassword;
            }
            set {
                m_encryptionPassword = value;
            }
        }

        public EncryptionMethod EncryptionMethod {
            get {
                return m_encryptionMethod;
            }
            set {
                m_encryptionMethod = value;
            }
        }

        public string FileName {
            get {
                return m_fileName;
            }
            set {
                m_fileName = value;
            }
        }

        public string Comment {
            get {
                return m_comment;
            }
            set {
                m_comment = value;
            }
        }

        /// <summary>
        /// A name counts as a folder only when it ends with Path.DirectorySeparatorChar, so on
        /// Windows a name ending in '/' is treated as a file. A null FileName throws here.
        /// </summary>
        public bool IsFolder {
            get {
                return m_fileName.EndsWith(Path.DirectorySeparatorChar.ToString());
            }
        }

        // Methods
        public override string ToString() {
            // Returns the entry name as stored, including the leading separator that the public
            // constructor adds.
            return FileName;
        }
    }
}
