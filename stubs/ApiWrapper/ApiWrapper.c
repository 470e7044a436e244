/* Stand-in for the native enhanced discovery engine (ApiWrapper.dll), not the engine itself:
   Initialize, GetEngineVersion, Start, Stop and Uninitialize with the engine's call contract.
   Start scans from its own thread: each complete entry of this machine's neighbour table
   (/proc/net/arp) is reported as a device found over ARP (IP and MAC filled, strings as BSTRs
   laid out as .NET's Marshal.AllocBSTR makes them on Unix), then scan-done is called. Stop (or a
   new Start) ends a scan in progress, which then reports nothing more and no scan-done. The
   model numbers and URNs name what to look for over UPnP and REST; ARP entries carry neither. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ENGINE_VERSION "1.0.0.0"
#define ATF_COM 0x02

typedef uint16_t *BSTR;

typedef void (*DeviceAddedCallback)(BSTR ipAddress, BSTR friendlyName, BSTR modelName, BSTR serialNumber,
                                    BSTR protocol, int32_t REST_Failed, BSTR modelDescription,
                                    BSTR manufacturer, BSTR modelNumber, BSTR presentationURL, BSTR UDN,
                                    BSTR type, BSTR documentURL, BSTR MACAddress);
typedef void (*ScanDoneCallback)(void);

typedef struct
{
    DeviceAddedCallback OnDeviceAdded;
    ScanDoneCallback OnScanDone;
    unsigned long Generation;
} Scan;

static pthread_mutex_t _Lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t _ScanEnded = PTHREAD_COND_INITIALIZER;
/* A scan goes on while the generation it was started with is current. */
static unsigned long _Generation = 0;
static int _ActiveScans = 0;
static int _Initialized = 0;
static __thread int _IsScanThread = 0;

/* Allocates a BSTR from ASCII text: the byte length sits in the 4 bytes before the characters,
   the block starts one pointer size before them, as SysFreeString expects on Unix. */
static BSTR AllocBstr(const char *text)
{
    size_t length = strlen(text), i;
    char *block = malloc(sizeof(void *) + (length + 1) * sizeof(uint16_t));
    BSTR s;

    if (block == NULL)
    {
        return NULL;
    }
    s = (BSTR)(block + sizeof(void *));
    ((uint32_t *)s)[-1] = (uint32_t)(length * sizeof(uint16_t));
    for (i = 0; i < length; i++)
    {
        s[i] = (uint16_t)(unsigned char)text[i];
    }
    s[length] = 0;
    return s;
}

static void FreeBstr(BSTR s)
{
    if (s != NULL)
    {
        free((char *)s - sizeof(void *));
    }
}

static int IsCurrent(const Scan *scan)
{
    int current;

    pthread_mutex_lock(&_Lock);
    current = (scan->Generation == _Generation);
    pthread_mutex_unlock(&_Lock);
    return current;
}

static void ReportDevice(const Scan *scan, const char *ip, const char *mac)
{
    BSTR ipAddress = AllocBstr(ip), macAddress = AllocBstr(mac), protocol = AllocBstr("ARP"), empty = AllocBstr("");

    scan->OnDeviceAdded(ipAddress, empty, empty, empty, protocol, 0, empty, empty, empty, empty, empty, empty,
                        empty, macAddress);
    FreeBstr(ipAddress);
    FreeBstr(macAddress);
    FreeBstr(protocol);
    FreeBstr(empty);
}

static void *ScanThread(void *argument)
{
    Scan *scan = argument;
    char line[512], ip[64], hw[64], mask[64], dev[64];
    unsigned int hwType, flags;
    int completed = 1;
    FILE *file;

    _IsScanThread = 1;
    file = fopen("/proc/net/arp", "r");
    if (file != NULL)
    {
        /* The first line is the column header. */
        if (fgets(line, sizeof(line), file) != NULL)
        {
            while (completed && fgets(line, sizeof(line), file) != NULL)
            {
                if (!IsCurrent(scan))
                {
                    completed = 0;
                }
                else if (sscanf(line, "%63s 0x%x 0x%x %63s %63s %63s", ip, &hwType, &flags, hw, mask, dev) == 6 &&
                         (flags & ATF_COM) && strcmp(hw, "00:00:00:00:00:00") != 0)
                {
                    ReportDevice(scan, ip, hw);
                }
            }
        }
        fclose(file);
    }

    if (completed && IsCurrent(scan))
    {
        scan->OnScanDone();
    }

    pthread_mutex_lock(&_Lock);
    _ActiveScans--;
    pthread_cond_broadcast(&_ScanEnded);
    pthread_mutex_unlock(&_Lock);
    free(scan);
    return NULL;
}

/* Ends the scan in progress; waits for its thread unless called from a callback on it. */
static void EndScan(void)
{
    pthread_mutex_lock(&_Lock);
    _Generation++;
    while (_ActiveScans > (_IsScanThread ? 1 : 0))
    {
        pthread_cond_wait(&_ScanEnded, &_Lock);
    }
    pthread_mutex_unlock(&_Lock);
}

void Initialize(const uint16_t **deviceModels, const uint16_t **urns, int32_t deviceCount, const uint16_t *configFile,
                const uint16_t *logFile)
{
    (void)deviceModels;
    (void)urns;
    (void)deviceCount;
    (void)configFile;
    (void)logFile;
    pthread_mutex_lock(&_Lock);
    _Initialized = 1;
    pthread_mutex_unlock(&_Lock);
}

/* Returns a new null-terminated UTF-16 copy of the version; the caller frees it (CoTaskMemFree). */
void GetEngineVersion(uint16_t **version)
{
    size_t length = strlen(ENGINE_VERSION), i;
    uint16_t *copy = malloc((length + 1) * sizeof(uint16_t));

    if (copy != NULL)
    {
        for (i = 0; i <= length; i++)
        {
            copy[i] = (uint16_t)ENGINE_VERSION[i];
        }
    }
    *version = copy;
}

void Start(void *onDeviceAdded, void *onScanDone)
{
    Scan *scan;
    pthread_t thread;

    EndScan();
    pthread_mutex_lock(&_Lock);
    if (!_Initialized || onDeviceAdded == NULL || onScanDone == NULL || (scan = malloc(sizeof(Scan))) == NULL)
    {
        pthread_mutex_unlock(&_Lock);
        return;
    }
    scan->OnDeviceAdded = (DeviceAddedCallback)onDeviceAdded;
    scan->OnScanDone = (ScanDoneCallback)onScanDone;
    scan->Generation = _Generation;
    if (pthread_create(&thread, NULL, ScanThread, scan) == 0)
    {
        pthread_detach(thread);
        _ActiveScans++;
    }
    else
    {
        free(scan);
    }
    pthread_mutex_unlock(&_Lock);
}

void Stop(void)
{
    EndScan();
}

void Uninitialize(void)
{
    EndScan();
    pthread_mutex_lock(&_Lock);
    _Initialized = 0;
    pthread_mutex_unlock(&_Lock);
}
