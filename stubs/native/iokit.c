/* Stand-in for the IOKit calls the macOS client makes to read the IOPlatformUUID. The platform
 * expert device is the one service there is; its IOPlatformUUID is /etc/machine-id written as an
 * upper-case UUID. Strings are plain C strings, the handles of the NSString stand-in. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define PLATFORM_EXPERT 1u

void *IOServiceMatching(const char *name)
{
    return name ? strdup(name) : NULL;
}

unsigned int IOServiceGetMatchingService(unsigned int master_port, void *matching)
{
    (void) master_port;
    unsigned int service = matching && strcmp(matching, "IOPlatformExpertDevice") == 0 ? PLATFORM_EXPERT : 0;
    free(matching); /* the matching dictionary is consumed */
    return service;
}

char *IORegistryEntryCreateCFProperty(unsigned int entry, const char *key, void *allocator, unsigned int options)
{
    (void) allocator;
    (void) options;
    char id[64] = {0};
    if (entry != PLATFORM_EXPERT || !key || strcmp(key, "IOPlatformUUID") != 0)
        return NULL;
    FILE *f = fopen("/etc/machine-id", "r");
    if (!f)
        return NULL;
    int ok = fscanf(f, "%32s", id) == 1 && strlen(id) == 32;
    fclose(f);
    if (!ok)
        return NULL;
    char *uuid = malloc(37);
    for (int i = 0, o = 0; i < 32; i++) {
        if (i == 8 || i == 12 || i == 16 || i == 20)
            uuid[o++] = '-';
        uuid[o++] = (char) toupper((unsigned char) id[i]);
        uuid[o] = '\0';
    }
    return uuid;
}

int IOObjectRelease(unsigned int object)
{
    (void) object;
    return 0;
}
