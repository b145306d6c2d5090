/*
 * tests the file helpers and the zip helpers inside throwaway directories. Each test makes a
 * temporary directory, and DirectoryScope deletes it with its contents on dispose. Publishing
 * writes into a temporary file that becomes visible under its target name only on AtomicPublish,
 * and sizes on disk are rounded to whole clusters. Zip tests round-trip whole directories and byte
 * arrays, including a stream that cannot be written.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	public class FilesTests
	{
		static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

		[Fact]
		public void PublishFilesAtomicallyAndMeasureTheirSizeOnDisk()
		{
			var folder = FileSystem.MakeTemporaryDirectory(Path.GetTempPath());
			// the scope removes the folder and everything in it on dispose, as checked after the
			// block
			using (new FileSystem.DirectoryScope(folder))
			{
				var target = Path.Combine(folder, "published.txt");
				using (var publisher = new FileSystem.AtomicPublisher(folder, FileOptions.Asynchronous))
				{
					var bytes = new byte[5000];
					publisher.Stream.Write(bytes, 0, bytes.Length);
					// the bytes sit in the publisher's temporary file, so the target does not
					// exist until AtomicPublish
					Assert.False(File.Exists(target));
					publisher.AtomicPublish(target);
				}
				Assert.Equal(5000, new FileInfo(target).Length);
				// only the published file remains, so no temporary file is left beside it
				Assert.Single(Directory.GetFiles(folder));

				var cluster = FileSystem.BytesPerCluster(folder);
				Assert.True(cluster >= 512 && cluster % 512 == 0);
				var onDisk = FileSystem.GetFileSizeOnDisk(target, cluster);
				// size on disk rounds up to whole clusters; with 4096-byte clusters, 5000 bytes
				// would take 8192
				Assert.True(onDisk >= 5000 && onDisk % cluster == 0);
				File.WriteAllText(Path.Combine(folder, "small.txt"), "x");
				// the recursive total is the sum of each file's cluster-rounded size, so the
				// one-byte file adds a whole cluster's worth
				Assert.Equal(onDisk + FileSystem.GetFileSizeOnDisk(Path.Combine(folder, "small.txt"), cluster), FileSystem.GetSizeOnDiskRecursive(folder));
			}
			Assert.False(Directory.Exists(folder));
		}

		[Fact]
		public void FileSystemRules()
		{
			var folder = FileSystem.MakeTemporaryDirectory(Path.GetTempPath());
			using (new FileSystem.DirectoryScope(folder))
			{
				var inner = Path.Combine(folder, "inner");
				Assert.True(FileSystem.EnsureDirectoryExists(inner).Exists);
				File.WriteAllText(Path.Combine(inner, "old.txt"), "old");
				// EnsureDirectoryExists leaves an existing directory and its files alone, while
				// EnsureEmptyDirectoryExists clears them
				Assert.True(FileSystem.EnsureDirectoryExists(inner).Exists);
				Assert.Single(Directory.GetFiles(inner));
				Assert.Empty(FileSystem.EnsureEmptyDirectoryExists(inner).GetFiles());
				// a whitespace-only path is rejected with ArgumentException
				Assert.Throws<ArgumentException>(() => FileSystem.EnsureDirectoryExists(" "));

				string abandoned;
				using (var publisher = new FileSystem.AtomicPublisher(folder, FileOptions.None))
				{
					abandoned = publisher.Stream.Name;
					Assert.True(File.Exists(abandoned));
				}
				// disposing a publisher without publishing deletes its temporary file
				Assert.False(File.Exists(abandoned));

				var path = Path.Combine(folder, "data.bin");
				using (var write = FileSystem.OpenAsyncWrite(path))
					write.Write(new byte[] { 1, 2 }, 0, 2);
				// the first stream is already closed, so this failure comes from the file
				// existing, not from a lock
				Assert.Throws<IOException>(() => FileSystem.OpenAsyncWrite(path));
				using (var read = FileSystem.OpenAsyncRead(path))
					Assert.Equal(2, read.Length);
				using (var temporary = FileSystem.MakeTemporaryFile(folder, FileOptions.DeleteOnClose))
					Assert.Equal(folder, Path.GetDirectoryName(temporary.Name));

				// the relative path keeps its leading slash; a path outside the root throws
				// exactly Exception
				Assert.Equal("/x/y", FileSystem.MakeRelativePath("/root", "/root/x/y"));
				Assert.Throws<Exception>(() => FileSystem.MakeRelativePath("/root", "/other/y"));
				// '/', ' ', '.' and ':' each become '-', so "a/b c.:d" gives "a-b-c--d"
				Assert.Equal("a-b-c--d", FileSystem.SanitizePath("a/b c.:d"));
				Assert.Equal("/a/", FileSystem.EnsureTrailingSlash("/a"));
				Assert.Equal("/a/", FileSystem.EnsureTrailingSlash("/a/"));
				Assert.Equal(2, Assert.Throws<Win32Exception>(() => FileSystem.GetFileSizeOnDisk(Path.Combine(folder, "missing"), 4096)).NativeErrorCode);
			}
		}

		[Fact]
		public void ZipArchivesExpandsAndCompresses()
		{
			var folder = FileSystem.MakeTemporaryDirectory(Path.GetTempPath());
			using (new FileSystem.DirectoryScope(folder))
			{
				var source = FileSystem.EnsureDirectoryExists(Path.Combine(folder, "source")).FullName;
				File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
				File.WriteAllText(Path.Combine(source, "b.txt"), new string('b', 5000));
				var archive = new MemoryStream();
				// entries are named by file name only; the compressed archive is smaller than the
				// 5 + 5000 bytes of content
				Assert.True(Zip.ArchiveAsync(archive, Zip.OpenRead(Directory.GetFiles(source)), Zip.RelativePathIsFileName).Wait(Bound));
				Assert.True(archive.Length < 5005);
				archive.Position = 0;
				// ArchiveLength gives the total uncompressed size of the entries, 5 + 5000 = 5005
				Assert.Equal(5005, Zip.ArchiveLength(archive));

				var target = FileSystem.EnsureDirectoryExists(Path.Combine(folder, "target")).FullName;
				archive.Position = 0;
				Assert.True(Zip.ExpandAsync(archive, Zip.ExpandIntoDirectory(target)).Wait(Bound));
				Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
				Assert.Equal(5000, new FileInfo(Path.Combine(target, "b.txt")).Length);
				// ExpandIntoDirectory rejects an entry path that would land outside the target,
				// whether through ".." or as an absolute path
				Assert.Throws<InvalidDataException>(() => Zip.ExpandIntoDirectory(target)("../escaped.txt"));
				Assert.Throws<InvalidDataException>(() => Zip.ExpandIntoDirectory(target)("/tmp/escaped.txt"));

				// an archive that can only be read
				var readOnly = new MemoryStream(archive.ToArray(), false);
				// the length and the expansion also work when the stream cannot be written
				Assert.Equal(5005, Zip.ArchiveLength(readOnly));
				readOnly.Position = 0;
				var again = FileSystem.EnsureDirectoryExists(Path.Combine(folder, "again")).FullName;
				Assert.True(Zip.ExpandAsync(readOnly, Zip.ExpandIntoDirectory(again)).Wait(Bound));
				Assert.Equal("alpha", File.ReadAllText(Path.Combine(again, "a.txt")));
			}

			// bytes repeating 0 to 6 compress well, so the compressed form is shorter
			var bytes = Enumerable.Range(0, 1000).Select(i => (byte)(i % 7)).ToArray();
			var compressed = Zip.Compress(bytes);
			Assert.True(compressed.Length < bytes.Length);
			Assert.Equal(bytes, Zip.Decompress(compressed));
			using (var stream = Zip.Decompress(new MemoryStream(compressed)))
				Assert.Equal(bytes.Length, new StreamReader(stream).ReadToEnd().Length);
			var plain = new byte[] { 9, 9, 9, 9 };
			// with passthroughOnFormatFailure, data that is not compressed comes back unchanged;
			// without it, decompression throws
			Assert.Equal(plain, Zip.Decompress(plain, passthroughOnFormatFailure: true));
			Assert.ThrowsAny<Exception>(() => Zip.Decompress(plain));
		}
	}
}
