/* Stand-in for the Windows IP Helper API (IpHlpApi.dll), GetIpNetTable only: builds the IPv4
   neighbour table from this machine's /proc/net/arp and keeps the Windows call contract
   (a too small or missing buffer answers ERROR_INSUFFICIENT_BUFFER with the size needed,
   an empty table ERROR_NO_DATA). Complete entries are dynamic, permanent ones static,
   incomplete ones invalid. */
#include <arpa/inet.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAXLEN_PHYSADDR 8
#define MIB_IPNET_TYPE_INVALID 2
#define MIB_IPNET_TYPE_DYNAMIC 3
#define MIB_IPNET_TYPE_STATIC 4
#define NO_ERROR 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_DATA 232
#define ATF_COM 0x02
#define ATF_PERM 0x04

typedef struct
{
    uint32_t dwIndex;
    uint32_t dwPhysAddrLen;
    uint8_t bPhysAddr[MAXLEN_PHYSADDR];
    uint32_t dwAddr;
    uint32_t dwType;
} MIB_IPNETROW;

typedef struct
{
    uint32_t dwNumEntries;
    MIB_IPNETROW table[];
} MIB_IPNETTABLE;

/* Reads /proc/net/arp into a new array of rows; returns 0 when out of memory. */
static int ReadRows(MIB_IPNETROW **rows, uint32_t *count)
{
    char line[512], ip[64], hw[64], mask[64], dev[64];
    unsigned int hwType, flags, capacity = 0;
    FILE *file = fopen("/proc/net/arp", "r");

    *rows = NULL;
    *count = 0;
    if (file == NULL)
    {
        return 1;
    }

    /* The first line is the column header. */
    if (fgets(line, sizeof(line), file) == NULL)
    {
        fclose(file);
        return 1;
    }

    while (fgets(line, sizeof(line), file) != NULL)
    {
        MIB_IPNETROW row;
        struct in_addr addr;
        char *part;

        if (sscanf(line, "%63s 0x%x 0x%x %63s %63s %63s", ip, &hwType, &flags, hw, mask, dev) != 6 ||
            inet_pton(AF_INET, ip, &addr) != 1)
        {
            continue;
        }

        memset(&row, 0, sizeof(row));
        row.dwIndex = if_nametoindex(dev);
        row.dwAddr = addr.s_addr;
        row.dwType = (flags & ATF_PERM) ? MIB_IPNET_TYPE_STATIC
                   : (flags & ATF_COM) ? MIB_IPNET_TYPE_DYNAMIC
                   : MIB_IPNET_TYPE_INVALID;

        for (part = strtok(hw, ":"); part != NULL && row.dwPhysAddrLen < MAXLEN_PHYSADDR; part = strtok(NULL, ":"))
        {
            row.bPhysAddr[row.dwPhysAddrLen++] = (uint8_t)strtoul(part, NULL, 16);
        }

        if (*count == capacity)
        {
            MIB_IPNETROW *grown;
            capacity = capacity ? capacity * 2 : 16;
            grown = realloc(*rows, capacity * sizeof(MIB_IPNETROW));
            if (grown == NULL)
            {
                free(*rows);
                *rows = NULL;
                fclose(file);
                return 0;
            }
            *rows = grown;
        }
        (*rows)[(*count)++] = row;
    }

    fclose(file);
    return 1;
}

/* Retrieves the IPv4 to physical address mapping table, in the order of /proc/net/arp. */
uint32_t GetIpNetTable(MIB_IPNETTABLE *pIpNetTable, uint32_t *pdwSize, int bOrder)
{
    MIB_IPNETROW *rows;
    uint32_t count, needed, result = NO_ERROR;

    if (!ReadRows(&rows, &count))
    {
        return ERROR_NOT_ENOUGH_MEMORY;
    }

    needed = sizeof(MIB_IPNETTABLE) + count * sizeof(MIB_IPNETROW);

    if (count == 0)
    {
        result = ERROR_NO_DATA;
    }
    else if (pIpNetTable == NULL || *pdwSize < needed)
    {
        *pdwSize = needed;
        result = ERROR_INSUFFICIENT_BUFFER;
    }
    else
    {
        pIpNetTable->dwNumEntries = count;
        memcpy(pIpNetTable->table, rows, count * sizeof(MIB_IPNETROW));
    }

    free(rows);
    return result;
}
