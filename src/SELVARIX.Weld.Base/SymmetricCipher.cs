/*
 * Encrypts and decrypts bytes and strings with a caller-supplied SymmetricAlgorithm. Its key and
 * IV are derived once, in the constructor, from a password and salt through PBKDF2
 * (Rfc2898DeriveBytes). Every call creates a fresh encryptor or decryptor from that one algorithm
 * object, so all calls share its key, IV, mode and padding. The string variants use UTF-8, and the
 * Base64 variants wrap the byte results.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SELVARIX.Weld.Base
{

  public class SymmetricCipher
  {
    SymmetricAlgorithm _algorithm;

    /// <summary>
    /// Symmetric Cipher
    /// </summary>
    public SymmetricCipher(string key, string salt, SymmetricAlgorithm algo,
                            int keySize = 256 / 8, int ivSize = 256 / 8)
    {
      Validation.AssertArgument(!string.IsNullOrWhiteSpace(key), "!string.IsNullOrWhiteSpace(key)");
      Validation.AssertArgument(!string.IsNullOrWhiteSpace(salt), "!string.IsNullOrWhiteSpace(salt)");
      Validation.AssertArgument(algo != null, "algo != null");
      Validation.AssertArgument(keySize > 0, "keySize > 0");
      Validation.AssertArgument(ivSize > 0, "ivSize > 0");

      const int HASH_ITERATIONS = 7;
      // The salt's UTF-8 bytes feed a derivation of 7 iterations.
      byte[] saltBytes = Encoding.UTF8.GetBytes(salt);

      using (var deriveBytes = new Rfc2898DeriveBytes(key, saltBytes, HASH_ITERATIONS))
      {
        salt = null;
        key = null;

        // The caller's algorithm object is kept and changed in place, so that same instance ends
        // up holding the derived key and IV.
        _algorithm = algo;
        // keySize counts bytes, and the default 32 means 256 bits. A size the algorithm does not
        // accept makes the Key setter throw.
        _algorithm.Key = deriveBytes.GetBytes(keySize);
        deriveBytes.IterationCount += 3;              // Don't just reuse the same hash sequence
        // Setting IterationCount resets the derivation, so the IV comes from a new 10-iteration
        // run. The IV length is capped at one block: for a 128-bit block the default 32 becomes 16
        // bytes.
        _algorithm.IV = deriveBytes.GetBytes(Math.Min(ivSize, _algorithm.BlockSize / 8)); // an IV is one block
      }
    }

    public byte[] Encrypt(byte[] plainText)
    {
      Validation.AssertArgument(plainText != null, "plainText != null");

      return Encrypt(plainText, 0, plainText.Length);
    }

    public byte[] Encrypt(byte[] plainText, int offset, int count)
    {
      Validation.AssertArgument(plainText != null, "plainText != null");
      Validation.AssertArgument(offset + count <= plainText.Length, "offset + count <= plainText.Length");

      using (var enc = _algorithm.CreateEncryptor())
      {
        // Pads and encrypts the slice in one TransformFinalBlock call, using the algorithm's
        // padding mode. Unlike Decrypt, an empty input is allowed here.
        return enc.TransformFinalBlock(plainText, offset, count);
      }
    }

    public byte[] Encrypt(string plainText)
    {
      Validation.AssertArgument(plainText != null, "plainText is null");

      // 1. Encode to bytes based on UTF8.
      var unicode = new UTF8Encoding(true, true); // throw on invalid sequence
      // GetBytes writes no byte-order mark, so the output holds only the encoded text. A lone
      // surrogate throws.
      byte[] plainBytes = unicode.GetBytes(plainText);

      return Encrypt(plainBytes);
    }

    public string EncryptToBase64String(string plainText)
    {
      Validation.AssertArgument(plainText != null, "plainText is null");

      byte[] bytes = Encrypt(plainText);
      return Convert.ToBase64String(bytes);
    }


    public byte[] Decrypt(byte[] cipherText)
    {
      Validation.AssertArgument(cipherText != null, "cipherText!= null");
      Validation.AssertArgument(cipherText.Length > 0, "cipherText.Length > 0");

      return Decrypt(cipherText, 0, cipherText.Length);
    }

    /// <summary>
    /// Rejects an empty input. A length or padding mismatch makes TransformFinalBlock throw
    /// CryptographicException.
    /// </summary>
    public byte[] Decrypt(byte[] cipherText, int offset, int count)
    {
      Validation.AssertArgument(cipherText != null, "cipherText != null");
      Validation.AssertArgument(cipherText.Length > 0, "cipherText.Length > 0");
      Validation.AssertArgument(offset < cipherText.Length, "offset < cipherText.Length");
      Validation.AssertArgument(offset + count <= cipherText.Length, "offset + count <= cipherText.Length");

      using (var dec = _algorithm.CreateDecryptor())
      {
        return dec.TransformFinalBlock(cipherText, offset, count);
      }
    }

    public byte[] Decrypt(string base64EncodedCipherText)
    {
      Validation.AssertArgument(!string.IsNullOrEmpty(base64EncodedCipherText), "!string.IsNullOrEmpty(base64EncodedCipherText)");

      // Invalid Base64 throws FormatException before any decryption starts.
      byte[] cipherBytes = Convert.FromBase64String(base64EncodedCipherText);
      return Decrypt(cipherBytes);
    }

    public string DecryptToString(string base64EncodedCipherText)
    {
      Validation.AssertArgument(!string.IsNullOrEmpty(base64EncodedCipherText), "!string.IsNullOrEmpty(base64EncodedCipherText)");

      byte[] cipherBytes = Convert.FromBase64String(base64EncodedCipherText);
      return DecryptToString(cipherBytes);
    }

    public string DecryptToString(byte[] cipherText)
    {
      Validation.AssertArgument(cipherText != null, "cipherText != null");
      Validation.AssertArgument(cipherText.Length > 0, "cipherText.Length > 0");

      byte[] plainBytes = Decrypt(cipherText);

      // 2. UTF8 back into a string.
      UTF8Encoding unicode = new UTF8Encoding(true, true); // throw on invalid sequence
      // Decrypted bytes that are not valid UTF-8 throw here rather than becoming replacement
      // characters.
      return unicode.GetString(plainBytes);
    }
  }

} // ::SELVARIX::Weld::Base
