/*
 * Builds and reads OPC zip packages through System.IO.Packaging and gzip-compresses byte arrays.
 * Archiving and expanding are iterators that yield one copy task per part and wait on it before
 * the next part; ArchiveAsync and ExpandAsync pass them to Task.Factory.Iterate.
 * ExpandIntoDirectory supplies target files and rejects paths that leave its root.
 */
using System.Collections.Generic;
using System.IO;
using System;
using System.IO.Packaging;
using System.Linq;
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base
{
	public static partial class Zip
	{
        // This enumerates through the package's parts, sizing each part
		public static long ArchiveLength(Stream archive)
		{
			using (Package package = Package.Open(archive, System.IO.FileMode.Open, System.IO.FileAccess.Read)) {
                long result = 0;
				PackagePartCollection parts = package.GetParts();
                foreach (PackagePart part in parts) {

				    using (Stream part_stream = part.GetStream()) {
                        // Adds each part's stream length, e.g. parts of 10 and 20 bytes give 30.
                        result += part_stream.Length;
				    }
				}
                return result;
			}
		}

		public static IEnumerable<Stream> OpenRead(IEnumerable<string> paths)
		{
			// Lazy: each file is opened only when the sequence is enumerated, and the archiving
			// loop disposes it after copying.
			return paths.Select(path => FileSystem.OpenAsyncRead(path));
		}

		// For safety, names returned are the file name of the non-nested file in the package; clients should
		// use their own prefix for clarity or to avoid naming conflicts.
		public static string RelativePathIsFileName(Stream stream)
		{
			FileStream file_stream = (FileStream)stream;

			var info = new FileInfo(file_stream.Name);
			return info.Name;
		}

		private static IEnumerable<Task> _ArchiveAsync(Stream archive, IEnumerable<Stream> streams, Func<Stream, string> MakeRelativePath)
        {
			using (Package package = Package.Open(archive, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
			// Add each file to the package
			foreach (System.IO.Stream source in streams)
			using (source)
			{
				String stream_path = MakeRelativePath(source);
				// CreatePartUri turns a relative name such as a.txt into the part URI /a.txt; two
				// sources with the same name make CreatePart throw.
				Uri stream_uri = PackUriHelper.CreatePartUri(new Uri(stream_path, UriKind.Relative));
				PackagePart part = package.CreatePart(stream_uri, "*/*", CompressionOption.Maximum);

				// Copy the data to the part
				using (Stream device = part.GetStream())
				using (Task copy = source.CopyStreamAsync(device))
				{
					yield return copy;
					// Resumes only after the yielded task was consumed; Wait rethrows a failed
					// copy before the part stream is closed.
					copy.Wait();
				}
			}
		}

		public static Task ArchiveAsync(Stream archive, IEnumerable<Stream> streams, Func<Stream, string> MakeRelativePath)
		{
			return Task.Factory.Iterate(_ArchiveAsync(archive, streams, MakeRelativePath));
		}

		public static Func<string, Stream> ExpandIntoDirectory(string path_root)
		{
			return path => FileSystem.OpenAsyncWrite(CombineWithinRoot(path_root, path), FileMode.CreateNew);
		}

		private static string CombineWithinRoot(string path_root, string path)
		{
			string combined = Path.Combine(path_root, path);
			// An empty root means the current directory; the root gets a trailing separator so a
			// sibling such as C:\out2 cannot pass as inside C:\out.
			string root = Path.GetFullPath(path_root.Length == 0 ? "." : path_root);
			string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(combined);
			// E.g. root C:\out and path ..\x give C:\x, which lacks the prefix C:\out\ and is
			// rejected; matching ignores case.
			if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				throw new InvalidDataException("Path '" + path + "' lies outside the target directory");
			}
			return combined;
		}

		private static IEnumerable<Task> _ExpandAsync(Stream archive, Func<string, Stream> MakeStream)
        {
			using (Package package = Package.Open(archive, System.IO.FileMode.Open, System.IO.FileAccess.Read))
			{
				PackagePartCollection parts = package.GetParts();
				foreach (PackagePart part in parts)
				{
					// rename the stream path string for consistency with standard windows paths
					var item_path_in_archive = part.Uri.OriginalString.Replace('/', '\\').Substring(1);
					using (Stream device = part.GetStream())
					using (Stream file = MakeStream(item_path_in_archive))
					using (Task copy = device.CopyStreamAsync(file))
					{
						yield return copy;
						copy.Wait();
					}
				}
			}
		}

		public static Task ExpandAsync(Stream archive, Func<string, Stream> MakeStream)
		{
			return Task.Factory.Iterate(_ExpandAsync(archive, MakeStream));
		}

		static public byte[] Compress(byte[] source)
		{
			using (var stream = new MemoryStream())
			{
				// leaveOpen true keeps the MemoryStream usable after the GZipStream is disposed,
				// which writes the gzip trailer before ToArray reads the bytes.
				using (var compressedStream = new System.IO.Compression.GZipStream(
					stream, System.IO.Compression.CompressionMode.Compress, true))
				{
					compressedStream.Write(source, 0, source.Length);
				}

				return stream.ToArray();
			}
		}

		static public Stream Decompress(Stream stream)
		{
			return new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress);
		}

		static public byte[] Decompress(byte[] source, bool passthroughOnFormatFailure = false)
		{
			try
			{
				using (var stream = new MemoryStream(source))
				using (var compressedStream = Decompress(stream))
				using (var resultStream = new MemoryStream())
				{
					compressedStream.CopyTo(resultStream);
					return resultStream.ToArray();
				}
			}
			catch (Exception error) when (error is InvalidDataException || error is IOException) // Mono reports bad data as an IOException
			{
				// With passthrough on, data that is not valid gzip is returned unchanged, so
				// callers can accept both compressed and raw input.
				if (passthroughOnFormatFailure)	{
					return source;
				}
				throw;
			}
		}
	}
}
