/* Stand-in for the libsecret-backed credential storage library that LibSecretWrapper binds: a
 * file keyring. Each entry is one file, readable by the owner only, in
 * $XDG_DATA_HOME (else $HOME/.local/share)/keyrings/<keyring name>/, named by the hex of its
 * kind, type and id. Strings returned are malloc'd; the caller frees them. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static char keyring_dir[4096];

static int make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++) {
        if (*p == '/') {
            *p = '\0';
            mkdir(path, 0700);
            *p = '/';
        }
    }
    return mkdir(path, 0700) == 0 || access(path, W_OK) == 0;
}

static int entry_path(char *out, size_t size, const char *kind, const char *type, const char *id)
{
    if (!keyring_dir[0] || !id)
        return 0;
    int n = snprintf(out, size, "%s/", keyring_dir);
    const char *parts[] = {kind, "\n", type ? type : "", "\n", id};
    for (int i = 0; i < 5; i++)
        for (const unsigned char *c = (const unsigned char *) parts[i]; *c && n + 3 < (int) size; c++)
            n += snprintf(out + n, size - n, "%02x", *c);
    return 1;
}

static int write_entry(const char *kind, const char *type, const char *id, const char *value)
{
    char path[8192];
    if (!entry_path(path, sizeof path, kind, type, id))
        return 0;
    if (!value)
        return unlink(path) == 0;
    FILE *f = fopen(path, "w");
    if (!f)
        return 0;
    fchmod(fileno(f), 0600);
    int ok = fputs(value, f) >= 0;
    return fclose(f) == 0 && ok;
}

static char *read_entry(const char *kind, const char *type, const char *id)
{
    char path[8192];
    if (!entry_path(path, sizeof path, kind, type, id))
        return NULL;
    FILE *f = fopen(path, "r");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    rewind(f);
    char *value = malloc(length + 1);
    size_t got = fread(value, 1, length, f);
    value[got] = '\0';
    fclose(f);
    return value;
}

static int remove_entry(const char *kind, const char *type, const char *id)
{
    char path[8192];
    return entry_path(path, sizeof path, kind, type, id) && unlink(path) == 0;
}

int credential_storage_init(const char *application_name, const char *keyring_name)
{
    (void) application_name; /* a label shown by keyring managers; a file keyring has none */
    const char *data = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME");
    if (data && *data)
        snprintf(keyring_dir, sizeof keyring_dir, "%s/keyrings/%s", data, keyring_name);
    else if (home && *home)
        snprintf(keyring_dir, sizeof keyring_dir, "%s/.local/share/keyrings/%s", home, keyring_name);
    else
        return 0;
    return make_dirs(keyring_dir);
}

int credential_storage_store_password(const char *id, const char *password)
{
    return write_entry("password", NULL, id, password);
}

char *credential_storage_get_password(const char *id)
{
    return read_entry("password", NULL, id);
}

int credential_storage_remove_password(const char *id)
{
    return remove_entry("password", NULL, id);
}

int credential_storage_store_certificate(const char *alias, const char *id, const char *type, const char *certificate)
{
    (void) alias; /* a label shown by keyring managers; a file keyring has none */
    return write_entry("certificate", type, id, certificate);
}

char *credential_storage_get_certificate(const char *id, const char *type)
{
    return read_entry("certificate", type, id);
}

int credential_storage_remove_certificate(const char *id, const char *type)
{
    return remove_entry("certificate", type, id);
}
