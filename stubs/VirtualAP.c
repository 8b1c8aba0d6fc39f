/* Stand-in for VirtualAP.dll, the Wi-Fi hotspot of SharpNET. There is no radio: it keeps the
   hotspot's state (on or off, SSID and key) in this process, as the real library reports it. */
#include "common.h"
#include <time.h>
#include <unistd.h>

static int enabled;
static char currentSsid[1024];

/* ssid and key are UTF-8 buffers of 1024 bytes; an empty one gets a made value, written back. */
int VAP_OpenVirutalAP(char *ssid, char *key)
{
    if (!*ssid) {
        char host[256] = "";
        gethostname(host, sizeof host - 1);
        snprintf(ssid, 1024, "%s-AP", *host ? host : "Valvoro");
    }
    if (!*key) {
        srand(time(NULL) ^ getpid());
        for (int i = 0; i < 8; i++) key[i] = '0' + rand() % 10;
        key[8] = 0;
    }
    snprintf(currentSsid, sizeof currentSsid, "%s", ssid);
    enabled = 1;
    return 1;
}

int VAP_QueryVirtualAP(wchar16 *cfg)
{
    char json[1200];
    snprintf(json, sizeof json, "{\"enable\":%s,\"ssid\":\"%s\"}", enabled ? "true" : "false", enabled ? currentSsid : "");
    w16(cfg, json, 1024);
    return 1;
}

int VAP_GetCurrentSSID(wchar16 *ssid, wchar16 *name)
{
    if (!enabled) return 0;
    w16(ssid, currentSsid, 1024);
    w16(name, "Virtual AP adapter", 1024);
    return 1;
}

void VAP_CloseVirtualAP(void)
{
    enabled = 0;
}
