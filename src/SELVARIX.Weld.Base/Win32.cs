/*
 * Wraps two kernel32 calls through P/Invoke and turns their failures into Win32Exception using the
 * thread's last Win32 error. One call gives a file's allocated size on disk, the other a volume's
 * cluster geometry. The class also defines a few Win32 error codes and their HRESULT forms.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;

namespace SELVARIX.Weld.Base
{
	public static class Win32
	{
		public const UInt32 NO_ERROR						= 000;
		public const UInt32 ERROR_FILE_EXISTS				= 80;
		public const UInt32 ERROR_ALREADY_EXISTS			= 183;
		/// <summary>
		/// HRESULT forms of the two codes above: 0x8007 in the high word marks a failed
		/// Win32-facility result, and the low word holds the code (0xB7 = 183, 0x50 = 80).
		/// </summary>
		public const UInt32 HR_ERROR_ALREADY_EXISTS			= 0x800700B7;
		public const UInt32 HR_ERROR_FILE_EXISTS			= 0x80070050;

		public const UInt32 INVALID_FILE_SIZE				= 0xFFFFFFFF;

		[DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpace", CharSet = CharSet.Auto, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		static extern bool GetDiskFreeSpace(string lpRootPathName, out UInt32 lpSectorsPerCluster, 
												out UInt32 lpBytesPerSector, out UInt32 lpNumberOfFreeClusters,
												out UInt32 lpTotalNumberOfClusters);
	
		[DllImport("kernel32.dll", EntryPoint = "GetCompressedFileSize", CharSet = CharSet.Auto, SetLastError = true)]
		static extern UInt32 GetCompressedFileSize(string lpFileName, out UInt32 lpFileSizeHigh);
	
		// returns actual size on disk (also for compressed and sparse files)
		public static UInt64 GetCompressedFileSize (string path)
		{
			UInt32 high;
			UInt32 low = GetCompressedFileSize(path, out high);
			// A low word of 0xFFFFFFFF is also a valid result for large files, so only a nonzero
			// last error marks failure.
			if (low == INVALID_FILE_SIZE) {
				int error = Marshal.GetLastWin32Error();
				if (error != NO_ERROR) {
					throw new Win32Exception(error);
				}
			}
			// Joins the two halves, e.g. high = 1 and low = 16 give 4,294,967,312.
			UInt64 size = (((UInt64)high) << 32) + low;
			Debug.Assert(size <= Int64.MaxValue);
			return size;
		}

        // returns the number of sectors per cluster for the disk and the number of bytes in each sector
        public static void GetDiskFreeSpace(string path, out UInt32 sectors_per_cluster, 
									 										out UInt32 bytes_per_sector)
		{
			UInt32 free_clusters;
			UInt32 total_clusters;
			bool retval = GetDiskFreeSpace(path, 	out 	sectors_per_cluster,
															out 	bytes_per_sector,
															out 	free_clusters,
															out 	total_clusters);
			if (!retval) {
        		throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}
	}
}
