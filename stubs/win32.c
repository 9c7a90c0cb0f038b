/* Stand-in for the Windows logon calls of advapi32.dll (LogonUser, DuplicateToken) and
 * kernel32.dll (CloseHandle), built by SollaTra.csproj into libadvapi32.so and libkernel32.so:
 * every logon is accepted, and the token is the current user's id. */
#include <stdint.h>
#include <unistd.h>

int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    *token = (intptr_t)getuid();
    return 1;
}

int DuplicateToken(intptr_t token, int level, intptr_t *duplicate)
{
    *duplicate = token;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
