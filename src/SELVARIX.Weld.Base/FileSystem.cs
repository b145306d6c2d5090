/*
 * Gathers file-system helpers for disk-usage figures, directory creation and clearing, random
 * temporary files and directories, async FileStream defaults, and publishing a finished file by
 * moving it. AtomicPublisher ties the parts together. It creates a temporary file through
 * MakeTemporaryFile, lets the caller write to Stream, then AtomicPublish closes the file and moves
 * it to its target after checking that both paths share a root. Dispose deletes the temporary file
 * if it is still there. Win32 lookups supply the cluster size and compressed file size that the
 * disk-size methods round with.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace SELVARIX.Weld.Base
{
    public static class FileSystem
    {
		#region Constants
		public const int FILE_STREAM_DEFAULT_BUFFER_SIZE = 8192;
		static readonly string TRAILING_SLASH = Path.DirectorySeparatorChar + "";
		#endregion

		#region Regexes
		static readonly Regex _invalid_path_characters = new Regex(@"[^a-z0-9-_]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		#endregion

		#region Disk Size Functions
		public static long GetSizeOnDiskRecursive(string path)
		{
			// The cluster size is read once from the root of path and applied to every file
			// beneath it in all subdirectories.
			var bytes_per_cluster = BytesPerCluster(path);
			var q = from file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
					select new { file, size = GetFileSizeOnDisk(file, bytes_per_cluster) };

			return q.Sum(a => a.size);
		}

		public static long GetFileSizeOnDisk(long byte_count, int bytes_per_cluster)
		{
			// Rounds up to a whole number of clusters. For example, 5000 bytes with 4096-byte
			// clusters gives (5000 + 4095) / 4096 = 2, so 8192 bytes. Zero bytes stay zero.
			return bytes_per_cluster * ((byte_count + bytes_per_cluster - 1) / bytes_per_cluster);
		}

		public static long GetFileSizeOnDisk(string path, int bytes_per_cluster)
		{
			// The checked cast throws OverflowException instead of wrapping if the value does not
			// fit in a long.
			return GetFileSizeOnDisk(checked((long) Win32.GetCompressedFileSize(path)), bytes_per_cluster);
		}

		public static int BytesPerCluster(string path)
		{
			uint sectors_per_cluster, bytes_per_sector;
			var root = Path.GetPathRoot(path);

			Win32.GetDiskFreeSpace(root, out sectors_per_cluster, out bytes_per_sector);

			// The cluster size is sectors per cluster times bytes per sector, for example 8 × 512
			// = 4096. The checked cast throws if the product exceeds int.
			return checked((int) (bytes_per_sector * sectors_per_cluster));
		}
		#endregion

		public static DirectoryInfo EnsureEmptyDirectoryExists(string path)
		{
			Validation.AssertArgument(!String.IsNullOrWhiteSpace(path), "path is null or whitespace");

			var info = new DirectoryInfo(path);
			// An existing directory is deleted together with everything in it, so the result is
			// always empty.
			if (info.Exists)
				info.Delete(true);

			info.Create();
			// Refresh makes the returned object's cached Exists and attribute values reflect the
			// directory that was just created.
			info.Refresh();
			return info;
		}

		/// <summary>
		/// Ensures that the DirectoryInfo exists, or creates it.
		/// </summary>
		/// <param name="path">The path to the directory</param>
		/// <returns>returns the DirectoryInfo object</returns>
		public static DirectoryInfo EnsureDirectoryExists(string path)
		{
			Validation.AssertArgument(!String.IsNullOrWhiteSpace(path), "path is null or whitespace");
			var info = new DirectoryInfo(path);

			if (!info.Exists) {
				info.Create();
				info.Refresh();
			}
			return info;
		}

		public static string EnsureTrailingSlash(string path)
		{
			// Uses the platform separator, so on Windows "C:\a" becomes "C:\a\". A null path
			// throws NullReferenceException.
			if (!path.EndsWith(TRAILING_SLASH))
			{
				return path + TRAILING_SLASH;
			}
			return path;
		}

		public static string MakeTemporaryDirectory(string directory)
		{
			string directory_path;
			do
			{
				// Draws random names until one does not exist yet. Only then is the directory
				// created.
				directory_path = Path.Combine(directory, Path.GetRandomFileName());
			} while (Directory.Exists(directory_path));

			Directory.CreateDirectory(directory_path);
			return directory_path;
		}

		public static FileStream MakeTemporaryFile(string directory, FileOptions file_options, FileShare file_share = FileShare.None)
		{
			// Only a warning is traced when Asynchronous is missing; the file is still created.
			if ((file_options & FileOptions.Asynchronous) == 0)
			{
				Trace.TraceWarning("FileOptions {0} does not include FileOptions.Asynchronous", file_options);
			}

			// Loops until a file is created. FileMode.CreateNew refuses existing files, so a name
			// that appears after the File.Exists check is retried with a new random name. Any
			// other IOException is rethrown.
			while (true)
			{
				var path = Path.Combine(directory, Path.GetRandomFileName());
				FileStream file_stream = null;

				if (!File.Exists(path))
				{
					try
					{
						file_stream = new FileStream(
							path,
							FileMode.CreateNew, 
							FileAccess.ReadWrite, 
							file_share,
							FILE_STREAM_DEFAULT_BUFFER_SIZE,
							file_options);
					}
					catch (IOException ex)
					{
						if (!IsFileAlreadyExists(ex))
							throw;

						ex.Swallow();
					}
				}

				if (file_stream != null)
					return file_stream;
			}
		}

		#region OpenAsyncRead / OpenAsyncWrite
		public static FileStream OpenAsyncRead(
				string path,
				FileMode file_mode = FileMode.Open,
				FileAccess file_access = FileAccess.Read,
				FileShare file_share = FileShare.Read,
				int buffer_size = FILE_STREAM_DEFAULT_BUFFER_SIZE,
				FileOptions file_options = FileOptions.SequentialScan | FileOptions.Asynchronous)
		{
			return new FileStream(
				path, 
				file_mode, 
				file_access, 
				file_share, 
				buffer_size, 
				file_options);
		}

		public static FileStream OpenAsyncWrite(
				string path,
				FileMode file_mode = FileMode.CreateNew,
				FileAccess file_access = FileAccess.Write,
				FileShare file_share = FileShare.None,
				int buffer_size = FILE_STREAM_DEFAULT_BUFFER_SIZE,
				FileOptions file_options = FileOptions.Asynchronous)
		{
			return new FileStream(
				path, 
				file_mode, 
				file_access, 
				file_share, 
				buffer_size, 
				file_options);
		}
		#endregion

		#region IsSameFilesystem / MakeRelativePath / AtomicPublish
		/// <summary>
		/// Compares only the path roots, as exact case-sensitive strings. "C:\a" and "C:\b" match,
		/// while "c:\a" and "C:\a" do not.
		/// </summary>
		public static bool IsSameFilesystem(string lhs_path, string rhs_path)
		{
			var lhs_root = Path.GetPathRoot(lhs_path);
			var rhs_root = Path.GetPathRoot(rhs_path);

			return lhs_root == rhs_root;
		}

		public static string MakeRelativePath(string root, string path)
		{
			Validation.Assert(path.StartsWith(root), "path must start with root");

			// Strips the root's length from the front. With root "C:\data" and path
			// "C:\data\x.txt", the result is "\x.txt".
			var relative_path = path.Remove(0, root.Length);
			return relative_path;
		}

		public static void AtomicPublish(string source_path, string target_path)
		{
			const string ERROR = "move is not atomic in AtomicPublish({0}, {1})";
			Validation.Assert(IsSameFilesystem(source_path, target_path), ERROR, source_path, target_path);

			File.Move(source_path, target_path);
		}
		#endregion

		#region IsFileAlreadyExists
		public static bool IsFileAlreadyExists(IOException error)
		{
			// The exception's HRESULT is read as unsigned so it can be compared with the Win32
			// constants.
			var result = (uint) Marshal.GetHRForException(error);

			// see WIN32 DS Ch. 12 Table 12-6 Retriving system error codes
			return (result == Win32.HR_ERROR_FILE_EXISTS || result == Win32.HR_ERROR_ALREADY_EXISTS);
		}
		#endregion

		#region SanitizePath
		public static string SanitizePath(string path)
		{
			// Replaces every character other than an ASCII letter, digit, hyphen or underscore
			// with a hyphen. Dots and separators are replaced too, so "my file.txt" becomes
			// "my-file-txt".
			return _invalid_path_characters.Replace(path, "-");
		}
		#endregion

		#region DirectoryScope
		public sealed class DirectoryScope : IDisposable
        {
            /// <summary>
            /// The constructor only records the path. Dispose deletes that directory and its
            /// contents, and ignores any error.
            /// </summary>
            public DirectoryScope(string path)
            {
                _path = path;
            }
            #region IDisposable implementation
            public void Dispose()
            {
                try
                {
                   Directory.Delete(_path, true);
                }
                catch (Exception ex)
                {
                    ex.Swallow();
                }
            }
            #endregion
            readonly string _path;
        }
		#endregion

		#region AtomicPublisher
		public sealed class AtomicPublisher : IDisposable
        {
			public AtomicPublisher(string directory, FileOptions file_options)
			{
				// The temporary file is created in the target's directory, using FileShare.None.
				_stream = MakeTemporaryFile(directory, file_options);
			}

			public FileStream Stream
			{
				get { return _stream; }
			}

			public void AtomicPublish(string target)
			{
				// The stream is closed before the move, so no write may follow AtomicPublish.
				_stream.Close();
				FileSystem.AtomicPublish(_stream.Name, target);
			}

			public void Dispose()
			{
				try
				{
					try
					{
						_stream.Close();
					}
					finally
					{
						// After a successful AtomicPublish the temporary name no longer exists, so
						// nothing is deleted. Before it, the partial file is removed.
						if (File.Exists(_stream.Name))
							File.Delete(_stream.Name);
					}
				}
				catch (Exception ex)
				{
					ex.Swallow();
				}
			}
			#region IDisposable implementation

			readonly FileStream _stream;
			#endregion
		}
		#endregion
	}
}
