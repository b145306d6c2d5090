/*
 * Tests the cipher registry, the symmetric cipher, certificate listing and the async principal
 * wrapper. CiphersManager keeps registered versions for the whole process, so each test registers
 * its own version name. Encrypted strings start with their version in brackets, and an unknown
 * version in that prefix makes Decrypt throw. SymmetricCipher is checked for round trips between
 * two instances built from the same inputs, for offsets, for text forms and for argument errors.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	public class SecurityTests
	{
		[Fact]
		public void CiphersManagerEncryptsUnderARegisteredVersion()
		{
			// Registering a version name that is not yet known returns true.
			Assert.True(CiphersManager.RegisterCipherInstance(CipherSeedData.GetInstance("test-v1", "mixin", "key", "pepper-salt")));
			var encrypted = CiphersManager.Encrypt("secret text", "test-v1");
			Assert.StartsWith("[test-v1]", encrypted);
			Assert.DoesNotContain("secret", encrypted);
			Assert.True(CiphersManager.IsEncrypted(encrypted));
			Assert.Equal("test-v1", CiphersManager.GetVersionIfEncrypted(encrypted));
			Assert.Equal("secret text", CiphersManager.Decrypt(encrypted));
			// Encrypting text that is already encrypted under this version returns the very same
			// string object, so nothing is encrypted twice.
			Assert.Same(encrypted, CiphersManager.Encrypt(encrypted, "test-v1"));
			// Text that only contains the bracketed version, without starting with it, is not
			// taken for ciphertext and is encrypted normally.
			var bracketed = CiphersManager.Encrypt("see [test-v1] here", "test-v1");
			Assert.DoesNotContain("see", bracketed);
			Assert.Equal("see [test-v1] here", CiphersManager.Decrypt(bracketed));
		}

		[Fact]
		public void CiphersManagerRules()
		{
			// Registering the same version name a second time, even with other inputs, throws
			// ArgumentException.
			CiphersManager.RegisterCipherInstance(CipherSeedData.GetInstance("test-v2", "mixin", "key", "pepper-salt"));
			Assert.Throws<ArgumentException>(() => CiphersManager.RegisterCipherInstance(CipherSeedData.GetInstance("test-v2", "m", "k", "s")));
			Assert.Throws<ArgumentException>(() => CiphersManager.Encrypt("text", "no-such-version"));
			Assert.Throws<ArgumentException>(() => CiphersManager.Encrypt(null, "test-v2"));
			Assert.Throws<ArgumentException>(() => CiphersManager.Decrypt("[no-such-version]AAAA"));
			Assert.Throws<ArgumentException>(() => CiphersManager.Decrypt("plain"));
			// A whitespace-only second argument is rejected when the seed data is built.
			Assert.Throws<ArgumentException>(() => CipherSeedData.GetInstance("v", " ", "k", "s"));
			string result;
			// TryDecrypt on plain text returns false but hands the input back unchanged in result.
			Assert.False(CiphersManager.TryDecrypt("plain", out result));
			Assert.Equal("plain", result);
			Assert.False(CiphersManager.TryDecrypt(null, out result));
			Assert.False(CiphersManager.IsEncrypted(null));
			Assert.Null(CiphersManager.GetVersionIfEncrypted("plain"));
		}

		[Fact]
		public void SymmetricCipherRoundTrips()
		{
			// The two instances are built from identical arguments and must decrypt each other's
			// output, so their keys come from these inputs rather than from randomness.
			var cipher = new SymmetricCipher("key", "pepper-salt", new AesManaged(), 32, 16);
			var same = new SymmetricCipher("key", "pepper-salt", new AesManaged(), 32, 16);
			var bytes = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
			Assert.Equal(bytes, same.Decrypt(cipher.Encrypt(bytes)));
			// Encrypt(bytes, 10, 20) covers bytes 10 to 29. The ciphertext is wrapped in a marker
			// byte on each side and decrypted from offset 1 with its own length, which shows that
			// offsets are honoured.
			var part = cipher.Encrypt(bytes, 10, 20);
			var framed = new byte[] { 7 }.Concat(part).Concat(new byte[] { 7 }).ToArray();
			Assert.Equal(bytes.Skip(10).Take(20), cipher.Decrypt(framed, 1, part.Length));
			Assert.Equal("h\u00e9llo", same.DecryptToString(cipher.EncryptToBase64String("h\u00e9llo")));
			Assert.Equal(new byte[] { 104, 105 }, cipher.Decrypt(Convert.ToBase64String(cipher.Encrypt("hi"))));
			Assert.NotEqual(cipher.Encrypt(bytes), new SymmetricCipher("other", "pepper-salt", new AesManaged(), 32, 16).Encrypt(bytes));
			// Offset 30 plus count 20 is 50, which exceeds the 40-byte array, so the call is
			// rejected.
			Assert.Throws<ArgumentException>(() => cipher.Encrypt(bytes, 30, 20));
			Assert.Throws<ArgumentException>(() => cipher.Decrypt(new byte[0]));
			Assert.Throws<ArgumentException>(() => new SymmetricCipher(" ", "pepper-salt", new AesManaged()));
			// Built without the two size arguments, the cipher still round trips.
			var sized = new SymmetricCipher("key", "pepper-salt", new AesManaged());
			Assert.Equal(bytes, sized.Decrypt(sized.Encrypt(bytes)));
			// Three bytes are not a valid ciphertext, so decryption fails with a
			// CryptographicException or a subtype.
			Assert.ThrowsAny<CryptographicException>(() => cipher.Decrypt(new byte[] { 1, 2, 3 }));
		}

		// a self-signed certificate, CN=SELVARIX test certificate
		const string CERTIFICATE = "MIICJjCCAY+gAwIBAgIUC44je8amZciEyR4iE69AzcliSwowDQYJKoZIhvcNAQELBQAwJDEiMCAGA1UEAwwZU0VMVkFSSVggdGVzdCBjZXJ0aWZpY2F0ZTAgFw0yNjEyMTAxNTA2MzJaGA8yMTI2MTExNjE1MDYzMlowJDEiMCAGA1UEAwwZU0VMVkFSSVggdGVzdCBjZXJ0aWZpY2F0ZTCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEAo5KDZxFpVC+WBbCttGhnue7QAkMMoknxLLT3vyZcjJRrmTAwitpyDz6jaUe4zwGD+IvaotaqmJuPqezQF+WCq+F7C+IIoWwaMfJFbD3jKUvolSNSHC5RGiHwI+A6h3bA0yZGsWfCcEdkWmubex154dVQ8AZqzPmXQkghPGfvzNsCAwEAAaNTMFEwHQYDVR0OBBYEFGnWThpiVREE97fnGqiyyjiEOU0PMB8GA1UdIwQYMBaAFGnWThpiVREE97fnGqiyyjiEOU0PMA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADgYEATrOCCnOUYKp7nn8gnK9s/8aUXl3hSUSd2dBoxpaAV3jr5jFl/sSVvxY/XqfnJwmAL9iJory9Mg/grvlGUJ2ovZuQLG/uP8YqzIAWNmzzyHe7RYHxpuzxafj32zyk8lrjtk4BAY0CFb6hIyur68YZvJjY0D84nNg0CNnajAa3nVI=";

		[Fact]
		public void CertificatesListsAStore()
		{
			// The certificate is added to the current user's TrustedPeople store and removed again
			// in finally, so a failed assertion does not leave it behind.
			var certificate = new X509Certificate2(Convert.FromBase64String(CERTIFICATE));
			var store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
			store.Close();
			try
			{
				Assert.Contains(Security.Certificates(StoreName.TrustedPeople, StoreLocation.CurrentUser), found => found.Thumbprint == certificate.Thumbprint);
			}
			finally
			{
				store.Open(OpenFlags.ReadWrite);
				store.Remove(certificate);
				store.Close();
			}
			// After removal, Certificates must no longer list the certificate, so the listing
			// reads the store fresh.
			Assert.DoesNotContain(Security.Certificates(StoreName.TrustedPeople, StoreLocation.CurrentUser), found => found.Thumbprint == certificate.Thumbprint);
		}

		[Fact]
		public void PrincipalAsyncWrapperAsksTheWrappedPrincipal()
		{
			// The async and synchronous role checks both answer from the wrapped principal's
			// roles, and Identity passes through unchanged.
			var principal = new PrincipalAsyncWrapper(new GenericPrincipal(new GenericIdentity("ann"), new[] { "admin" }));
			Assert.True(principal.IsInRoleAsync("admin").Result);
			Assert.False(principal.IsInRoleAsync("guest").Result);
			Assert.True(principal.IsInRole("admin"));
			Assert.Equal("ann", principal.Identity.Name);
		}
	}
}
