/* Stand-in for the Windows wtsapi32.dll function that Bratavex.WebLocal.Tools calls, on Linux.
 * A session is a uid; the token of its user is that uid, as Mono's WindowsIdentity expects. */
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>

int WTSQueryUserToken(unsigned int session, void **token)
{
    if (session == 0 || getpwuid(session) == NULL)
        return 0;
    *token = (void *)(uintptr_t)session;
    return 1;
}
