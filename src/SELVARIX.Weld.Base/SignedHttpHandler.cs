using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace SELVARIX.Weld.Base
{
	/// <summary>
	/// Http handler wrapper that provides JSONP interface with signed credentials
	/// </summary>
	public class SignedHttpHandler
		: HttpAsyncHandlerBase
	{
		/// <summary>
		/// Name of the query string that holds encrypted identity name and IV
		/// </summary>
		public const string QUERY_USER = "user";

		/// <summary>
		/// Name of the query string that holds hash(user+data)
		/// </summary>
		public const string QUERY_HASH = "hash";
		
		/// <summary>
		/// Name of the JSONP callback string
		/// </summary>
		public const string QUERY_CALLBACK = "callback";

		private readonly IHttpAsyncHandler _handler;
		private readonly byte[] _key;

		/// <summary>
		/// Initializes an instance of the <see cref="SignedHttpHandler"/> class
		/// </summary>
		public SignedHttpHandler(IHttpAsyncHandler handler, byte[] key)
		{
			// assign inputs
			_handler = handler;
			// The same key serves as the AES key and the HMAC key, so it must be a valid AES key
			// size, as Key() produces.
			_key = key;
		}

		/// <summary>
		/// Returns name of the callback, which is usually "callback" but can be customized
		/// </summary>
		public virtual string Callback(HttpContext context)
		{
			// default callback function name
			var callback = context.Request.QueryString[QUERY_CALLBACK];
			return callback;
		}

		/// <summary>
		/// Returns user dependent information, such as username or session key
		/// key it is security sensitive and cannot be passed in query string
		/// </summary>
		public virtual string User(HttpContext context)
		{
			var user = context.Request.QueryString[QUERY_USER];
			return user;
		}

		/// <summary>
		/// Returns hash of a request
		/// </summary>
		public virtual string Hash(HttpContext context)
		{
			var hash = context.Request.QueryString[QUERY_HASH];
			return hash;
		}

		/// <summary>
		/// Implodes and returns all query string data in a standardized way that can be used as secure hash
		/// </summary>
		public virtual string Data(HttpContext context)
		{
			// take name and values collection
			var query_string = context.Request.QueryString;

			// implode all key-value pairs in a stable fashion, sort both key and values
			var nvp_all = query_string.AllKeys.Where(k => k != QUERY_USER && k != QUERY_HASH && k != QUERY_CALLBACK); // skip signature keys
			// Tuple.ToString gives "(k, v)", so a=1&b=2 becomes "(a, 1)(b, 2)". Sorting keys and
			// values makes the text independent of parameter order.
			var data = string.Concat
				(
					from k in nvp_all.OrderBy(k => k) from v in query_string.GetValues(k).OrderBy(v => v) select new Tuple<string, string>(k, v)
				);

			// return imploded data
			return data;
		}

		/// <summary>
		/// Main request processing callback
		/// </summary>
		public Task ProcessRequestAsyncInner(HttpContext context)
		{
			// we want to call inner bindings processing and convert our method signature
			// to the one consumed by the Tasks framework, used to avoid buffering
			return Task.Factory.FromAsync(_handler.BeginProcessRequest, _handler.EndProcessRequest, context, null);
		}

		/// <summary>
		/// Generates key used for both authentication and request hash
		/// </summary>
		public static byte[] Key()
		{
			// A fresh random key of AesManaged's default size.
			using (var aes = new AesManaged())
			{
				// generate key
				aes.GenerateKey();

				// return its foundations
				return aes.Key;
			}
		}

		/// <summary>
		/// Generates salt
		/// </summary>
		public static byte[] Salt()
		{
			// A random 16-byte value, the AES block size, later used as both IV and salt.
			using (var aes = new AesManaged())
			{
				// generate IV
				aes.GenerateIV();

				// retrieve IV, used as salt
				return aes.IV;
			}
		}

		/// <summary>
		/// Encrypts data with aes and returns it
		/// </summary>
		public static byte[] Encrypt(byte[] data, byte[] key, byte[] salt)
		{
			// The CryptoStream is disposed before ToArray so the final padded block gets written.
			using (var l_dst = new MemoryStream())
			{
				// obtain aes encrypted
				using (var aes = new AesManaged())
				{
					// obtain encryptor
					using (var aes_encryptor = aes.CreateEncryptor(key, salt))
					{
						// obtain encryption stream
						using (var l_aes = new CryptoStream(l_dst, aes_encryptor, CryptoStreamMode.Write))
						{
							// transform
							l_aes.Write(data, 0, data.Length);
						}
					}
				}

				// return encrypted bytes
				return l_dst.ToArray();
			}
		}

		/// <summary>
		/// Decrypts data with aes and returns it
		/// </summary>
		public static byte[] Decrypt(byte[] data, byte[] key, byte[] salt)
		{
			using (var l_dst = new MemoryStream())
			{
				// obtain aes encrypted
				using (var aes = new AesManaged())
				{
					// obtain decryptor
					using (var aes_decryptor = aes.CreateDecryptor(key, salt))
					{
						// obtain decryption stream for given data
						using (var l_src = new MemoryStream(data))
						{
							// A wrong key, IV or padding throws CryptographicException here.
							using (var l_aes = new CryptoStream(l_src, aes_decryptor, CryptoStreamMode.Read))
							{
								// decrypt it, return fully initialized stream
								l_aes.CopyTo(l_dst);
							}
						}
					}
				}

				// return decrypted data
				return l_dst.ToArray();
			}
		}

		/// <summary>
		/// Calculates keyed sha hash of data
		/// </summary>
		public static byte[] Hash(byte[] data, byte[] key)
		{
			// HMAC-SHA256, always 32 bytes.
			using (var sha = new HMACSHA256(key))
			{
				// will return hash from data
				return sha.ComputeHash(data);
			}
		}

		/// <summary>
		/// Packs two parameters onto single buffer
		/// </summary>
		public static byte[] Concatenate(byte[] lhs, byte[] rhs)
		{
			// Layout is [int32 len][lhs][int32 len][rhs]. A 3-byte and a 16-byte input give
			// 4+3+4+16 = 27 bytes.
			using (var memory = new MemoryStream(lhs.Length + rhs.Length + sizeof(int) + sizeof(int))) // stream with enough memory
			{
				using (var writer = new BinaryWriter(memory))
				{
					// write lhs
					writer.Write(lhs.Length);
					writer.Write(lhs);

					// write rhs
					writer.Write(rhs.Length);
					writer.Write(rhs);
				}

				// return data
				return memory.ToArray();
			}
		}

		/// <summary>
		/// Splits source to two arguments lhs and rhs based on size encoded at the beginning of the stream
		/// </summary>
		public static void Split(byte[] source, out byte[] lhs, out byte[] rhs)
		{
			// split user query hash
			using (var memory = new MemoryStream(source))
			{
				using (var reader = new BinaryReader(memory))
				{
					// Missing length bytes throw EndOfStreamException, and a short body yields a
					// shorter array. Bytes after rhs are ignored.
					lhs = reader.ReadBytes(reader.ReadInt32());
					rhs = reader.ReadBytes(reader.ReadInt32());
				}
			}
		}

		/// <summary>
		/// Validates user using salt by comparing decrypted name
		/// </summary>
		public void Validate(byte[] user, byte[] name, byte[] salt)
		{
			// split into user and IV
			byte[] data;
			byte[] salt_decrypted;
			// The token is Concatenate(Encrypt(Concatenate(name, salt)), salt). The outer salt is
			// the IV.
			Split(user, out data, out salt_decrypted);

			// decrypt username with salt
			var data_decrypted = Decrypt(data, _key, salt_decrypted);

			// split decrypted data to name and salt that follows anyway
			byte[] name_compared;
			byte[] salt_compared;
			Split(data_decrypted, out name_compared, out salt_compared); // fails if no data

			// succeed if salt was fine, we always have salt
			var success = name_compared.SequenceEqual(name) && salt_decrypted.SequenceEqual(salt) && salt_compared.SequenceEqual(salt);
			if (!success)
			{
				// throw something to indicate failure
				throw new InvalidOperationException("failed to verify authentication");
			}
		}

		/// <summary>
		/// Main request processing callback
		/// </summary>
		private System.Collections.Generic.IEnumerable<Task> _ProcessRequestAsync(HttpContext context)
		{
			// obtain user here
			var encoding = System.Text.Encoding.UTF8;
			// Without both hash and user, a newly signed token is returned as a JSONP script. With
			// both, the signature is checked and the inner handler runs. A null identity name
			// makes GetBytes throw.
			var user_identity = context.User.Identity;

			// handle hash and user encryption
			if (string.IsNullOrEmpty(Hash(context)) || string.IsNullOrEmpty(User(context)))
			{
				// obtain name of the user and call script with proper callback here
				var user_name = encoding.GetBytes(user_identity.Name);

				// obtain a salt and encrypt user name
				var salt = Salt();

				// encode user to query friendly mode
				var user = Concatenate(Encrypt(Concatenate(user_name, salt), _key, salt), salt);

				// verify authenticity
				Validate(user, user_name, salt);

				// clone query string, extend it with adjusted user id
				var data = encoding.GetBytes(Data(context));

				// provide hash
				var hash = Hash(Concatenate(data, user), _key);

				// construct response
				var serializer = new JavaScriptSerializer();
				var callback = CheckCallback(Callback(context));

				// write out script
				var response = new
				{
					user = Convert.ToBase64String(user),
					hash = Convert.ToBase64String(hash),
				};
				// Produces callback({"user":"...","hash":"..."}).
				var script = callback + "(" + serializer.Serialize(response) + ")";

				// write script to response
				{
					// Encoded with the response's own content encoding so the bytes match its
					// declared charset.
					var response_array = context.Response.ContentEncoding.GetBytes(script);
					context.Response.ContentType = "text/javascript";

					// obtain output and flush response
					using (var response_output = context.Response.OutputStream)
					{
						using (var writing = response_output.WriteAsync(response_array, 0, response_array.Length))
						{
							yield return writing;
							writing.Wait();
						}
					}
				}

				// we're done
				yield break;
			}

			// verify request hash
			var data_actual = encoding.GetBytes(Data(context));
			// A value that is not Base64 throws FormatException.
			var user_actual = Convert.FromBase64String(User(context));
			var hash_actual = Convert.FromBase64String(Hash(context));
			// The hash covers both the query data and the user token, so a token only verifies
			// with the exact query it was signed for.
			var hash_generated = Hash(Concatenate(data_actual, user_actual), _key);
			// A mismatch ends with no output and the inner handler never runs.
			if (!hash_generated.SequenceEqual(hash_actual))
			{
				// done
				yield break;
			}

			// verify that the signed user is the one making the request
			byte[] user_data, user_salt;
			// The salt is read from the token itself, and the name comparison ties the token to
			// the current identity.
			Split(user_actual, out user_data, out user_salt);
			Validate(user_actual, encoding.GetBytes(user_identity.Name), user_salt);

			// verification succeeded, now handle main request
			using (var inner = ProcessRequestAsyncInner(context))
			{
				// Reached only after both the hash and the user check pass.
				yield return inner;
				inner.Wait();
			}
		}

		/// <summary>
		/// Main request processing callback
		/// </summary>
		public override Task ProcessRequestAsync(HttpContext context)
		{
			// spawn iterative task
			return Task.Factory.Iterate(_ProcessRequestAsync(context));
		}
	}
}
