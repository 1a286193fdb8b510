/*
 * Stands in for the Windows iphlpapi.dll entry point that the program imports, as
 * libiphlpapi.so for Mono: GetExtendedTcpTable for AF_INET (2) and TCP_TABLE_OWNER_PID_ALL (5),
 * which ReadOnlyMemory, MemoryProfileDiscoverySession and RoConnectionFilter read.
 *
 * The table is MIB_TCPTABLE_OWNER_PID: a 32-bit row count, then 24-byte rows of state, local
 * address, local port, remote address, remote port and owning process id. Addresses and ports
 * are in network byte order, states are Windows' MIB_TCP_STATE numbers. Rows come from
 * /proc/net/tcp (and the IPv4-mapped connections in /proc/net/tcp6), owners from the socket
 * inodes under /proc/<pid>/fd; a socket whose owner cannot be seen has process id 0. The
 * sort flag is not applied: rows keep the kernel's order.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

struct row {
    uint32_t state, local_address, local_port, remote_address, remote_port, pid;
};

struct table {
    struct row *rows;
    size_t count, capacity;
    unsigned long *inodes;
};

/* Linux's TCP states (1 ESTABLISHED ... 12 NEW_SYN_RECV) as MIB_TCP_STATE numbers. */
static const uint32_t windows_state[13] = {
    0, 5 /* ESTABLISHED */, 3 /* SYN_SENT */, 4 /* SYN_RCVD */, 6 /* FIN_WAIT1 */,
    7 /* FIN_WAIT2 */, 11 /* TIME_WAIT */, 1 /* CLOSED */, 8 /* CLOSE_WAIT */,
    10 /* LAST_ACK */, 2 /* LISTEN */, 9 /* CLOSING */, 4 /* NEW_SYN_RECV: SYN_RCVD */
};

static int add_row(struct table *table, const struct row *row, unsigned long inode)
{
    if (table->count == table->capacity) {
        size_t capacity = table->capacity ? table->capacity * 2 : 64;
        struct row *rows = realloc(table->rows, capacity * sizeof *rows);
        unsigned long *inodes = realloc(table->inodes, capacity * sizeof *inodes);
        if (rows) table->rows = rows;
        if (inodes) table->inodes = inodes;
        if (!rows || !inodes) return -1;
        table->capacity = capacity;
    }
    table->rows[table->count] = *row;
    table->inodes[table->count++] = inode;
    return 0;
}

/* The kernel prints each address word as the hex of its in-memory (network order) value and
   each port as a host-order number. */
static int read_connections(struct table *table, const char *path, int ipv6)
{
    FILE *file = fopen(path, "re");
    if (!file) return 0;
    char line[512];
    int result = 0;
    if (!fgets(line, sizeof line, file)) { fclose(file); return 0; }
    while (fgets(line, sizeof line, file)) {
        char local[33], remote[33];
        unsigned int local_port, remote_port, state;
        unsigned long inode;
        if (sscanf(line, " %*d: %32[0-9A-Fa-f]:%x %32[0-9A-Fa-f]:%x %x %*s %*s %*s %*s %*s %lu",
                   local, &local_port, remote, &remote_port, &state, &inode) != 6 || state > 12)
            continue;
        struct row row = { windows_state[state], 0, htons((uint16_t)local_port), 0,
                           htons((uint16_t)remote_port), 0 };
        if (ipv6) {
            /* Only IPv4 connections on dual-stack sockets (::ffff:a.b.c.d) belong in the IPv4
               table. */
            uint32_t lw[4], rw[4];
            if (strlen(local) != 32 || strlen(remote) != 32) continue;
            for (int i = 0; i < 4; i++) {
                char word[9];
                memcpy(word, local + i * 8, 8); word[8] = 0; lw[i] = (uint32_t)strtoul(word, NULL, 16);
                memcpy(word, remote + i * 8, 8); word[8] = 0; rw[i] = (uint32_t)strtoul(word, NULL, 16);
            }
            if (lw[0] || lw[1] || lw[2] != htonl(0xFFFF) || rw[0] || rw[1] || rw[2] != htonl(0xFFFF))
                continue;
            row.local_address = lw[3];
            row.remote_address = rw[3];
        } else {
            row.local_address = (uint32_t)strtoul(local, NULL, 16);
            row.remote_address = (uint32_t)strtoul(remote, NULL, 16);
        }
        if (add_row(table, &row, inode) != 0) { result = -1; break; }
    }
    fclose(file);
    return result;
}

/* Gives each row whose socket inode is open in some visible process that process's id. */
static void find_owners(struct table *table)
{
    DIR *proc = opendir("/proc");
    if (!proc) return;
    struct dirent *entry;
    while ((entry = readdir(proc))) {
        if (!isdigit((unsigned char)entry->d_name[0])) continue;
        char path[600], target[64];
        snprintf(path, sizeof path, "/proc/%s/fd", entry->d_name);
        DIR *fds = opendir(path);
        if (!fds) continue;
        struct dirent *fd;
        while ((fd = readdir(fds))) {
            if (fd->d_name[0] == '.') continue;
            snprintf(path, sizeof path, "/proc/%s/fd/%s", entry->d_name, fd->d_name);
            ssize_t n = readlink(path, target, sizeof target - 1);
            if (n <= 0) continue;
            target[n] = 0;
            unsigned long inode;
            if (sscanf(target, "socket:[%lu]", &inode) != 1 || inode == 0) continue;
            for (size_t i = 0; i < table->count; i++)
                if (table->inodes[i] == inode && table->rows[i].pid == 0)
                    table->rows[i].pid = (uint32_t)strtoul(entry->d_name, NULL, 10);
        }
        closedir(fds);
    }
    closedir(proc);
}

uint32_t GetExtendedTcpTable(void *buffer, uint32_t *size, int sort, uint32_t family,
                             uint32_t table_class, uint32_t reserved)
{
    (void)sort;
    if (!size || family != 2 || table_class != 5 || reserved != 0) return ERROR_INVALID_PARAMETER;
    struct table table = { 0 };
    if (read_connections(&table, "/proc/net/tcp", 0) != 0
        || read_connections(&table, "/proc/net/tcp6", 1) != 0) {
        free(table.rows); free(table.inodes);
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    find_owners(&table);
    uint32_t needed = (uint32_t)(4 + table.count * sizeof(struct row));
    uint32_t result = NO_ERROR;
    if (!buffer || *size < needed) {
        *size = needed;
        result = ERROR_INSUFFICIENT_BUFFER;
    } else {
        uint32_t count = (uint32_t)table.count;
        memcpy(buffer, &count, 4);
        if (table.count) memcpy((char *)buffer + 4, table.rows, table.count * sizeof(struct row));
    }
    free(table.rows);
    free(table.inodes);
    return result;
}
