/*
 * Stand-in for the two Windows kernel32 calls that Job makes through DllImport, for Linux under
 * mono. Built into stubs/libkernel32.so and loaded with LD_PRELOAD (mono maps "kernel32.dll" to
 * its own process). Both return nonzero on success, zero on failure with errno left set.
 */
#include <errno.h>
#include <unistd.h>

#define DDD_REMOVE_DEFINITION 0x2
#define MOVEFILE_REPLACE_EXISTING 0x1

/* Makes device (e.g. "X:") a symbolic link to the folder target, replacing an earlier link; with
 * DDD_REMOVE_DEFINITION removes the link. */
int DefineDosDevice(int flags, const char *device, const char *target)
{
	if (flags & DDD_REMOVE_DEFINITION)
	{
		return unlink(device) == 0;
	}
	unlink(device);
	return symlink(target, device) == 0;
}

/* Makes newName a hard link to existing: Job calls it only with MOVEFILE_CREATE_HARDLINK. */
int MoveFileEx(const char *existing, const char *newName, int flags)
{
	if ((flags & MOVEFILE_REPLACE_EXISTING) && unlink(newName) != 0 && errno != ENOENT)
	{
		return 0;
	}
	return link(existing, newName) == 0;
}
