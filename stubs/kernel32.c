/* Stand-in for the Windows kernel32.dll functions that Bratavex.WebLocal.Tools calls, on Linux.
 * A session is the uid that owns a process (root is session 0, where services run). */
#include <stdio.h>
#include <sys/stat.h>

int ProcessIdToSessionId(unsigned int pid, unsigned int *session)
{
    char path[32];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%u", pid);
    if (stat(path, &st) != 0)
        return 0;
    *session = st.st_uid;
    return 1;
}

/* Tokens and process handles of these stand-ins are plain numbers: nothing to release. */
int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}
