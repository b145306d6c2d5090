/*
 * Encrypts strings with a registered symmetric cipher and marks the result by prefixing the
 * cipher's version in square brackets, then decrypts by reading that prefix back. Ciphers live in
 * a lock-guarded registry keyed case-insensitively by version. A version must be registered from a
 * CipherSeedData before Encrypt or Decrypt can use it. The single regex ParseVersion decides both
 * whether a string counts as encrypted and which version it names.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace SELVARIX.Weld.Base
{
    public static class CiphersManager
    {
        public static string Encrypt(string data, string aVersion)
        {
            Validation.AssertArgument(data != null, "The 'data' input parameter [{0}] cannot be null.", data);
            var sourceVersion = CiphersManager.GetVersionIfEncrypted(data);
            // Data already prefixed with the requested version comes back unchanged, so repeating
            // the call is harmless. This comparison is case-sensitive, so "[v1]abc" requested as
            // "V1" is encrypted again, prefix included, as is data carrying any other version.
            if (aVersion.Equals(sourceVersion))
                return data;
            var seeds = CiphersManager.Ciphers.Get(aVersion);
            Validation.AssertArgument(seeds != null, "The requested Cipher Version [{0}] does not exist!", aVersion);
            var cdata = seeds.Cipher.EncryptToBase64String(data);
            // The prefix uses the registered spelling of the version, followed by the Base64
            // ciphertext.
            return String.Format("[{0}]{1}", seeds.Version, cdata);
        }

        public static string Decrypt(string data)
        {
            string result = null;
            // A null or unprefixed input makes TryDecrypt return false and fails this assertion.
            // An unknown version fails earlier, inside TryDecrypt.
            Validation.AssertArgument(TryDecrypt(data, out result),
                "Invalid format - not properly encrypted data.");
            return result;
        }

        private class CipherData
        {
            internal CipherData(string version, SymmetricCipher cipher)
            {
                Version = version;
                Cipher = cipher;
            }

            public string Version { get; private set; }
            public SymmetricCipher Cipher { get; private set; }
        }

        /// <summary>
        /// The lazy version group stops at the first "]", and the body needs at least one
        /// character. So "[v1]Zm9v" yields version "v1" and body "Zm9v", while "[v1]" alone does
        /// not match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ParseVersion = new System.Text.RegularExpressions.Regex("^\\[(?<version>.+?)\\](?<body>.+)", System.Text.RegularExpressions.RegexOptions.Compiled);

        public static bool TryDecrypt(string data, out string result)
        {
            if (data == null)
            {
                result = null;
                return false;
            }
            var match = ParseVersion.Match(data);
            if (!match.Success)
            {
                // Unprefixed input is passed back as the result with false, so callers can treat
                // it as plain text.
                result = data;
                return false;
            }
            var version = match.Groups["version"].Value;
            var seeds = Ciphers.Get(version);
            // A well-formed prefix naming an unregistered version is asserted against rather than
            // reported as false.
            Validation.AssertArgument(seeds != null, "Invalid cipher version [{0}].", version);
            var body = match.Groups["body"].Value;
            result = seeds.Cipher.DecryptToString(body);
            return true;
        }

        private static class Ciphers
        {
            private static object _SyncRoot = new object();
            /// <summary>
            /// With this comparer, "V1" and "v1" are the same version.
            /// </summary>
            private static IDictionary<string, CipherData> CiphersByVersion = new Dictionary<string, CipherData>(StringComparer.InvariantCultureIgnoreCase);

            public static CipherData Get(string version)
            {
                CipherData result = null;
                lock (_SyncRoot)
                {
                    CiphersByVersion.TryGetValue(version, out result);
                }
                return result;
            }

            public static CipherData RegisterCipherInstance(CipherSeedData aSeedData)
            {
                Validation.AssertArgument(aSeedData != null, "The 'aSeedData' reference cannot be null!");
                lock (_SyncRoot)
                {
                    // Get takes the same lock again, which C# lock allows on one thread. Keeping
                    // the check and the Add under one lock stops two threads registering the same
                    // version.
                    var existing = CiphersManager.Ciphers.Get(aSeedData.Version);
                    Validation.AssertArgument(existing == null, "The CipherSeedData Version [{0}] already exists!", aSeedData.Version);
                    // The passphrase is Key followed by MixinData, so changing either gives a
                    // different cipher. Salt is passed separately.
                    var cipher = new SymmetricCipher(aSeedData.Key + aSeedData.MixinData, aSeedData.Salt, new AesManaged() { BlockSize = 128, KeySize = 256 }, 32, 16);
                    var result = new CipherData(aSeedData.Version, cipher);
                    CiphersByVersion.Add(aSeedData.Version, result);
                    return result;
                }
            }
        }

        public static bool IsEncrypted(string data)
        {
            if (data == null)
                return false;
            // A match only means the string has the prefix shape. Its version may still be
            // unregistered, which would make decryption fail.
            return ParseVersion.IsMatch(data);
        }

        public static string GetVersionIfEncrypted(string data)
        {
            string result = null;
            if (data == null)
                return null;
            var match = ParseVersion.Match(data);
            if (match.Success)
            {
                result = match.Groups["version"].Value;
            }
            return result;
        }

        public static bool RegisterCipherInstance(CipherSeedData aSeedData)
        {
            var data = Ciphers.RegisterCipherInstance(aSeedData);
            // The inner method builds a new CipherData whenever it completes, so a duplicate
            // version does not show up here as false.
            return data != null;
        }
    }

    public sealed class CipherSeedData
    {
        public string MixinData { get; private set; }
        public string Key { get; private set; }
        public string Salt { get; private set; }
        public string Version { get; private set; }

        public static CipherSeedData GetInstance(string aVersion, string aMixinData, string aKey, string aSalt)
        {
            return new CipherSeedData(aVersion, aMixinData, aKey, aSalt);
        }

        private CipherSeedData(string aVersion, string aMixinData, string aKey, string aSalt) 
        {
            // Whitespace-only values count as missing, just like null or empty ones.
            Validation.AssertArgument(!String.IsNullOrWhiteSpace(aVersion), "The 'aVersionSignature' reference cannot be null!");
            Validation.AssertArgument(!String.IsNullOrWhiteSpace(aMixinData), "The 'aMixinData' reference cannot be null!");
            Validation.AssertArgument(!String.IsNullOrWhiteSpace(aKey), "The 'aKey' reference cannot be null!");
            Validation.AssertArgument(!String.IsNullOrWhiteSpace(aSalt), "The 'aSalt' reference cannot be null!");
            this.Version = aVersion;
            this.MixinData = aMixinData;
            this.Key = aKey;
            this.Salt = aSalt;
        }
    }
}
