/* Stand-in for Windows' wlanapi.dll, for machines with no WLAN service, adapter or radio. It is
   not the Native Wifi API: it exports the nine functions that src/NativeWifi.cs declares, returns
   buffers in Windows' x64 layouts, and serves the adapters, access points, saved profiles and
   connections that each WlanOpenHandle reads from the text file named by WLANAPI_STUB_FILE (its
   lines are described in README.md). A successful WlanConnect writes the connection back there.
   Build: gcc -shared -fPIC -o libwlanapi.dll.so wlanapi.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_STATE 5023
#define ERROR_NDIS_DOT11_POWER_STATE_INVALID 0x80342002u

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t length; uint8_t ssid[32]; } SSID;
typedef struct { GUID guid; uint16_t description[256]; uint32_t state; } INTERFACE_INFO;
typedef struct {
    SSID ssid; uint32_t phyId; uint8_t bssid[6]; uint32_t bssType, phyType; int32_t rssi; uint32_t linkQuality;
    uint8_t inRegDomain; uint16_t beaconPeriod; uint64_t timestamp, hostTimestamp; uint16_t capability;
    uint32_t centerFrequency, rateSetLength; uint16_t rateSet[126]; uint32_t ieOffset, ieSize;
} BSS_ENTRY;
typedef struct {
    uint16_t profile[256]; SSID ssid; uint32_t bssType, bssids, connectable, notConnectableReason, phyTypeCount,
    phyTypes[8], morePhyTypes, signalQuality, securityEnabled, auth, cipher, flags, reserved;
} AVAILABLE_NETWORK;
typedef struct {
    uint32_t state, mode; uint16_t profile[256]; SSID ssid; uint32_t bssType; uint8_t bssid[6];
    uint32_t phyType, phyIndex, signalQuality, rxRate, txRate, securityEnabled, oneXEnabled, auth, cipher;
} CONNECTION_ATTRIBUTES;
typedef struct { uint32_t mode; const uint16_t *profile; const SSID *ssid; const uint8_t *bssids; uint32_t bssType, flags; } CONNECTION_PARAMETERS;
_Static_assert(sizeof(INTERFACE_INFO) == 532 && sizeof(BSS_ENTRY) == 360 && sizeof(AVAILABLE_NETWORK) == 628 &&
               sizeof(CONNECTION_ATTRIBUTES) == 604 && sizeof(CONNECTION_PARAMETERS) == 40, "Windows x64 layouts");

typedef struct { char path[1024]; int count; char **lines; } HANDLE;
typedef char FIELDS[10][256];

/* Splits a line at '|' into at most ten fields and returns how many there are. */
static int split(const char *line, FIELDS f)
{
    int n = 0;
    while (n < 10) {
        const char *end = strchr(line, '|');
        size_t len = end ? (size_t)(end - line) : strlen(line);
        if (len > 255) len = 255;
        memcpy(f[n], line, len);
        f[n++][len] = 0;
        if (!end) break;
        line = end + 1;
    }
    return n;
}

static int parse_guid(const char *s, GUID *g)
{
    return sscanf(s, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &g->d1, &g->d2, &g->d3, &g->d4[0],
                  &g->d4[1], &g->d4[2], &g->d4[3], &g->d4[4], &g->d4[5], &g->d4[6], &g->d4[7]) == 11;
}

static int parse_mac(const char *s, uint8_t *mac)
{
    return sscanf(s, "%2hhx:%2hhx:%2hhx:%2hhx:%2hhx:%2hhx", &mac[0], &mac[1], &mac[2], &mac[3], &mac[4], &mac[5]) == 6;
}

/* Names are widened to UTF-16 byte by byte, which holds for ASCII. */
static void widen(uint16_t *dst, const char *src)
{
    for (int i = 0; i < 255 && src[i]; i++) dst[i] = (uint8_t)src[i];
}

static int wide_equals(const uint16_t *w, const char *s)
{
    while (*s) if (*w++ != (uint8_t)*s++) return 0;
    return *w == 0;
}

static void set_ssid(SSID *ssid, const char *s)
{
    ssid->length = strlen(s) > 32 ? 32 : (uint32_t)strlen(s);
    memcpy(ssid->ssid, s, ssid->length);
}

static int ssid_equals(const SSID *ssid, const char *s)
{
    return ssid->length == strlen(s) && memcmp(ssid->ssid, s, ssid->length) == 0;
}

/* Fills f with line i and tells whether it is a record of that kind for that adapter. */
static int record(HANDLE *h, int i, const char *kind, const GUID *g, FIELDS f, int *n)
{
    GUID other;
    *n = split(h->lines[i], f);
    return strcmp(f[0], kind) == 0 && *n > 1 && parse_guid(f[1], &other) && memcmp(&other, g, sizeof(GUID)) == 0;
}

/* Returns 0 for a known adapter, 87 for an unknown one, and the power state error when its radio
   is off, unless offAllowed. */
static uint32_t adapter(HANDLE *h, const GUID *g, int offAllowed)
{
    FIELDS f;
    int n;
    for (int i = 0; i < h->count; i++)
        if (record(h, i, "interface", g, f, &n))
            return !offAllowed && n > 3 && strcmp(f[3], "off") == 0 ? ERROR_NDIS_DOT11_POWER_STATE_INVALID : 0;
    return ERROR_INVALID_PARAMETER;
}

/* Returns the index of the adapter's connection line, or -1. */
static int connection(HANDLE *h, const GUID *g, FIELDS f)
{
    int n;
    for (int i = 0; i < h->count; i++)
        if (record(h, i, "connection", g, f, &n) && n > 3) return i;
    return -1;
}

uint32_t WlanOpenHandle(uint32_t version, void *reserved, uint32_t *negotiated, HANDLE **handle)
{
    const char *path = getenv("WLANAPI_STUB_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[1024];
    if (!file) return ERROR_SERVICE_NOT_ACTIVE;
    HANDLE *h = calloc(1, sizeof(HANDLE));
    snprintf(h->path, sizeof h->path, "%s", path);
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0]) continue;
        h->lines = realloc(h->lines, (h->count + 1) * sizeof(char *));
        h->lines[h->count++] = strdup(line);
    }
    fclose(file);
    *negotiated = version;
    *handle = h;
    return 0;
}

uint32_t WlanCloseHandle(HANDLE *h, void *reserved)
{
    for (int i = 0; i < h->count; i++) free(h->lines[i]);
    free(h->lines);
    free(h);
    return 0;
}

void WlanFreeMemory(void *memory)
{
    free(memory);
}

uint32_t WlanEnumInterfaces(HANDLE *h, void *reserved, uint8_t **list)
{
    FIELDS f;
    uint32_t count = 0;
    *list = calloc(1, 8 + h->count * sizeof(INTERFACE_INFO));
    INTERFACE_INFO *items = (INTERFACE_INFO *)(*list + 8);
    for (int i = 0; i < h->count; i++) {
        INTERFACE_INFO *item = &items[count];
        if (split(h->lines[i], f) < 3 || strcmp(f[0], "interface") != 0 || !parse_guid(f[1], &item->guid)) continue;
        widen(item->description, f[2]);
        item->state = connection(h, &item->guid, f) >= 0 ? (uint32_t)atoi(f[2]) : 4;
        count++;
    }
    memcpy(*list, &count, 4);
    return 0;
}

uint32_t WlanScan(HANDLE *h, const GUID *g, void *ssid, void *ie, void *reserved)
{
    return adapter(h, g, 0);
}

uint32_t WlanGetNetworkBssList(HANDLE *h, const GUID *g, void *ssid, uint32_t bssType, int32_t security, void *reserved, uint8_t **list)
{
    FIELDS f;
    int n;
    uint32_t result = adapter(h, g, 0), count = 0;
    if (result) return result;
    *list = calloc(1, 8 + h->count * sizeof(BSS_ENTRY));
    BSS_ENTRY *items = (BSS_ENTRY *)(*list + 8);
    for (int i = 0; i < h->count; i++) {
        BSS_ENTRY *item = &items[count];
        if (!record(h, i, "bss", g, f, &n) || n < 9 || !parse_mac(f[3], item->bssid)) continue;
        set_ssid(&item->ssid, f[2]);
        item->bssType = 1;
        item->phyType = (uint32_t)atoi(f[4]);
        item->rssi = atoi(f[5]);
        item->linkQuality = (uint32_t)atoi(f[6]);
        item->capability = (uint16_t)strtoul(f[7], NULL, 0);
        item->centerFrequency = (uint32_t)strtoul(f[8], NULL, 10);
        count++;
    }
    uint32_t header[2] = { 8 + count * (uint32_t)sizeof(BSS_ENTRY), count };
    memcpy(*list, header, 8);
    return 0;
}

uint32_t WlanGetAvailableNetworkList(HANDLE *h, const GUID *g, uint32_t flags, void *reserved, uint8_t **list)
{
    FIELDS f;
    int n;
    uint32_t result = adapter(h, g, 0), count = 0;
    if (result) return result;
    *list = calloc(1, 8 + h->count * sizeof(AVAILABLE_NETWORK));
    AVAILABLE_NETWORK *items = (AVAILABLE_NETWORK *)(*list + 8);
    for (int i = 0; i < h->count; i++) {
        AVAILABLE_NETWORK *item = &items[count];
        if (!record(h, i, "network", g, f, &n) || n < 8) continue;
        set_ssid(&item->ssid, f[2]);
        widen(item->profile, f[3]);
        item->bssType = 1;
        item->connectable = 1;
        item->signalQuality = (uint32_t)atoi(f[4]);
        item->securityEnabled = (uint32_t)atoi(f[5]);
        item->auth = (uint32_t)atoi(f[6]);
        item->cipher = (uint32_t)atoi(f[7]);
        count++;
    }
    memcpy(*list, &count, 4);
    return 0;
}

uint32_t WlanQueryInterface(HANDLE *h, const GUID *g, uint32_t opcode, void *reserved, uint32_t *size, CONNECTION_ATTRIBUTES **data, uint32_t *valueType)
{
    FIELDS f;
    uint32_t result = adapter(h, g, 1);
    if (result) return result;
    if (opcode != 7) return ERROR_INVALID_PARAMETER;
    if (connection(h, g, f) < 0) return ERROR_INVALID_STATE;
    *data = calloc(1, sizeof(CONNECTION_ATTRIBUTES));
    (*data)->state = (uint32_t)atoi(f[2]);
    parse_mac(f[3], (*data)->bssid);
    *size = sizeof(CONNECTION_ATTRIBUTES);
    *valueType = 0;
    return 0;
}

/* Checks what Windows checks of a profile connect to one BSSID, then records the adapter as
   connected to it and writes the file back. */
uint32_t WlanConnect(HANDLE *h, const GUID *g, const CONNECTION_PARAMETERS *p, void *reserved)
{
    FIELDS f;
    int n, profileFound = 0, bssFound = 0;
    uint8_t mac[6];
    uint32_t result = adapter(h, g, 0);
    if (result) return result;
    const uint8_t *list = p->bssids;
    if (p->mode != 0 || !p->profile || !p->ssid || p->bssType != 1 || !list || list[0] != 0x80 || list[1] != 1 ||
        (list[2] | list[3] << 8) != 20 || *(const uint32_t *)(list + 4) < 1)
        return ERROR_INVALID_PARAMETER;
    for (int i = 0; i < h->count; i++) {
        if (record(h, i, "network", g, f, &n) && n > 3 && ssid_equals(p->ssid, f[2]) && wide_equals(p->profile, f[3]))
            profileFound = 1;
        if (record(h, i, "bss", g, f, &n) && n > 3 && ssid_equals(p->ssid, f[2]) && parse_mac(f[3], mac) &&
            memcmp(mac, list + 12, 6) == 0)
            bssFound = 1;
    }
    if (!profileFound || !bssFound) return ERROR_NOT_FOUND;

    char line[128];
    int i = connection(h, g, f);
    snprintf(line, sizeof line, "connection|%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x|1|%02X:%02X:%02X:%02X:%02X:%02X",
             g->d1, g->d2, g->d3, g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7],
             list[12], list[13], list[14], list[15], list[16], list[17]);
    if (i < 0) {
        h->lines = realloc(h->lines, (h->count + 1) * sizeof(char *));
        i = h->count++;
    } else {
        free(h->lines[i]);
    }
    h->lines[i] = strdup(line);
    FILE *file = fopen(h->path, "w");
    for (int j = 0; file && j < h->count; j++) fprintf(file, "%s\n", h->lines[j]);
    if (file) fclose(file);
    return 0;
}
