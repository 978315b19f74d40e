/* Stand-in for the Windows API (kernel32, user32, shell32, dwmapi) that the launcher P/Invokes.
   Built by the build with gcc into libwinapi.so; the dllmap entries in RenmeRix.exe.config map
   each DLL name the files spell to it. Plain answers, real where it is cheap. */
#include <glob.h>
#include <malloc.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;

/* kernel32 */
BOOL AttachConsole(int32_t pid) { return 1; }
void *OpenProcess(uint32_t yetki, BOOL miras, int32_t pid) { return NULL; }
BOOL CloseHandle(void *h) { return 1; }
BOOL QueryFullProcessImageNameW(void *h, uint32_t bayrak, uint16_t *ad, int32_t *boy) { return 0; }
/* Asks the C library to give freed memory back to the system. */
BOOL SetProcessWorkingSetSize(void *h, intptr_t en_az, intptr_t en_cok) { malloc_trim(0); return 1; }

static long oku_sayi(const char *klasor, const char *ad, char *metin, size_t boy)
{
    char yol[512];
    snprintf(yol, sizeof yol, "%s/%s", klasor, ad);
    FILE *f = fopen(yol, "r");
    if (!f) return -1;
    if (!fgets(metin, (int)boy, f)) metin[0] = 0;
    fclose(f);
    metin[strcspn(metin, "\n")] = 0;
    return strtol(metin, NULL, 10);
}

/* This machine's caches from /sys, as 64-bit SYSTEM_LOGICAL_PROCESSOR_INFORMATION entries of
   32 bytes: mask (8), Relationship (4, RelationCache = 2), pad (4), then the cache descriptor:
   Level (1), Associativity (1), LineSize (2), Size (4), Type (4). Each shared cache is listed
   once, by the first CPU that shares it. */
BOOL GetLogicalProcessorInformation(uint8_t *tampon, uint32_t *boy)
{
    uint8_t kayitlar[256 * 32];
    uint32_t n = 0;
    glob_t g;
    if (glob("/sys/devices/system/cpu/cpu[0-9]*/cache/index[0-9]*", 0, NULL, &g) == 0)
    {
        for (size_t i = 0; i < g.gl_pathc && n + 32 <= sizeof kayitlar; i++)
        {
            char metin[256], tur[32];
            int cpu = atoi(strstr(g.gl_pathv[i], "/cpu/cpu") + 8);
            if (oku_sayi(g.gl_pathv[i], "shared_cpu_list", metin, sizeof metin) != cpu) continue;
            uint64_t maske = 0;
            for (char *p = metin; *p;)
            {
                long bas = strtol(p, &p, 10), son = bas;
                if (*p == '-') son = strtol(p + 1, &p, 10);
                for (long c = bas; c <= son && c < 64; c++) maske |= 1ULL << c;
                if (*p == ',') p++; else if (*p) break;
            }
            long seviye = oku_sayi(g.gl_pathv[i], "level", metin, sizeof metin);
            long kb = oku_sayi(g.gl_pathv[i], "size", metin, sizeof metin);
            long satir = oku_sayi(g.gl_pathv[i], "coherency_line_size", metin, sizeof metin);
            long yol = oku_sayi(g.gl_pathv[i], "ways_of_associativity", metin, sizeof metin);
            oku_sayi(g.gl_pathv[i], "type", tur, sizeof tur);
            uint8_t *k = kayitlar + n;
            memset(k, 0, 32);
            memcpy(k, &maske, 8);
            int32_t iliski = 2, cins = !strcmp(tur, "Unified") ? 0 : !strcmp(tur, "Instruction") ? 1 : 2;
            uint32_t bayt = (uint32_t)(kb * 1024);
            uint16_t satir16 = (uint16_t)(satir > 0 ? satir : 0);
            memcpy(k + 8, &iliski, 4);
            k[16] = (uint8_t)seviye;
            k[17] = (uint8_t)(yol > 0 ? yol : 0);
            memcpy(k + 18, &satir16, 2);
            memcpy(k + 20, &bayt, 4);
            memcpy(k + 24, &cins, 4);
            n += 32;
        }
        globfree(&g);
    }
    if (!tampon || *boy < n) { *boy = n; return 0; }
    memcpy(tampon, kayitlar, n);
    *boy = n;
    return 1;
}

/* user32 */
BOOL IsWindowVisible(intptr_t h) { return h != 0; }
intptr_t SendMessageTimeout(intptr_t h, int32_t msg, intptr_t w, intptr_t l, int32_t bayrak, int32_t sure, intptr_t *sonuc)
{
    *sonuc = 0;
    return 0;
}
intptr_t SendMessage(intptr_t h, int32_t msg, intptr_t w, intptr_t l) { return 0; }
BOOL PostMessage(intptr_t h, int32_t msg, intptr_t w, intptr_t l) { return 1; }
BOOL AllowSetForegroundWindow(int32_t pid) { return 1; }
BOOL ReleaseCapture(void) { return 1; }

/* One id per name, from 0xC000 up, as Windows gives them. */
int32_t RegisterWindowMessageW(const uint16_t *ad)
{
    static uint64_t adlar[256];
    static int sayi;
    uint64_t h = 1469598103934665603ULL;
    for (; ad && *ad; ad++) h = (h ^ *ad) * 1099511628211ULL;
    for (int i = 0; i < sayi; i++)
        if (adlar[i] == h) return 0xC000 + i;
    if (sayi == 256) return 0;
    adlar[sayi] = h;
    return 0xC000 + sayi++;
}

/* shell32 */
void SHChangeNotify(int32_t olay, uint32_t bayrak, const uint16_t *yol, void *bos) {}

/* dwmapi: E_NOTIMPL, as before Windows 11 */
int32_t DwmSetWindowAttribute(intptr_t h, int32_t ozellik, int32_t *deger, int32_t boy) { return (int32_t)0x80004001; }
