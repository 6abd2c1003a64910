/* Stand-in for the Windows iphlpapi.dll function that Bratavex.WebLocal.Tools calls, on Linux:
 * the IPv4 TCP table with owning processes (TCP_TABLE_OWNER_PID_ALL), from /proc/net/tcp, each
 * socket's owner found through /proc/PID/fd. A plain user sees only its own processes' sockets. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define AF_INET_ 2
#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

typedef struct {
    unsigned int dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid;
} MIB_TCPROW_OWNER_PID;

/* Linux TCP states (1 ESTABLISHED ... 11 CLOSING) to MIB_TCP_STATE values. */
static const unsigned int states[] = {0, 5, 3, 4, 6, 7, 11, 1, 8, 9, 2, 10};

static unsigned int port_to_network(unsigned int port)
{
    return ((port & 0xFF) << 8) | ((port >> 8) & 0xFF);
}

static void find_owners(MIB_TCPROW_OWNER_PID *rows, unsigned long *inodes, unsigned int count)
{
    DIR *proc = opendir("/proc");
    struct dirent *p;
    while (proc != NULL && (p = readdir(proc)) != NULL) {
        char path[300], link[64];
        unsigned int pid = (unsigned int)strtoul(p->d_name, NULL, 10);
        if (pid == 0)
            continue;
        snprintf(path, sizeof path, "/proc/%u/fd", pid);
        DIR *fds = opendir(path);
        struct dirent *f;
        while (fds != NULL && (f = readdir(fds)) != NULL) {
            unsigned long inode;
            snprintf(path, sizeof path, "/proc/%u/fd/%s", pid, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n <= 0)
                continue;
            link[n] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1)
                continue;
            for (unsigned int i = 0; i < count; i++)
                if (inodes[i] == inode)
                    rows[i].dwOwningPid = pid;
        }
        if (fds != NULL)
            closedir(fds);
    }
    if (proc != NULL)
        closedir(proc);
}

unsigned int GetExtendedTcpTable(void *table, unsigned int *size, int order, unsigned int af, int table_class,
                                 unsigned int reserved)
{
    if (af != AF_INET_ || table_class != 5 || size == NULL)
        return ERROR_INVALID_PARAMETER;
    FILE *tcp = fopen("/proc/net/tcp", "r");
    if (tcp == NULL)
        return ERROR_INVALID_PARAMETER;
    unsigned int count = 0, capacity = 64;
    MIB_TCPROW_OWNER_PID *rows = malloc(capacity * sizeof *rows);
    unsigned long *inodes = malloc(capacity * sizeof *inodes);
    char line[512];
    fgets(line, sizeof line, tcp); /* header */
    while (fgets(line, sizeof line, tcp) != NULL) {
        unsigned int laddr, lport, raddr, rport, state;
        unsigned long inode;
        if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*d %lu", &laddr, &lport, &raddr, &rport,
                   &state, &inode) != 6)
            continue;
        if (count == capacity) {
            capacity *= 2;
            rows = realloc(rows, capacity * sizeof *rows);
            inodes = realloc(inodes, capacity * sizeof *inodes);
        }
        MIB_TCPROW_OWNER_PID row = {state < 12 ? states[state] : 0, laddr, port_to_network(lport), raddr,
                                    port_to_network(rport), 0};
        rows[count] = row;
        inodes[count++] = inode;
    }
    fclose(tcp);
    unsigned int needed = sizeof(unsigned int) + count * sizeof(MIB_TCPROW_OWNER_PID);
    unsigned int result = ERROR_INSUFFICIENT_BUFFER;
    if (table != NULL && *size >= needed) {
        find_owners(rows, inodes, count);
        memcpy(table, &count, sizeof count);
        memcpy((char *)table + sizeof count, rows, count * sizeof *rows);
        result = NO_ERROR;
    }
    *size = needed;
    free(rows);
    free(inodes);
    return result;
}
