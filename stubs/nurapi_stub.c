/*
 * STAND-IN for the native NurApi library (libNurApi.so) and the RFID reader module behind it.
 * Neither can be had on these machines, so this file plays both: it exports every function that
 * src/NurApiDll.cs declares and simulates one reader, described by the text file that the
 * environment variable NURAPI_STUB names (see reader.txt beside this file). Each handle keeps its
 * own state: connection, setup, tag memory, hop table, GPIO, network settings, log settings.
 * Inventories see the file's "tag" lines; the only network it touches is the loopback address.
 * Built by stubs/NurApiStub.targets (gcc) into the output folder of whatever loads it.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <time.h>
#include <poll.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <arpa/inet.h>

#define ERR_NONE 0
#define ERR_INVALID_COMMAND 1
#define ERR_INVALID_LENGTH 2
#define ERR_INVALID_PARAMETER 5
#define ERR_NOTAG 32
#define ERR_TRANSPORT 0x1001
#define ERR_NOT_CONNECTED 0x1002
#define ERR_FILE 0x1003
#define ERR_BUSY 0x1004
#define ERR_INVALID_HANDLE 0x1005

#define N_LOG 1
#define N_PERIODIC_INVENTORY 2
#define N_PRGPRGRESS 3
#define N_TRDISCONNECTED 4
#define N_MODULEBOOT 5
#define N_TRCONNECTED 6
#define N_DEVSEARCH 13
#define N_CLIENTCONNECTED 14
#define N_CLIENTDISCONNECTED 15

#define MAX_TAGS 256
#define MAX_ITEMS 8
#define MAX_FREQS 100
#define MAX_GPIO 7
#define MAX_CLIENTS 8
#define CUSTOM_REGION 254

/* Structures shared with the wrapper; the same layout as src/NurApiTypes.cs and NurApiEvents.cs. */
typedef struct { int numTagsFound, numTagsMem, roundsDone, collisions, Q; } InventoryResponse;
typedef struct { unsigned short timestamp; short rssi; unsigned char antennaId, epcLen, epc[62]; } TagData;
typedef struct { unsigned timestamp; int rssi, antennaId, epcLen; unsigned char epc[64]; } TagDataEx;
typedef struct { int min, max; } RssiFilter;
typedef struct {
    int linkFreq, rxDecoding, txLevel, txModulation, regionId, inventoryQ, inventorySession,
        inventoryRounds, antennaMask, scanSingleTriggerTimeout, inventoryTriggerTimeout, selectedAntenna;
    unsigned opFlags;
    int inventoryTarget, inventoryEpcLength;
    RssiFilter readRssiFilter, writeRssiFilter, inventoryRssiFilter;
    int readTO, writeTO, lockTO, killTO, periodSetup, perAntPower[4], perAntOffset[4];
} ModuleSetup;
typedef struct {
    unsigned flagSet1;
    int maxTxdBm, txAttnStep, maxTxmW, txSteps, szTagBuffer, curCfgMaxAnt, curCfgMaxGPIO,
        chipVersion, moduleType, moduleConfigFlags, reserved[21];
} NurDevCaps;
typedef struct { int lightAction, tapAction; } SensorConfig;
typedef struct { int regionId; char name[64]; unsigned baseFrequency, channelSpacing, channelCount; } RegionInfo;
typedef struct { char serialNumber[32]; unsigned factoryResetCode; } SystemInfo;
typedef struct { char serial[32], name[32], swVersion[32]; int numGpio, numRegions, numAntennas; } ReaderInfo;
typedef struct {
    char title[32];
    int version;
    unsigned ip, mask, gw;
    int addrType, serverPort, hostMode, nurVer, status;
    unsigned char mac[6];
} EthConfig;
typedef struct { unsigned count, chTime, pauseTime, lf, Tari, freqs[MAX_FREQS]; } CustomHoptable;
typedef struct { unsigned count, chTime, pauseTime, lf, Tari; int lbtThresh; unsigned maxTxLevel, freqs[MAX_FREQS]; } CustomHoptableEx;
typedef struct { int enabled, type, edge, action; } GpioEntry;
typedef struct { int count; GpioEntry entries[MAX_GPIO]; } GpioConfig;
typedef struct { int enabled, type, state; } GpioStatus;
typedef struct { unsigned freq; int rssi, rawiq; } ScanChannelInfo;
typedef struct { int iPart, qPart, div; unsigned freqKhz; } ReflectedPowerInfo;
typedef struct { char serial[32]; EthConfig eth; } DevInfoData;
typedef struct { int handle; unsigned ip; int port; } ClientInfoData;
typedef struct { int stopped, error, roundsDone, tagsFound; } PeriodicInventoryData;
typedef struct { int error, currentPage, totalPages; } PrgProgressData;

/* The simulated reader as the file describes it. */
typedef struct { unsigned char epc[64]; int len, rssi, ant; unsigned ts; } Tag;
typedef struct {
    char version[16], serial[32], name[32], fw[32], boot[32];
    int ncom, com[MAX_ITEMS];
    char comName[MAX_ITEMS][64];
    int nusb;
    char usbPath[MAX_ITEMS][128], usbName[MAX_ITEMS][64];
    int integrated, ntags, chip, moduleType;
    unsigned caps;
    Tag tags[64];
} Reader;

typedef void (*NotifyFn)(void *h, unsigned ts, int type, const void *data, int len);

typedef struct Api {
    struct Api *next; /* the list of live handles */
    pthread_mutex_t mu; /* guards the tag memory; recursive, so a handler may call back in */
    Reader rd;
    NotifyFn cb;
    struct timespec t0;
    int connected, transport, lastPort, sock;
    char lastPath[128];
    char mode;
    ModuleSetup setup, stored;
    int baud, tuned[6];
    char title[32];
    unsigned commTimeout;
    SensorConfig sensor;
    CustomHoptableEx hop;
    GpioConfig gpio;
    int gpioState[MAX_GPIO];
    EthConfig eth;
    Tag mem[MAX_TAGS];
    int nmem, meta;
    pthread_t invThread;
    volatile int invRunning;
    int invStarted, invRounds, invQ, invSession;
    pthread_t srvThread;
    volatile int srvRunning;
    int srvFd, maxClients, nclients, clients[MAX_CLIENTS];
    int logLevel, logToFile;
    char logPath[1024];
} Api;

static const int baudrates[] = { 115200, 230400, 500000, 1000000, 1500000, 38400 };
static const struct { const char *name; unsigned base, spacing, count; } regions[] = {
    { "EU", 865700, 600, 4 }, { "FCC", 902750, 500, 50 }, { "PRC", 920625, 250, 16 },
    { "Malaysia", 919250, 500, 8 }, { "Brazil", 902750, 500, 35 }, { "Australia", 920750, 500, 10 },
    { "New Zealand", 922250, 500, 10 }, { "Japan 250mW", 916800, 1200, 4 }, { "Japan 500mW", 916800, 1200, 4 },
    { "Korea LBT", 917300, 600, 6 }, { "India", 865700, 600, 4 }, { "Russia", 866300, 600, 4 },
    { "Vietnam", 918900, 500, 8 }, { "Singapore", 920250, 500, 10 }, { "Thailand", 920250, 500, 10 },
    { "Philippines", 918250, 500, 4 },
};
#define NREGIONS ((int)(sizeof(regions) / sizeof(regions[0])))
static int usbAutoConnect;

static Api *handles; /* every handle that NurApiCreate gave and NurApiFree has not freed */
static pthread_mutex_t handlesMu = PTHREAD_MUTEX_INITIALIZER;

/* Finds h among the live handles; with drop set, also takes it out of the list. */
static int live(void *h, int drop)
{
    pthread_mutex_lock(&handlesMu);
    Api **p = &handles;
    while (*p && *p != h)
        p = &(*p)->next;
    int found = *p != NULL;
    if (found && drop)
        *p = (*p)->next;
    pthread_mutex_unlock(&handlesMu);
    return found;
}

#define API_OR(fail) Api *a = (Api *)h; if (!live(h, 0)) return fail
#define API API_OR(ERR_INVALID_HANDLE)
#define NEED_CONN() do { if (!a->connected) return ERR_NOT_CONNECTED; } while (0)
#define NEED_SIZE(T) do { if (size != sizeof(T)) return ERR_INVALID_LENGTH; } while (0)

static void copystr(char *dst, const char *src, int cap)
{
    int n = src ? (int)strlen(src) : 0;
    if (n > cap - 1)
        n = cap - 1;
    memcpy(dst, src ? src : "", n);
    dst[n] = 0;
}

static int hexval(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

static void trim(char *s)
{
    int n = strlen(s);
    while (n > 0 && strchr(" \t\r\n", s[n - 1]))
        s[--n] = 0;
}

/* Reads the reader file that NURAPI_STUB names; a missing file is a reader with no ports. */
static void read_reader(Reader *r)
{
    char line[512], hex[160];
    memset(r, 0, sizeof(*r));
    strcpy(r->version, "1.9.0");
    strcpy(r->serial, "NS000000");
    strcpy(r->name, "Simulated reader");
    strcpy(r->fw, "5.11-A");
    strcpy(r->boot, "4.1-B");
    r->caps = 0x000FF1FF;
    r->chip = 2;
    r->moduleType = 3;
    const char *path = getenv("NURAPI_STUB");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return;
    while (fgets(line, sizeof(line), f)) {
        char *c = strchr(line, '#');
        if (c) *c = 0;
        trim(line);
        Tag *t = &r->tags[r->ntags];
        if (sscanf(line, "version %15s", r->version) == 1 || sscanf(line, "serial %31s", r->serial) == 1 ||
            sscanf(line, "name %31[^\n]", r->name) == 1 || sscanf(line, "firmware %31s %31s", r->fw, r->boot) >= 1 ||
            sscanf(line, "caps %x %d %d", &r->caps, &r->chip, &r->moduleType) >= 1)
            continue;
        if (r->ncom < MAX_ITEMS && sscanf(line, "com %d %63[^\n]", &r->com[r->ncom], r->comName[r->ncom]) >= 1)
            r->ncom++;
        else if (r->nusb < MAX_ITEMS && sscanf(line, "usb %127s %63[^\n]", r->usbPath[r->nusb], r->usbName[r->nusb]) >= 1)
            r->nusb++;
        else if (strcmp(line, "integrated") == 0)
            r->integrated = 1;
        else if (r->ntags < 64 && sscanf(line, "tag %159s %d %d", hex, &t->rssi, &t->ant) == 3) {
            for (t->len = 0; t->len < 64 && hexval(hex[2 * t->len]) >= 0 && hexval(hex[2 * t->len + 1]) >= 0; t->len++)
                t->epc[t->len] = (unsigned char)(hexval(hex[2 * t->len]) * 16 + hexval(hex[2 * t->len + 1]));
            r->ntags++;
        }
    }
    fclose(f);
}

static unsigned now_ms(Api *a)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (unsigned)((t.tv_sec - a->t0.tv_sec) * 1000 + (t.tv_nsec - a->t0.tv_nsec) / 1000000);
}

static void notify(Api *a, int type, const void *data, int len)
{
    NotifyFn cb = a->cb;
    if (cb)
        cb(a, now_ms(a), type, data, len);
}

static unsigned reset_code(Api *a)
{
    unsigned code = 5381;
    for (const char *s = a->rd.serial; *s; s++)
        code = code * 33 + (unsigned char)*s;
    return code & 0xFFFF;
}

static void hop_from_region(Api *a, int id)
{
    a->hop.count = regions[id].count;
    for (unsigned i = 0; i < a->hop.count; i++)
        a->hop.freqs[i] = regions[id].base + i * regions[id].spacing;
}

/* Factory state of the module. */
static void defaults(Api *a)
{
    ModuleSetup *s = &a->setup;
    memset(s, 0, sizeof(*s));
    s->linkFreq = 256000;
    s->antennaMask = 0x0F;
    s->scanSingleTriggerTimeout = 500;
    s->inventoryTriggerTimeout = 1000;
    s->readTO = 500;
    s->writeTO = 500;
    s->lockTO = 500;
    s->killTO = 500;
    for (int i = 0; i < 4; i++)
        s->perAntPower[i] = -1;
    a->stored = a->setup;
    a->baud = 0;
    memset(a->title, 0, sizeof(a->title));
    memset(&a->sensor, 0, sizeof(a->sensor));
    memset(&a->hop, 0, sizeof(a->hop));
    a->hop.chTime = 400;
    a->hop.lf = 256000;
    a->hop.Tari = 25;
    a->hop.lbtThresh = -90;
    a->hop.maxTxLevel = 500;
    hop_from_region(a, 0);
    a->gpio.count = 5;
    for (int i = 0; i < MAX_GPIO; i++) {
        GpioEntry e = { i < 5, i < 2 ? 1 : 0, 2, 0 };
        a->gpio.entries[i] = e;
        a->gpioState[i] = 0;
    }
    memset(&a->eth, 0, sizeof(a->eth));
    copystr(a->eth.title, a->rd.name, sizeof(a->eth.title));
    a->eth.version = 1;
    a->eth.serverPort = 4333;
    a->eth.mac[0] = 0x02;
    a->eth.mac[5] = 0x01;
}

/* ---- library ---- */

void *NurApiCreate(void)
{
    Api *a = calloc(1, sizeof(Api));
    pthread_mutexattr_t attr;
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&a->mu, &attr);
    read_reader(&a->rd);
    clock_gettime(CLOCK_MONOTONIC, &a->t0);
    a->sock = -1;
    a->srvFd = -1;
    a->mode = 'A';
    a->commTimeout = 3000;
    strcpy(a->logPath, "nurapi.log");
    defaults(a);
    pthread_mutex_lock(&handlesMu);
    a->next = handles;
    handles = a;
    pthread_mutex_unlock(&handlesMu);
    return a;
}

int NurApiStopPeriodicInventory(void *h, int waitExit);
int NurApiStopServer(void *h);
int NurApiDisconnect(void *h);

int NurApiFree(void *h)
{
    API;
    NurApiStopPeriodicInventory(h, 1);
    NurApiStopServer(h);
    a->cb = NULL;
    NurApiDisconnect(h);
    live(h, 1);
    pthread_mutex_destroy(&a->mu);
    free(a);
    return ERR_NONE;
}

int NurApiSetNotificationCallback(void *h, NotifyFn cb)
{
    API;
    a->cb = cb;
    return ERR_NONE;
}

int NurApiGetFileVersion(char *buf, int len)
{
    Reader r;
    read_reader(&r);
    copystr(buf, r.version, len);
    return ERR_NONE;
}

unsigned NurApiGetTimestamp(void *h)
{
    API;
    return now_ms(a);
}

/* Packs numBits of value MSB first at the bit pointer. */
int NurApiAddDWBitsToBuffer(unsigned char *buf, int *bitPtr, unsigned value, int numBits, int maxBits)
{
    if (numBits < 0 || numBits > 32 || *bitPtr < 0 || *bitPtr + numBits > maxBits)
        return 0;
    for (int i = numBits - 1; i >= 0; i--, (*bitPtr)++) {
        unsigned char bit = (unsigned char)(0x80 >> (*bitPtr & 7));
        if ((value >> i) & 1)
            buf[*bitPtr >> 3] |= bit;
        else
            buf[*bitPtr >> 3] &= (unsigned char)~bit;
    }
    return 1;
}

/* EBV-8: 7 bits a byte, high bit set while more bytes follow. */
int NurApiAddEBV32(unsigned char *buf, int *bitPtr, unsigned ebv, int maxBits)
{
    int n = 1;
    while (n < 5 && (ebv >> (7 * n)) != 0)
        n++;
    if (*bitPtr < 0 || *bitPtr + 8 * n > maxBits)
        return 0;
    for (int i = n - 1; i >= 0; i--)
        NurApiAddDWBitsToBuffer(buf, bitPtr, ((ebv >> (7 * i)) & 0x7F) | (i ? 0x80 : 0), 8, maxBits);
    return 1;
}

/* ---- connecting ---- */

int NurCOMEnumeratePorts(int (*cb)(int, const char *, void *), void *arg)
{
    Reader r;
    read_reader(&r);
    for (int i = 0; i < r.ncom && cb(r.com[i], r.comName[i], arg); i++)
        ;
    return ERR_NONE;
}

int NurUSBEnumerateDevices(int (*cb)(const char *, const char *, void *), void *arg)
{
    Reader r;
    read_reader(&r);
    for (int i = 0; i < r.nusb && cb(r.usbPath[i], r.usbName[i], arg); i++)
        ;
    return ERR_NONE;
}

static int connect_to(Api *a, int transport, int found)
{
    a->transport = transport;
    if (!found)
        return ERR_TRANSPORT;
    a->connected = 1;
    notify(a, N_TRCONNECTED, NULL, 0);
    return ERR_NONE;
}

static void drop(Api *a)
{
    if (a->sock >= 0)
        close(a->sock);
    a->sock = -1;
    a->connected = 0;
}

int NurApiConnectSerialPort(void *h, int port, int baudrate)
{
    API;
    int found = 0;
    drop(a);
    a->lastPort = port;
    for (int i = 0; i < a->rd.ncom; i++)
        found |= a->rd.com[i] == port;
    return connect_to(a, 1, found);
}

int NurApiConnectUsb(void *h, const char *path)
{
    API;
    int found = 0;
    drop(a);
    copystr(a->lastPath, path, sizeof(a->lastPath));
    for (int i = 0; i < a->rd.nusb; i++)
        found |= strcmp(a->rd.usbPath[i], path) == 0;
    return connect_to(a, 2, found);
}

/* A real TCP connection, to the loopback range only. */
int NurApiConnectSocket(void *h, const char *ip, int port)
{
    API;
    struct sockaddr_in sa = { 0 };
    drop(a);
    copystr(a->lastPath, ip, sizeof(a->lastPath));
    a->lastPort = port;
    sa.sin_family = AF_INET;
    sa.sin_port = htons((unsigned short)port);
    if (inet_pton(AF_INET, ip, &sa.sin_addr) != 1 || (ntohl(sa.sin_addr.s_addr) >> 24) != 127)
        return connect_to(a, 3, 0);
    a->sock = socket(AF_INET, SOCK_STREAM, 0);
    if (connect(a->sock, (struct sockaddr *)&sa, sizeof(sa)) != 0) {
        drop(a);
        return connect_to(a, 3, 0);
    }
    return connect_to(a, 3, 1);
}

int NurApiConnectIntegratedReader(void *h)
{
    API;
    drop(a);
    return connect_to(a, 4, a->rd.integrated);
}

/* Reconnects the last transport. */
int NurApiConnect(void *h)
{
    API;
    switch (a->transport) {
    case 1: return NurApiConnectSerialPort(h, a->lastPort, 0);
    case 2: return NurApiConnectUsb(h, a->lastPath);
    case 3: return NurApiConnectSocket(h, a->lastPath, a->lastPort);
    case 4: return NurApiConnectIntegratedReader(h);
    }
    return ERR_TRANSPORT;
}

int NurApiDisconnect(void *h)
{
    API;
    if (a->connected) {
        drop(a);
        notify(a, N_TRDISCONNECTED, NULL, 0);
    }
    return ERR_NONE;
}

int NurApiIsConnected(void *h)
{
    API;
    return a->connected ? ERR_NONE : ERR_NOT_CONNECTED;
}

int NurApiSetUsbAutoConnect(void *h, int on)
{
    usbAutoConnect = on;
    return ERR_NONE;
}

int NurApiGetUsbAutoConnect(void)
{
    return usbAutoConnect;
}

/* ---- identification ---- */

int NurApiPing(void *h, char *resp)
{
    API;
    NEED_CONN();
    copystr(resp, a->rd.serial, 16);
    return ERR_NONE;
}

int NurApiGetMode(void *h, char *mode)
{
    API;
    NEED_CONN();
    *mode = a->mode;
    return ERR_NONE;
}

int NurApiGetVersions(void *h, unsigned char *mode, char *primary, char *secondary)
{
    API;
    NEED_CONN();
    *mode = (unsigned char)a->mode;
    copystr(primary, a->rd.fw, 100);
    copystr(secondary, a->rd.boot, 100);
    return ERR_NONE;
}

int NurApiGetSystemInfo(void *h, SystemInfo *info, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(SystemInfo);
    copystr(info->serialNumber, a->rd.serial, sizeof(info->serialNumber));
    info->factoryResetCode = reset_code(a);
    return ERR_NONE;
}

int NurApiGetReaderInfo(void *h, ReaderInfo *info, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(ReaderInfo);
    copystr(info->serial, a->rd.serial, sizeof(info->serial));
    copystr(info->name, a->rd.name, sizeof(info->name));
    copystr(info->swVersion, a->rd.fw, sizeof(info->swVersion));
    info->numGpio = a->gpio.count;
    info->numRegions = NREGIONS;
    info->numAntennas = 4;
    return ERR_NONE;
}

int NurApiGetDeviceCaps(void *h, NurDevCaps *caps)
{
    API;
    NEED_CONN();
    memset(caps, 0, sizeof(*caps));
    caps->flagSet1 = a->rd.caps;
    caps->maxTxdBm = 27;
    caps->txAttnStep = 1;
    caps->maxTxmW = 500;
    caps->txSteps = 20;
    caps->szTagBuffer = MAX_TAGS;
    caps->curCfgMaxAnt = 4;
    caps->curCfgMaxGPIO = a->gpio.count;
    caps->chipVersion = a->rd.chip;
    caps->moduleType = a->rd.moduleType;
    return ERR_NONE;
}

int NurApiGetRegionInfo(void *h, int regionId, RegionInfo *info, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(RegionInfo);
    if (regionId == -1)
        regionId = a->setup.regionId;
    if (regionId < 0 || regionId >= NREGIONS)
        return ERR_INVALID_PARAMETER;
    info->regionId = regionId;
    copystr(info->name, regions[regionId].name, sizeof(info->name));
    info->baseFrequency = regions[regionId].base;
    info->channelSpacing = regions[regionId].spacing;
    info->channelCount = regions[regionId].count;
    return ERR_NONE;
}

/* ---- setup ---- */

/* Size in ints of the field of each SETUP_* bit, in flag order. */
static const int setupFieldInts[25] = { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 2, 2, 2, 1, 1, 1, 1, 1, 4, 4 };

static void copy_setup(ModuleSetup *dst, const ModuleSetup *src, unsigned flags)
{
    int off = 0;
    for (int b = 0; b < 25; b++) {
        if (flags & (1u << b))
            memcpy((int *)dst + off, (const int *)src + off, setupFieldInts[b] * sizeof(int));
        off += setupFieldInts[b];
    }
}

int NurApiGetModuleSetup(void *h, unsigned flags, ModuleSetup *setup, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(ModuleSetup);
    copy_setup(setup, &a->setup, flags);
    return ERR_NONE;
}

int NurApiSetModuleSetup(void *h, unsigned flags, ModuleSetup *setup, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(ModuleSetup);
    if ((flags & 0x10) && (setup->regionId < 0 || setup->regionId >= NREGIONS))
        return ERR_INVALID_PARAMETER;
    copy_setup(&a->setup, setup, flags);
    if (flags & 0x10)
        hop_from_region(a, setup->regionId);
    return ERR_NONE;
}

int NurApiStoreCurrentSetupEx(void *h, unsigned char flags)
{
    API;
    NEED_CONN();
    a->stored = a->setup;
    return ERR_NONE;
}

static void boot(Api *a, char mode)
{
    a->mode = mode;
    notify(a, N_MODULEBOOT, mode == 'A' ? "APP" : "LOADER", mode == 'A' ? 4 : 7);
}

int NurApiFactoryReset(void *h, unsigned code)
{
    API;
    NEED_CONN();
    if (code != reset_code(a))
        return ERR_INVALID_PARAMETER;
    defaults(a);
    boot(a, 'A');
    return ERR_NONE;
}

int NurApiGetBaudrate(void *h, int *setting, int *real)
{
    API;
    NEED_CONN();
    *setting = a->baud;
    *real = baudrates[a->baud];
    return ERR_NONE;
}

int NurApiSetBaudrate(void *h, int setting)
{
    API;
    NEED_CONN();
    if (setting < 0 || setting >= 6)
        return ERR_INVALID_PARAMETER;
    a->baud = setting;
    return ERR_NONE;
}

int NurApiGetTitle(void *h, char *title)
{
    API;
    NEED_CONN();
    copystr(title, a->title, 32);
    return ERR_NONE;
}

int NurApiSetTitle(void *h, const char *title)
{
    API;
    NEED_CONN();
    copystr(a->title, title, sizeof(a->title));
    return ERR_NONE;
}

int NurApiGetCommTimeout(void *h, unsigned *timeout)
{
    API_OR(0);
    *timeout = a->commTimeout;
    return 1;
}

int NurApiSetCommTimeout(void *h, unsigned timeout)
{
    API;
    a->commTimeout = timeout;
    return ERR_NONE;
}

/* The inventory period is the setup's auto period field. */
int NurApiGetInventoryPeriod(void *h, int *level)
{
    API;
    NEED_CONN();
    *level = a->setup.periodSetup;
    return ERR_NONE;
}

int NurApiSetInventoryPeriod(void *h, int level, int save)
{
    API;
    NEED_CONN();
    if (level < 0 || level > 3)
        return ERR_INVALID_PARAMETER;
    a->setup.periodSetup = level;
    if (save)
        a->stored.periodSetup = level;
    return ERR_NONE;
}

int NurApiGetSensorConfig(void *h, SensorConfig *cfg, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(SensorConfig);
    *cfg = a->sensor;
    return ERR_NONE;
}

int NurApiSetSensorConfig(void *h, SensorConfig *cfg, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(SensorConfig);
    a->sensor = *cfg;
    return ERR_NONE;
}

/* ---- files ---- */

static const char SETUP_MAGIC[8] = "NURSETUP";

int NurApiSaveSetupFile(void *h, const char *filename)
{
    API;
    NEED_CONN();
    FILE *f = fopen(filename, "wb");
    if (!f)
        return ERR_FILE;
    fwrite(SETUP_MAGIC, sizeof(SETUP_MAGIC), 1, f);
    fwrite(&a->setup, sizeof(a->setup), 1, f);
    fclose(f);
    return ERR_NONE;
}

int NurApiLoadSetupFile(void *h, const char *filename)
{
    API;
    char magic[8];
    ModuleSetup s;
    NEED_CONN();
    FILE *f = fopen(filename, "rb");
    if (!f)
        return ERR_FILE;
    int ok = fread(magic, sizeof(magic), 1, f) == 1 && memcmp(magic, SETUP_MAGIC, sizeof(magic)) == 0 &&
             fread(&s, sizeof(s), 1, f) == 1;
    fclose(f);
    if (!ok)
        return ERR_FILE;
    a->setup = s;
    return ERR_NONE;
}

int NurApiSaveHoptable(void *h, const char *filename, int comment, int apply)
{
    API;
    NEED_CONN();
    FILE *f = fopen(filename, "w");
    if (!f)
        return ERR_FILE;
    if (comment)
        fprintf(f, "# hop table: times in ms, frequencies in kHz\n");
    fprintf(f, "chtime %u\npause %u\nlf %u\ntari %u\nlbt %d\nmaxtx %u\napply %d\n", a->hop.chTime,
            a->hop.pauseTime, a->hop.lf, a->hop.Tari, a->hop.lbtThresh, a->hop.maxTxLevel, apply != 0);
    for (unsigned i = 0; i < a->hop.count; i++)
        fprintf(f, "freq %u\n", a->hop.freqs[i]);
    fclose(f);
    return ERR_NONE;
}

/* Reads a table written by SaveHoptable; errFlags gets the HTERR_* bits of what is wrong in it. */
int NurApiLoadHoptable(void *h, const char *filename, unsigned *errFlags)
{
    API;
    char line[256];
    int apply = 0;
    unsigned freq;
    CustomHoptableEx t = a->hop;
    NEED_CONN();
    FILE *f = fopen(filename, "r");
    if (!f)
        return ERR_FILE;
    t.count = 0;
    *errFlags = 0;
    while (fgets(line, sizeof(line), f)) {
        if (sscanf(line, "freq %u", &freq) == 1) {
            if (t.count < MAX_FREQS)
                t.freqs[t.count] = freq;
            if (freq < 840000 || freq > 960000)
                *errFlags |= 0x0040;
            t.count++;
        } else {
            sscanf(line, "chtime %u", &t.chTime);
            sscanf(line, "pause %u", &t.pauseTime);
            sscanf(line, "lf %u", &t.lf);
            sscanf(line, "tari %u", &t.Tari);
            sscanf(line, "lbt %d", &t.lbtThresh);
            sscanf(line, "maxtx %u", &t.maxTxLevel);
            sscanf(line, "apply %d", &apply);
        }
    }
    fclose(f);
    if (t.count == 0 || t.count > MAX_FREQS)
        *errFlags |= 0x0001;
    if (t.chTime == 0)
        *errFlags |= 0x0002;
    if (*errFlags)
        return ERR_INVALID_PARAMETER;
    if (apply)
        a->hop = t;
    return ERR_NONE;
}

/* ---- inventory and tag memory ---- */

typedef struct { int invert, bank; unsigned addr; int bits; const unsigned char *mask; } Select;

/* EPC bank: CRC (left zero), PC with the EPC length in words, then the EPC. */
static int select_match(const Tag *t, const Select *sel)
{
    unsigned char bank[68] = { 0 };
    int bankBits = (4 + t->len) * 8;
    if (sel->bank != 1 || !sel->mask)
        return 0;
    bank[2] = (unsigned char)((t->len / 2) << 3);
    memcpy(bank + 4, t->epc, t->len);
    for (int i = 0; i < sel->bits; i++) {
        unsigned b = sel->addr + i;
        if (b >= (unsigned)bankBits)
            return 0;
        if (((bank[b >> 3] >> (7 - (b & 7))) & 1) != ((sel->mask[i >> 3] >> (7 - (i & 7))) & 1))
            return 0;
    }
    return 1;
}

static void store_tag(Api *a, const Tag *t)
{
    int i;
    for (i = 0; i < a->nmem; i++)
        if (a->mem[i].len == t->len && memcmp(a->mem[i].epc, t->epc, t->len) == 0)
            break;
    if (i == MAX_TAGS)
        return;
    if (i == a->nmem)
        a->nmem++;
    a->mem[i] = *t;
    a->mem[i].ts = now_ms(a);
}

static int inventory(Api *a, int rounds, int q, int session, const Select *sel, InventoryResponse *ir)
{
    int found = 0;
    if (!a->connected)
        return ERR_NOT_CONNECTED;
    pthread_mutex_lock(&a->mu);
    for (int i = 0; i < a->rd.ntags; i++) {
        const Tag *t = &a->rd.tags[i];
        if (!(a->setup.antennaMask & (1 << t->ant)) || (sel && select_match(t, sel) == sel->invert))
            continue;
        store_tag(a, t);
        found++;
    }
    ir->numTagsFound = found;
    ir->numTagsMem = a->nmem;
    ir->roundsDone = rounds > 0 ? rounds : 1;
    ir->collisions = 0;
    ir->Q = q;
    pthread_mutex_unlock(&a->mu);
    return found ? ERR_NONE : ERR_NOTAG;
}

int NurApiSimpleInventory(void *h, InventoryResponse *ir)
{
    API;
    return inventory(a, a->setup.inventoryRounds, a->setup.inventoryQ, a->setup.inventorySession, NULL, ir);
}

int NurApiInventory(void *h, int rounds, int q, int session, InventoryResponse *ir)
{
    API;
    return inventory(a, rounds, q, session, NULL, ir);
}

int NurApiInventorySelect32(void *h, int rounds, int q, int session, int invert, unsigned char bank,
                            unsigned addr, int maskBits, const unsigned char *mask, InventoryResponse *ir)
{
    API;
    Select sel = { invert != 0, bank, addr, maskBits, mask };
    return inventory(a, rounds, q, session, &sel, ir);
}

int NurApiInventorySelectByEPC(void *h, int rounds, int q, int session, int invert, const unsigned char *epc,
                               unsigned epcLen, InventoryResponse *ir)
{
    API;
    Select sel = { invert != 0, 1, 32, (int)epcLen * 8, epc };
    return inventory(a, rounds, q, session, &sel, ir);
}

int NurApiFetchTags(void *h, int includeMeta, int *tagsAdded)
{
    API;
    NEED_CONN();
    pthread_mutex_lock(&a->mu);
    a->meta = includeMeta;
    *tagsAdded = a->nmem;
    pthread_mutex_unlock(&a->mu);
    return *tagsAdded ? ERR_NONE : ERR_NOTAG;
}

int NurApiGetTagCount(void *h, int *count)
{
    API;
    pthread_mutex_lock(&a->mu);
    *count = a->nmem;
    pthread_mutex_unlock(&a->mu);
    return ERR_NONE;
}

int NurApiGetAllTagData(void *h, TagData *buf, int *count)
{
    API;
    pthread_mutex_lock(&a->mu);
    int n = *count < a->nmem ? *count : a->nmem;
    for (int i = 0; i < n; i++) {
        const Tag *t = &a->mem[i];
        memset(&buf[i], 0, sizeof(TagData));
        buf[i].epcLen = (unsigned char)(t->len < 62 ? t->len : 62);
        memcpy(buf[i].epc, t->epc, buf[i].epcLen);
        if (a->meta) {
            buf[i].timestamp = (unsigned short)t->ts;
            buf[i].rssi = (short)t->rssi;
            buf[i].antennaId = (unsigned char)t->ant;
        }
    }
    *count = n;
    pthread_mutex_unlock(&a->mu);
    return ERR_NONE;
}

/* Records of the caller's item size. */
int NurApiGetAllTagDataEx(void *h, unsigned char *buf, int *count, unsigned itemSize)
{
    API;
    pthread_mutex_lock(&a->mu);
    int n = *count < a->nmem ? *count : a->nmem;
    for (int i = 0; i < n; i++) {
        const Tag *t = &a->mem[i];
        TagDataEx td = { 0 };
        td.epcLen = t->len;
        memcpy(td.epc, t->epc, t->len);
        if (a->meta) {
            td.timestamp = t->ts;
            td.rssi = t->rssi;
            td.antennaId = t->ant;
        }
        memcpy(buf + (size_t)i * itemSize, &td, itemSize < sizeof(td) ? itemSize : sizeof(td));
    }
    *count = n;
    pthread_mutex_unlock(&a->mu);
    return ERR_NONE;
}

int NurApiClearTags(void *h)
{
    API;
    pthread_mutex_lock(&a->mu);
    a->nmem = 0;
    pthread_mutex_unlock(&a->mu);
    return ERR_NONE;
}

int NurApiLockTagStorage(void *h, int lockStorage)
{
    API;
    if (lockStorage)
        pthread_mutex_lock(&a->mu);
    else
        pthread_mutex_unlock(&a->mu);
    return ERR_NONE;
}

/* ---- periodic inventory ---- */

static void *periodic_thread(void *p)
{
    Api *a = p;
    InventoryResponse ir;
    PeriodicInventoryData d = { 0, 0, 0, 0 };
    while (a->invRunning) {
        int err = inventory(a, a->invRounds, a->invQ, a->invSession, NULL, &ir);
        d.error = err == ERR_NOTAG ? ERR_NONE : err;
        d.tagsFound = err == ERR_NONE ? ir.numTagsFound : 0;
        d.roundsDone++;
        notify(a, N_PERIODIC_INVENTORY, &d, sizeof(d));
        usleep(20000);
    }
    d.stopped = 1;
    d.tagsFound = 0;
    notify(a, N_PERIODIC_INVENTORY, &d, sizeof(d));
    return NULL;
}

int NurApiStartPeriodicInventory(void *h, int rounds, int q, int session)
{
    API;
    NEED_CONN();
    if (a->invRunning)
        return ERR_BUSY;
    if (a->invStarted)
        pthread_join(a->invThread, NULL);
    a->invRounds = rounds;
    a->invQ = q;
    a->invSession = session;
    a->invRunning = 1;
    a->invStarted = 1;
    pthread_create(&a->invThread, NULL, periodic_thread, a);
    return ERR_NONE;
}

int NurApiStopPeriodicInventory(void *h, int waitExit)
{
    API;
    a->invRunning = 0;
    if (waitExit && a->invStarted && !pthread_equal(pthread_self(), a->invThread)) {
        pthread_join(a->invThread, NULL);
        a->invStarted = 0;
    }
    return ERR_NONE;
}

int NurApiIsPeriodicInventoryRunning(void *h)
{
    API;
    return a->invRunning;
}

/* ---- RF and hop tables ---- */

static int set_hoptable(Api *a, const unsigned *freqs, unsigned n, unsigned chTime, unsigned pause,
                        unsigned lf, unsigned tari)
{
    NEED_CONN();
    if (n == 0 || n > MAX_FREQS || freqs == NULL)
        return ERR_INVALID_PARAMETER;
    memcpy(a->hop.freqs, freqs, n * sizeof(unsigned));
    a->hop.count = n;
    a->hop.chTime = chTime;
    a->hop.pauseTime = pause;
    a->hop.lf = lf;
    a->hop.Tari = tari;
    return ERR_NONE;
}

int NurApiBuildCustomHoptable(void *h, unsigned base, unsigned n, unsigned space, unsigned chTime,
                              unsigned pause, unsigned lf, unsigned tari, int shuffle)
{
    API;
    unsigned freqs[MAX_FREQS], seed = base ^ n;
    if (n == 0 || n > MAX_FREQS)
        return ERR_INVALID_PARAMETER;
    for (unsigned i = 0; i < n; i++)
        freqs[i] = base + i * space;
    for (unsigned i = n - 1; shuffle && i > 0; i--) {
        unsigned j = (unsigned)rand_r(&seed) % (i + 1), f = freqs[i];
        freqs[i] = freqs[j];
        freqs[j] = f;
    }
    return set_hoptable(a, freqs, n, chTime, pause, lf, tari);
}

int NurApiSetCustomHoptable(void *h, const unsigned *freqs, unsigned n, unsigned chTime, unsigned pause,
                            unsigned lf, unsigned tari)
{
    API;
    return set_hoptable(a, freqs, n, chTime, pause, lf, tari);
}

int NurApiSetCustomHoptableEx(void *h, const unsigned *freqs, unsigned n, unsigned chTime, unsigned pause,
                              unsigned lf, unsigned tari, int lbtThresh, unsigned maxTxLevel)
{
    API;
    int err = set_hoptable(a, freqs, n, chTime, pause, lf, tari);
    if (err == ERR_NONE) {
        a->hop.lbtThresh = lbtThresh;
        a->hop.maxTxLevel = maxTxLevel;
    }
    return err;
}

int NurApiGetCustomHoptable(void *h, CustomHoptable *t)
{
    API;
    NEED_CONN();
    t->count = a->hop.count;
    t->chTime = a->hop.chTime;
    t->pauseTime = a->hop.pauseTime;
    t->lf = a->hop.lf;
    t->Tari = a->hop.Tari;
    memcpy(t->freqs, a->hop.freqs, sizeof(t->freqs));
    return ERR_NONE;
}

int NurApiGetCustomHoptableEx(void *h, CustomHoptableEx *t)
{
    API;
    NEED_CONN();
    *t = a->hop;
    return ERR_NONE;
}

/* The noise seen on each frequency of the hop table, as plain numbers of the frequency. */
int NurApiScanChannels(void *h, ScanChannelInfo *ch, unsigned *num)
{
    API;
    NEED_CONN();
    unsigned n = *num < a->hop.count ? *num : a->hop.count;
    for (unsigned i = 0; i < n; i++) {
        ch[i].freq = a->hop.freqs[i];
        ch[i].rssi = -100 + (int)(a->hop.freqs[i] / 100 % 40);
        ch[i].rawiq = (int)(a->hop.freqs[i] % 1000);
    }
    *num = n;
    return ERR_NONE;
}

/* Reflected power in thousandths of dBm: the lower digits of the frequency, made negative. */
int NurApiGetReflectedPowerValue(void *h, unsigned freq, int *value)
{
    API;
    NEED_CONN();
    *value = -(int)((freq ? freq : a->hop.freqs[0]) % 100000);
    return ERR_NONE;
}

int NurApiGetReflectedPowerFreq(void *h, unsigned freq, ReflectedPowerInfo *info)
{
    API;
    NEED_CONN();
    NurApiGetReflectedPowerValue(h, freq, &info->iPart);
    info->qPart = a->setup.txLevel;
    info->div = 1000;
    info->freqKhz = freq ? freq : a->hop.freqs[0];
    return ERR_NONE;
}

int NurApiGetReflectedPower(void *h, ReflectedPowerInfo *info)
{
    return NurApiGetReflectedPowerFreq(h, 0, info);
}

int NurApiContCarrier(void *h, const unsigned char *data, unsigned len)
{
    API;
    NEED_CONN();
    return data == NULL && len > 0 ? ERR_INVALID_PARAMETER : ERR_NONE;
}

int NurApiStopContCarrier(void *h)
{
    API;
    NEED_CONN();
    return ERR_NONE;
}

int NurApiSetExtCarrier(void *h, int on)
{
    API;
    NEED_CONN();
    return ERR_NONE;
}

/* Tuning results per antenna, kept when asked to save. */
int NurApiTuneAntenna(void *h, int antenna, int deepTune, int save, int *results)
{
    API;
    NEED_CONN();
    if (antenna < 0 || antenna >= 4)
        return ERR_INVALID_PARAMETER;
    for (int i = 0; i < 6; i++)
        results[i] = -(300 + 10 * antenna + i * (deepTune ? 1 : 2));
    if (save)
        memcpy(a->tuned, results, sizeof(a->tuned));
    return ERR_NONE;
}

int NurApiRestoreTuning(void *h, int factoryReset)
{
    API;
    NEED_CONN();
    if (factoryReset)
        memset(a->tuned, 0, sizeof(a->tuned));
    return ERR_NONE;
}

/* ---- GPIO ---- */

int NurApiGetGPIOConfig(void *h, GpioConfig *cfg, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(GpioConfig);
    *cfg = a->gpio;
    return ERR_NONE;
}

int NurApiSetGPIOConfig(void *h, GpioConfig *cfg, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(GpioConfig);
    if (cfg->count < 0 || cfg->count > MAX_GPIO)
        return ERR_INVALID_PARAMETER;
    a->gpio = *cfg;
    return ERR_NONE;
}

int NurApiGetGPIOStatus(void *h, int gpio, GpioStatus *st, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(GpioStatus);
    if (gpio < 0 || gpio >= a->gpio.count)
        return ERR_INVALID_PARAMETER;
    st->enabled = a->gpio.entries[gpio].enabled;
    st->type = a->gpio.entries[gpio].type;
    st->state = a->gpioState[gpio];
    return ERR_NONE;
}

/* Only an output pin takes the level. */
int NurApiSetGPIOStatus(void *h, int gpio, int state)
{
    API;
    NEED_CONN();
    if (gpio < 0 || gpio >= a->gpio.count)
        return ERR_INVALID_PARAMETER;
    if (a->gpio.entries[gpio].type == 0)
        a->gpioState[gpio] = state != 0;
    return ERR_NONE;
}

/* ---- network ---- */

int NurApiGetEthConfig(void *h, EthConfig *cfg, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(EthConfig);
    *cfg = a->eth;
    return ERR_NONE;
}

int NurApiSetEthConfig(void *h, EthConfig *cfg, unsigned size)
{
    API;
    NEED_CONN();
    NEED_SIZE(EthConfig);
    a->eth = *cfg;
    return ERR_NONE;
}

/* Compares the simulated device's field against the filter: 1 match, 0 not, -1 bad filter. */
static int bc_match(Api *a, int type, int op, const unsigned char *fd, int fsize)
{
    const EthConfig *e = &a->eth;
    long long v, fv;
    int f = 0, c;
    if (type == 0)
        return 1;
    if (!fd || fsize <= 0)
        return -1;
    memcpy(&f, fd, fsize < 4 ? fsize : 4);
    switch (type) {
    case 1: c = memcmp(e->mac, fd, fsize < 6 ? fsize : 6); break;
    case 9:
        c = strncmp(e->title, (const char *)fd, fsize);
        if (c == 0 && fsize < (int)sizeof(e->title) && e->title[fsize])
            c = 1;
        break;
    default:
        switch (type) {
        case 2: v = e->ip; fv = (unsigned)f; break;
        case 3: v = e->version; fv = f; break;
        case 4: v = e->serverPort; fv = f; break;
        case 5: v = e->addrType; fv = f; break;
        case 6: v = e->hostMode; fv = f; break;
        case 7: v = e->nurVer; fv = f; break;
        case 8: v = e->status; fv = f; break;
        default: return -1;
        }
        c = (v > fv) - (v < fv);
    }
    return op == 0 ? c == 0 : op == 1 ? c > 0 : op == 2 ? c < 0 : -1;
}

/* Nothing is sent on a network: the simulated reader is the only device that hears it. */
int NurApiSendBroadcast(void *h, int cmd, int filterType, int filterOp, const unsigned char *filterData,
                        int filterSize, const unsigned char *data, int dataLength)
{
    API;
    int match = bc_match(a, filterType, filterOp, filterData, filterSize);
    if (match < 0)
        return ERR_INVALID_PARAMETER;
    if (cmd == 1 && match) {
        DevInfoData d;
        copystr(d.serial, a->rd.serial, sizeof(d.serial));
        d.eth = a->eth;
        notify(a, N_DEVSEARCH, &d, sizeof(d));
    } else if (cmd == 4 && match) {
        if (dataLength != (int)sizeof(EthConfig))
            return ERR_INVALID_LENGTH;
        memcpy(&a->eth, data, sizeof(EthConfig));
    } else if (cmd != 1 && cmd != 4 && cmd != 5) {
        return ERR_INVALID_COMMAND;
    }
    return ERR_NONE;
}

static void client_event(Api *a, int fd, int type)
{
    struct sockaddr_in sa;
    socklen_t len = sizeof(sa);
    ClientInfoData d = { fd, 0, 0 };
    if (getpeername(fd, (struct sockaddr *)&sa, &len) == 0) {
        d.ip = sa.sin_addr.s_addr;
        d.port = ntohs(sa.sin_port);
    }
    notify(a, type, &d, sizeof(d));
}

static void *server_thread(void *p)
{
    Api *a = p;
    char buf[256];
    while (a->srvRunning) {
        struct pollfd fds[MAX_CLIENTS + 1];
        fds[0].fd = a->srvFd;
        fds[0].events = POLLIN;
        for (int i = 0; i < a->nclients; i++) {
            fds[i + 1].fd = a->clients[i];
            fds[i + 1].events = POLLIN;
        }
        if (poll(fds, a->nclients + 1, 50) <= 0)
            continue;
        for (int i = a->nclients - 1; i >= 0; i--) {
            if (fds[i + 1].revents && recv(a->clients[i], buf, sizeof(buf), 0) <= 0) {
                client_event(a, a->clients[i], N_CLIENTDISCONNECTED);
                close(a->clients[i]);
                a->clients[i] = a->clients[--a->nclients];
            }
        }
        if (fds[0].revents & POLLIN) {
            int fd = accept(a->srvFd, NULL, NULL);
            if (fd >= 0 && a->nclients < a->maxClients) {
                a->clients[a->nclients++] = fd;
                client_event(a, fd, N_CLIENTCONNECTED);
            } else if (fd >= 0) {
                close(fd);
            }
        }
    }
    return NULL;
}

/* Listens on the loopback address only. */
int NurApiStartServer(void *h, int port, int maxClients)
{
    API;
    int one = 1;
    struct sockaddr_in sa = { 0 };
    NEED_CONN();
    if (a->srvRunning)
        return ERR_BUSY;
    sa.sin_family = AF_INET;
    sa.sin_port = htons((unsigned short)port);
    sa.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    a->srvFd = socket(AF_INET, SOCK_STREAM, 0);
    setsockopt(a->srvFd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof(one));
    if (bind(a->srvFd, (struct sockaddr *)&sa, sizeof(sa)) != 0 || listen(a->srvFd, 4) != 0) {
        close(a->srvFd);
        a->srvFd = -1;
        return ERR_TRANSPORT;
    }
    a->maxClients = maxClients < MAX_CLIENTS ? maxClients : MAX_CLIENTS;
    a->nclients = 0;
    a->srvRunning = 1;
    pthread_create(&a->srvThread, NULL, server_thread, a);
    return ERR_NONE;
}

int NurApiStopServer(void *h)
{
    API;
    if (!a->srvRunning)
        return ERR_NONE;
    a->srvRunning = 0;
    pthread_join(a->srvThread, NULL);
    while (a->nclients > 0) {
        int fd = a->clients[--a->nclients];
        client_event(a, fd, N_CLIENTDISCONNECTED);
        close(fd);
    }
    close(a->srvFd);
    a->srvFd = -1;
    return ERR_NONE;
}

/* ---- custom commands, beep ---- */

int NurApiCustomCmd(void *h, unsigned char cmd, const unsigned char *in, unsigned inLen, unsigned char *out,
                    unsigned outLen, unsigned *bytesRet)
{
    API;
    char info[128];
    NEED_CONN();
    if (cmd != 0x1E)
        return ERR_INVALID_COMMAND;
    snprintf(info, sizeof(info), "FW=%s;BL=%s;SN=%s", a->rd.fw, a->rd.boot, a->rd.serial);
    *bytesRet = strlen(info) < outLen ? strlen(info) : outLen;
    memcpy(out, info, *bytesRet);
    return ERR_NONE;
}

/* A module without a beeper (NUR_DC_HASBEEP) refuses. */
int NurApiBeep(void *h, int frequency, int time, int duty)
{
    API;
    NEED_CONN();
    if (!(a->rd.caps & 0x1000))
        return ERR_INVALID_COMMAND;
    return duty < 0 || duty > 100 ? ERR_INVALID_PARAMETER : ERR_NONE;
}

/* ---- boot and firmware ---- */

int NurApiEnterBoot(void *h)
{
    API;
    NEED_CONN();
    boot(a, 'B');
    return ERR_NONE;
}

/* A restart loads the stored setup. */
int NurApiModuleRestart(void *h)
{
    API;
    NEED_CONN();
    a->setup = a->stored;
    boot(a, 'A');
    return ERR_NONE;
}

/* Writes the image page by page (256 bytes), reporting each page. */
static int program(Api *a, const char *filename)
{
    PrgProgressData d = { 0, 0, 0 };
    if (!a->connected)
        d.error = ERR_NOT_CONNECTED;
    FILE *f = d.error ? NULL : fopen(filename, "rb");
    if (!d.error && !f)
        d.error = ERR_FILE;
    if (d.error) {
        notify(a, N_PRGPRGRESS, &d, sizeof(d));
        return d.error;
    }
    fseek(f, 0, SEEK_END);
    d.totalPages = (int)((ftell(f) + 255) / 256);
    fclose(f);
    for (d.currentPage = 1; d.currentPage <= d.totalPages; d.currentPage++)
        notify(a, N_PRGPRGRESS, &d, sizeof(d));
    return ERR_NONE;
}

int NurApiProgramAppFile(void *h, const char *filename)
{
    API;
    return program(a, filename);
}

int NurApiProgramBootloaderFile(void *h, const char *filename)
{
    API;
    return program(a, filename);
}

/* ---- logging ---- */

int NurApiSetLogLevel(void *h, int mask)
{
    API;
    a->logLevel = mask;
    return ERR_NONE;
}

int NurApiGetLogLevel(void *h)
{
    API;
    return a->logLevel;
}

int NurApiSetLogToFile(void *h, int enable)
{
    API;
    a->logToFile = enable;
    return ERR_NONE;
}

int NurApiGetLogToFile(void *h)
{
    API;
    return a->logToFile;
}

int NurApiSetLogFilePath(void *h, const char *path)
{
    API;
    copystr(a->logPath, path, sizeof(a->logPath));
    return ERR_NONE;
}

/* The marshaller frees the returned copy. */
char *NurApiGetLogFilePath(void *h)
{
    API_OR(NULL);
    return strdup(a->logPath);
}

/* A message whose level is in the mask is sent as a notification and, if on, appended to the file. */
int NurApiLog(void *h, int level, const char *txt)
{
    API;
    if (!(level & a->logLevel))
        return ERR_NONE;
    notify(a, N_LOG, txt, (int)strlen(txt) + 1);
    if (a->logToFile) {
        FILE *f = fopen(a->logPath, "a");
        if (!f)
            return ERR_FILE;
        fprintf(f, "%s\n", txt);
        fclose(f);
    }
    return ERR_NONE;
}
