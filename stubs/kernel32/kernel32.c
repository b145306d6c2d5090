/* Stand-in for the two kernel32.dll calls of SELVARIX.Weld.Base.Win32 (Windows API), for Mono on Linux:
 * SELVARIX.dll.config maps kernel32.dll to this library. Errors follow Win32's convention: the call reports failure
 * and errno carries the Win32 error code, which Mono hands to Marshal.GetLastWin32Error. */
#include <errno.h>
#include <stdint.h>
#include <sys/stat.h>
#include <sys/statvfs.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define INVALID_FILE_SIZE 0xFFFFFFFFu

static uint32_t clamp(unsigned long long value)
{
	return value > 0xFFFFFFFFull ? 0xFFFFFFFFu : (uint32_t) value;
}

static int win32_error(int error)
{
	return error == ENOENT ? ERROR_FILE_NOT_FOUND : error == ENOTDIR ? ERROR_PATH_NOT_FOUND : ERROR_ACCESS_DENIED;
}

/* a cluster is the file system's allocation unit, counted in sectors of 512 bytes */
int GetDiskFreeSpace(const char *root, uint32_t *sectors_per_cluster, uint32_t *bytes_per_sector,
	uint32_t *free_clusters, uint32_t *total_clusters)
{
	struct statvfs info;
	if (statvfs(root, &info) != 0) {
		errno = win32_error(errno);
		return 0;
	}
	unsigned long unit = info.f_frsize ? info.f_frsize : info.f_bsize;
	*bytes_per_sector = unit % 512 == 0 ? 512 : (uint32_t) unit;
	*sectors_per_cluster = (uint32_t) (unit / *bytes_per_sector);
	*free_clusters = clamp(info.f_bavail);
	*total_clusters = clamp(info.f_blocks);
	errno = 0;
	return 1;
}

/* the bytes the file takes on disk: its allocated blocks */
uint32_t GetCompressedFileSize(const char *path, uint32_t *high)
{
	struct stat info;
	if (stat(path, &info) != 0) {
		errno = win32_error(errno);
		return INVALID_FILE_SIZE;
	}
	unsigned long long size = (unsigned long long) info.st_blocks * 512;
	if (high)
		*high = (uint32_t) (size >> 32);
	errno = 0;
	return (uint32_t) size;
}
