/* Stand-in for the Windows shell32.dll folder dialog (SHBrowseForFolder and its helpers), built as
 * libshell32.so beside the exe. The dialog prints its title and takes the folder typed on the next
 * line of standard input, read a byte at a time; an empty line cancels. Strings come as UTF-8. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

struct browse_info {
    void *owner;
    void *root;
    char *display_name;
    char *title;
    unsigned int flags;
    void *callback;
    void *param;
    int image;
};

long SHParseDisplayName(const void *name, void *binding_context, void **pidl, unsigned int attributes_in, unsigned int *attributes_out)
{
    *pidl = NULL;
    *attributes_out = 0;
    return 0;
}

/* Returns the chosen folder's full path as its item list, or NULL when cancelled. */
void *SHBrowseForFolder(struct browse_info *info)
{
    char line[2048];
    size_t length = 0;
    printf("[dialog] %s\n", info->title);
    fflush(stdout);
    while (length < sizeof line - 1 && read(0, &line[length], 1) == 1 && line[length] != '\n')
        length++;
    line[length] = '\0';
    if (length > 0 && line[length - 1] == '\r')
        line[--length] = '\0';
    if (length == 0)
        return NULL;
    char *path = realpath(line, NULL);
    if (!path)
        printf("[dialog] no such folder: %s\n", line);
    return path;
}

int SHGetPathFromIDList(const char *pidl, char *path)
{
    if (!pidl)
        return 0;
    strncpy(path, pidl, 2047);
    return 1;
}
