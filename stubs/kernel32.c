/* Stand-in for Windows' kernel32.dll on Linux: the three calls that Game1 imports,
   doing the real reads and writes of another process's memory.
   Built as kernel32.dll.so, the name .NET probes for "kernel32.dll"; found through LD_LIBRARY_PATH. */
#define _GNU_SOURCE
#include <sys/uio.h>

/* The handle is the process id. */
int OpenProcess(unsigned int access, int inherit, int pid)
{
    return pid;
}

int ReadProcessMemory(int process, void *address, void *buffer, int size, int read)
{
    struct iovec local = { buffer, size }, remote = { address, size };
    return process_vm_readv(process, &local, 1, &remote, 1, 0) == size;
}

int WriteProcessMemory(int process, void *address, void *buffer, int size, int *written)
{
    struct iovec local = { buffer, size }, remote = { address, size };
    ssize_t n = process_vm_writev(process, &local, 1, &remote, 1, 0);
    *written = n < 0 ? 0 : (int)n;
    return n == size;
}
