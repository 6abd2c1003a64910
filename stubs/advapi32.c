/* Stand-in for the Windows advapi32.dll function that Bratavex.WebLocal.Tools calls, on Linux.
 * The token is a uid (wtsapi32.c); the command line runs through /bin/sh as that user. */
#include <grp.h>
#include <pwd.h>
#include <stdint.h>
#include <sys/types.h>
#include <unistd.h>

typedef struct {
    void *hProcess, *hThread;
    unsigned int dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

int CreateProcessAsUser(void *token, const char *application, const char *command_line, void *process_attributes,
                        void *thread_attributes, int inherit_handles, unsigned int creation_flags, void *environment,
                        const char *current_directory, void *startup_info, PROCESS_INFORMATION *information)
{
    uid_t uid = (uid_t)(uintptr_t)token;
    struct passwd *pw = getpwuid(uid);
    if (pw == NULL || command_line == NULL)
        return 0;
    gid_t gid = pw->pw_gid;
    pid_t pid = fork();
    if (pid < 0)
        return 0;
    if (pid == 0) {
        if (setgroups(1, &gid) != 0 && getuid() == 0)
            _exit(127);
        if (setgid(gid) != 0 || setuid(uid) != 0)
            _exit(127);
        if (current_directory != NULL && chdir(current_directory) != 0)
            _exit(127);
        execl("/bin/sh", "sh", "-c", command_line, (char *)NULL);
        _exit(127);
    }
    information->hProcess = information->hThread = (void *)(intptr_t)pid;
    information->dwProcessId = information->dwThreadId = (unsigned int)pid;
    return 1;
}
