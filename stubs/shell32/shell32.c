/* Stand-in for Windows' shell32 Recycle Bin calls on Mono (libshell32.so, which Mono loads for
 * "shell32.dll"): SHQueryRecycleBin counts the files and bytes in the freedesktop trash
 * ($XDG_DATA_HOME/Trash, else ~/.local/share/Trash) and SHEmptyRecycleBin empties it. The root
 * path is ignored: there is one trash, as Windows has one bin across drives for a null root. */
#define _XOPEN_SOURCE 700
#include <ftw.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <dirent.h>
#include <string.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)

/* The 64-bit shell's layout: natural alignment, so 4 bytes of padding follow cbSize (24 bytes). */
typedef struct { uint32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;

static int64_t total_bytes;
static int failures;

static void trash_dir(char *out, size_t size, const char *sub)
{
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(out, size, "%s/Trash/%s", data, sub);
    else snprintf(out, size, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", sub);
}

static int add_size(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)path; (void)ftw;
    if (type == FTW_F) total_bytes += st->st_size;
    return 0;
}

static int remove_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    (void)st; (void)type;
    if (ftw->level > 0 && remove(path) != 0) failures++;
    return 0;
}

/* Top-level entries of a folder: each deleted file or folder is one item, as in the bin. */
static int64_t count_entries(const char *dir)
{
    DIR *d = opendir(dir);
    int64_t n = 0;
    struct dirent *e;
    if (!d) return 0;
    while ((e = readdir(d)))
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) n++;
    closedir(d);
    return n;
}

int32_t SHQueryRecycleBin(const uint16_t *root, SHQUERYRBINFO *info)
{
    char files[PATH_MAX];
    (void)root;
    if (!info || info->cbSize != sizeof(SHQUERYRBINFO)) return E_INVALIDARG;
    trash_dir(files, sizeof files, "files");
    total_bytes = 0;
    nftw(files, add_size, 16, FTW_PHYS);
    info->i64Size = total_bytes;
    info->i64NumItems = count_entries(files);
    return S_OK;
}

int32_t SHEmptyRecycleBin(void *hwnd, const uint16_t *root, uint32_t flags)
{
    char dir[PATH_MAX];
    (void)hwnd; (void)root; (void)flags;
    failures = 0;
    /* Depth first, so folders are empty by the time they are removed; the folders themselves stay. */
    trash_dir(dir, sizeof dir, "files");
    nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    trash_dir(dir, sizeof dir, "info");
    nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    return failures ? E_FAIL : S_OK;
}
