/* Stand-in for the native MessageFrameWork.dll, which can't be had here: what its C files share.
   Strings are UTF-16 (char16_t); every C# bool is an int. */
#ifndef MFW_STUB_H
#define MFW_STUB_H

#include <stddef.h>
#include <uchar.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct bag bag;

struct item
{
    char16_t *name;
    char16_t *str;      /* the value, when the item is a string */
    bag *child;         /* the value, when the item is a nested bag */
};

struct bag
{
    int refs;
    int size, capacity;
    struct item *items;
};

char16_t *u16dup(const char16_t *s);
int u16eq(const char16_t *a, const char16_t *b);
void bagAddRef(bag *b);
void bagCopyItems(bag *to, bag *from);

EXPORT bag *mfw_bagAlloc(void);
EXPORT void mfw_bagRelease(bag *b);

#endif
