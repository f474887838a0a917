/* Stand-in for the native MessageFrameWork.dll, which can't be had here: the property bag entries
   that src/native/NativeBag.cs declares and the C# code calls, with mfw_free and mfw_sysmsg_ext.
   A bag is an ordered list of named items, each a string or a child bag, reference counted. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "mfw_stub.h"

static size_t u16len(const char16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

char16_t *u16dup(const char16_t *s)
{
    if (!s)
        return NULL;
    size_t bytes = (u16len(s) + 1) * sizeof(char16_t);
    return memcpy(malloc(bytes), s, bytes);
}

int u16eq(const char16_t *a, const char16_t *b)
{
    while (*a && *a == *b)
        a++, b++;
    return *a == *b;
}

/* Names compare ignoring case, as PropertyBag's string.Compare(a, b, true) does. */
static int sameName(const char16_t *a, const char16_t *b)
{
    for (;; a++, b++)
    {
        char16_t x = (*a >= 'A' && *a <= 'Z') ? *a + 32 : *a;
        char16_t y = (*b >= 'A' && *b <= 'Z') ? *b + 32 : *b;
        if (x != y)
            return 0;
        if (!x)
            return 1;
    }
}

/* A growing UTF-16 text. */
typedef struct text
{
    char16_t *s;
    size_t n;
} text;

static void append(text *t, const char16_t *s)
{
    size_t k = s ? u16len(s) : 0;
    t->s = realloc(t->s, (t->n + k + 1) * sizeof(char16_t));
    for (size_t i = 0; i < k; i++)
        t->s[t->n++] = s[i];
    t->s[t->n] = 0;
}

static void appendAscii(text *t, const char *s)
{
    t->s = realloc(t->s, (t->n + strlen(s) + 1) * sizeof(char16_t));
    while (*s)
        t->s[t->n++] = (unsigned char)*s++;
    t->s[t->n] = 0;
}

static char16_t *ascii(const char *s)
{
    text t = { NULL, 0 };
    appendAscii(&t, s);
    return t.s;
}

EXPORT bag *mfw_bagAlloc(void)
{
    bag *b = calloc(1, sizeof *b);
    b->refs = 1;
    return b;
}

void bagAddRef(bag *b)
{
    __atomic_add_fetch(&b->refs, 1, __ATOMIC_SEQ_CST);
}

EXPORT void mfw_bagRelease(bag *b)
{
    if (__atomic_sub_fetch(&b->refs, 1, __ATOMIC_SEQ_CST) != 0)
        return;
    for (int i = 0; i < b->size; i++)
    {
        free(b->items[i].name);
        free(b->items[i].str);
        if (b->items[i].child)
            mfw_bagRelease(b->items[i].child);
    }
    free(b->items);
    free(b);
}

static void addItem(bag *b, const char16_t *name, char16_t *str, bag *child)
{
    if (b->size == b->capacity)
    {
        b->capacity = b->capacity ? 2 * b->capacity : 8;
        b->items = realloc(b->items, b->capacity * sizeof *b->items);
    }
    b->items[b->size++] = (struct item){ u16dup(name), str, child };
}

EXPORT void mfw_bagAdd(bag *b, const char16_t *name, const char16_t *value)
{
    addItem(b, name, u16dup(value), NULL);
}

EXPORT void mfw_bagAddBag(bag *b, const char16_t *name, bag *child)
{
    bagAddRef(child);
    addItem(b, name, NULL, child);
}

/* Appends from's items to to, child bags shared by reference. */
void bagCopyItems(bag *to, bag *from)
{
    for (int i = 0; i < from->size; i++)
    {
        if (from->items[i].child)
            mfw_bagAddBag(to, from->items[i].name, from->items[i].child);
        else
            mfw_bagAdd(to, from->items[i].name, from->items[i].str);
    }
}

EXPORT int mfw_bagSize(bag *b)
{
    return b->size;
}

EXPORT const char16_t *mfw_bagGetName(bag *b, int index)
{
    return (index >= 0 && index < b->size) ? b->items[index].name : NULL;
}

EXPORT int mfw_bagIsBagIndex(bag *b, int index)
{
    return index >= 0 && index < b->size && b->items[index].child != NULL;
}

EXPORT char16_t *mfw_bagGetIndexDUP(bag *b, int index)
{
    return (index >= 0 && index < b->size) ? u16dup(b->items[index].str) : NULL;
}

EXPORT bag *mfw_bagGetBagIndex(bag *b, int index)
{
    if (!mfw_bagIsBagIndex(b, index))
        return NULL;
    bagAddRef(b->items[index].child);
    return b->items[index].child;
}

static void flattenInto(text *t, bag *b)
{
    for (int i = 0; i < b->size; i++)
    {
        if (i)
            appendAscii(t, ";");
        append(t, b->items[i].name);
        appendAscii(t, "=");
        if (b->items[i].child)
        {
            appendAscii(t, "{");
            flattenInto(t, b->items[i].child);
            appendAscii(t, "}");
        }
        else
            append(t, b->items[i].str);
    }
}

EXPORT char16_t *mfw_bagFlatten(bag *b)
{
    text t = { NULL, 0 };
    appendAscii(&t, "");
    flattenInto(&t, b);
    return t.s;
}

/* As PropertyBag.getNext: the position after the next string item of that name from index on,
   or 0. */
EXPORT int mfw_bagGetNext(bag *b, const char16_t *name, char16_t **valueRet, int index)
{
    for (int i = index; i < b->size; i++)
    {
        if (sameName(b->items[i].name, name) && !b->items[i].child)
        {
            *valueRet = u16dup(b->items[i].str);
            return i + 1;
        }
    }
    return 0;
}

/* As PropertyBag.get(name): the first item of that name, if it is a string. */
static const char16_t *getString(bag *b, const char16_t *name)
{
    for (int i = 0; i < b->size; i++)
    {
        if (sameName(b->items[i].name, name))
            return b->items[i].str;
    }
    return NULL;
}

/* As PropertyBag.getInt("ErrorCode"), with 0 for text that is not a number. */
static int errorCode(bag *b)
{
    const char16_t *s = getString(b, u"ErrorCode");
    char digits[24];
    size_t n = 0;
    if (!s)
        return 0;
    for (; *s && n + 1 < sizeof digits; s++)
        digits[n++] = (*s < 128) ? (char)*s : '?';
    digits[n] = 0;
    char *end;
    long code = strtol(digits, &end, 10);
    while (*end == ' ')
        end++;
    return *end ? 0 : (int)code;
}

EXPORT char16_t *mfw_bagGetErrorText(bag *b)
{
    const char16_t *errorText = getString(b, u"ErrorText");
    int code = errorCode(b);
    char buffer[40];
    if ((errorText && *errorText) || code == 0)
        return u16dup(errorText);
    snprintf(buffer, sizeof buffer, "ErrorCode = %d", code);
    return ascii(buffer);
}

EXPORT char16_t *mfw_bagFormatError(bag *b)
{
    const char16_t *errorText = getString(b, u"ErrorText");
    int code = errorCode(b);
    char buffer[40];
    text t = { NULL, 0 };
    if (code == 0)
        return (errorText && *errorText) ? u16dup(errorText) : ascii("Unspecified error");
    append(&t, errorText);
    if (errorText && *errorText)
        appendAscii(&t, " - ");
    snprintf(buffer, sizeof buffer, " (ErrorCode = %d)", code);
    appendAscii(&t, buffer);
    return t.s;
}

EXPORT void mfw_free(void *data)
{
    free(data);
}

/* Writes "Level: text" to stderr as one line of UTF-8. */
EXPORT void mfw_sysmsg_ext(int level, const char16_t *message)
{
    static const char *levels[] = { "Trace", "Debug", "Info", "Warn", "Error", "Fatal" };
    size_t k = message ? u16len(message) : 0, n = 0;
    unsigned char *out = malloc(3 * k + 1);
    for (size_t i = 0; i < k; i++)
    {
        unsigned long c = message[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < k && message[i + 1] >= 0xDC00 && message[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (message[++i] - 0xDC00);
        if (c < 0x80)
            out[n++] = c;
        else if (c < 0x800)
            out[n++] = 0xC0 | c >> 6;
        else if (c < 0x10000)
            out[n++] = 0xE0 | c >> 12;
        else
            out[n++] = 0xF0 | c >> 18;
        if (c >= 0x10000)
            out[n++] = 0x80 | ((c >> 12) & 0x3F);
        if (c >= 0x800)
            out[n++] = 0x80 | ((c >> 6) & 0x3F);
        if (c >= 0x80)
            out[n++] = 0x80 | (c & 0x3F);
    }
    out[n] = 0;
    fprintf(stderr, "%s: %s\n", levels[level], (char *)out);
    free(out);
}
