/* Stand-in for mpr.dll (Windows): a connected network drive is remembered in
   $XDG_CONFIG_HOME/mpr-drives (else ~/.config/mpr-drives), one record per drive letter, so
   WNetGetConnection finds it again, also after a restart. With CONNECT_UPDATE_PROFILE the drive is
   also written where Windows keeps it, HKCU\Network\<letter> with RemotePath, here in Mono's registry
   (~/.mono/registry/CurrentUser/network/<letter>/values.xml). Strings are UTF-16 (CharSet.Unicode). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_BAD_NET_NAME 67
#define ERROR_MORE_DATA 234
#define ERROR_BAD_DEVICE 1200
#define ERROR_NOT_CONNECTED 2250
#define REMOTE_MAX 512
#define CONNECT_UPDATE_PROFILE 0x1

typedef struct
{
    uint32_t Scope, Type, DisplayType, Usage;
    uint16_t *LocalName, *RemoteName, *Comment, *Provider;
} NetResource;

typedef struct
{
    uint16_t letter;
    uint16_t remote[REMOTE_MAX];
} Drive;

static FILE *store(const char *mode)
{
    char path[1024];
    const char *config = getenv("XDG_CONFIG_HOME");
    if (config && *config)
        snprintf(path, sizeof path, "%s/mpr-drives", config);
    else
        snprintf(path, sizeof path, "%s/.config/mpr-drives", getenv("HOME"));
    return fopen(path, mode);
}

/* "W:" gives 'W'; anything else is not a drive name. */
static uint16_t letter_of(const uint16_t *name)
{
    if (!name || name[0] >= 128 || name[1] != ':' || name[2] != 0) return 0;
    uint16_t c = name[0] & ~0x20;
    return c >= 'A' && c <= 'Z' ? c : 0;
}

static size_t length_of(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static int find(uint16_t letter, Drive *drive)
{
    FILE *file = store("rb");
    int found = 0;
    if (!file) return 0;
    while (!found && fread(drive, sizeof *drive, 1, file) == 1)
        found = drive->letter == letter;
    fclose(file);
    return found;
}

/* The registry key of the drive as Mono reads it: each folder on the way created, the value as XML. */
static void remember_in_profile(uint16_t letter, const uint16_t *remote)
{
    char path[1024];
    int n = snprintf(path, sizeof path, "%s/.mono/registry/CurrentUser/network/%c/values.xml", getenv("HOME"), letter | 0x20);
    if (n <= 0 || n >= (int)sizeof path) return;
    for (char *slash = strchr(path + 1, '/'); slash; slash = strchr(slash + 1, '/'))
    {
        *slash = 0;
        mkdir(path, 0700);
        *slash = '/';
    }
    FILE *file = fopen(path, "w");
    if (!file) return;
    fputs("<values>\n<value name=\"RemotePath\"\ntype=\"string\">", file);
    for (; *remote; remote++)
    {
        uint16_t c = *remote;
        if (c == '&') fputs("&amp;", file);
        else if (c == '<') fputs("&lt;", file);
        else if (c == '>') fputs("&gt;", file);
        else if (c < 0x80) fputc(c, file);
        else if (c < 0x800) fprintf(file, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else fprintf(file, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    fputs("</value>\n</values>\n", file);
    fclose(file);
}

int32_t WNetAddConnection2(NetResource *resource, const uint16_t *password, const uint16_t *user, int32_t flags)
{
    Drive drive = { 0 };
    const uint16_t *remote = resource->RemoteName;
    if (!remote || remote[0] != '\\' || remote[1] != '\\' || length_of(remote) >= REMOTE_MAX)
        return ERROR_BAD_NET_NAME;
    if (!resource->LocalName || !resource->LocalName[0])
        return 0;                                   /* Verbindung ohne Laufwerksbuchstaben */
    uint16_t letter = letter_of(resource->LocalName);
    if (!letter) return ERROR_BAD_DEVICE;
    if (find(letter, &drive)) return ERROR_ALREADY_ASSIGNED;

    FILE *file = store("ab");
    if (!file) return ERROR_BAD_DEVICE;
    drive.letter = letter;
    memcpy(drive.remote, remote, (length_of(remote) + 1) * sizeof *remote);
    fwrite(&drive, sizeof drive, 1, file);
    fclose(file);
    if (flags & CONNECT_UPDATE_PROFILE) remember_in_profile(letter, remote);
    return 0;
}

int32_t WNetGetConnection(const uint16_t *localName, uint16_t *remoteName, int32_t *length)
{
    Drive drive;
    uint16_t letter = letter_of(localName);
    if (!letter) return ERROR_BAD_DEVICE;
    if (!find(letter, &drive)) return ERROR_NOT_CONNECTED;
    int32_t need = (int32_t)length_of(drive.remote) + 1;
    if (*length < need)
    {
        *length = need;
        return ERROR_MORE_DATA;
    }
    memcpy(remoteName, drive.remote, need * sizeof *remoteName);
    return 0;
}
