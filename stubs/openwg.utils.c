/* Stand-in for openwg.utils: clients are the folders with version.xml in OPENWG_CLIENTS (':' between, read on each
   rescan; added ones join it). Also kernel32's loader calls, which App.config sends here. */
#include <dlfcn.h>
#include <fnmatch.h>
#include <glob.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
typedef unsigned short wchar;
static struct { char path[4096], version[64], realm[16], mods[4200], resmods[4200]; } c[64]; static int count;
static void *convert(const char *to, const char *from, char *in, size_t n, void *out, size_t size) { char *o = out; iconv_t c = iconv_open(to, from); iconv(c, &in, &n, &o, &size); iconv_close(c); return out; }
static char *narrow(const wchar *s, char *d) { size_t n = 0; while (s[n++]); return convert("UTF-8", "UTF-16LE", (char *)s, 2 * n, d, 4096); }
static void widen(wchar *d, int size, const char *text) { d[size - 1] = 0; convert("UTF-16LE", "UTF-8", (char *)text, strlen(text) + 1, d, 2 * size - 2); }
static int load(const char *folder) {
    char xml[65536], *p = c[count].path; FILE *f;
    if (count == 64 || !realpath(folder, p) || !(f = fopen(strcat(strcpy(xml, p), "/version.xml"), "r"))) return -1;
    xml[fread(xml, 1, sizeof xml - 1, f)] = 0; fclose(f);
    if (!(p = strstr(xml, "<version>")) || sscanf(p + 9 + strcspn(p + 9, "0123456789"), "%63[0-9.]", c[count].version) != 1) return -1;
    c[count].realm[0] = 0; if ((p = strstr(xml, "<realm>"))) sscanf(p + 7, " %15[^< ]", c[count].realm);
    sprintf(c[count].mods, "%s/mods/%s", c[count].path, c[count].version); sprintf(c[count].resmods, "%s/res_mods/%s", c[count].path, c[count].version);
    return count++;
}
int WOT_LauncherSetDefault(int filter, int priority) { return 0; }
int WOT_LauncherRescan(void) { char list[65536]; snprintf(list, sizeof list, "%s", getenv("OPENWG_CLIENTS") ?: ""); count = 0; for (char *p = strtok(list, ":"); p; p = strtok(NULL, ":")) load(p); return count; }
int WOT_GetClientsCount(void) { return count; }
int WOT_GetClientVendor(int i) { return strcmp(c[i].realm, "RU") ? 1 : 2; }
int WOT_GetClientLauncherFlavour(int i) { return WOT_GetClientVendor(i); }
#define TEXT(name, field) void name(wchar *b, int size, int i) { widen(b, size, c[i].field); }
TEXT(WOT_GetClientPathW, path) TEXT(WOT_GetClientVersionW, version) TEXT(WOT_GetClientRealmW, realm) TEXT(WOT_GetClientPathModsW, mods) TEXT(WOT_GetClientPathResmodsW, resmods)
int WOT_AddClientW(const wchar *path) { char p[4096], list[70000]; int i = load(narrow(path, p)); if (i >= 0) { snprintf(list, sizeof list, "%s:%s", getenv("OPENWG_CLIENTS") ?: "", p); setenv("OPENWG_CLIENTS", list, 1); } return i; }
int WOT_ClientIsVersionMatch(int i, const wchar *pattern) { char p[4096]; return !fnmatch(narrow(pattern, p), c[i].version, 0); }
int WOT_ClientIsStarted(int i) {
    glob_t g; char exe[4096]; size_t n = strlen(c[i].path); ssize_t k; int started = 0; glob("/proc/[0-9]*/exe", 0, NULL, &g);
    for (size_t j = 0; j < g.gl_pathc && !started; j++) if ((k = readlink(g.gl_pathv[j], exe, sizeof exe - 1)) > 0) { exe[k] = 0; started = !strncmp(exe, c[i].path, n) && exe[n] == '/'; }
    globfree(&g); return started;
}
void *LoadLibraryEx(const wchar *file, void *unused, unsigned flags) { char p[4096]; return dlopen(narrow(file, p), RTLD_NOW); }
void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
int FreeLibrary(void *module) { return !dlclose(module); }
