/*
 * Stand-in for the native ONCoreFoundation27 library, which can't be had here: UTF-16 strings and
 * arrays, their accessors, and CFRelease, which frees what it is given.
 */
#include "ONBridge.h"
#include <stdlib.h>
#include <string.h>

ONString *ONStringCreate(const ONChar *inChars, int64_t inLength)
{
    ONString *str = calloc(1, sizeof(ONString));
    str->type = kONString;
    str->length = inLength;
    str->chars = malloc((inLength + 1) * sizeof(ONChar));
    memcpy(str->chars, inChars, inLength * sizeof(ONChar));
    str->chars[inLength] = 0;
    return str;
}

int64_t ONStringLength(const ONChar *inChars)
{
    int64_t n = 0;
    while (inChars[n] != 0)
        n++;
    return n;
}

ONArray *ONArrayCreate(void)
{
    ONArray *array = calloc(1, sizeof(ONArray));
    array->type = kONArray;
    return array;
}

void ONArrayAppend(ONArray *inArray, void *inItem)
{
    inArray->items = realloc(inArray->items, (inArray->count + 1) * sizeof(void *));
    inArray->items[inArray->count++] = inItem;
}

char *ONStringToUTF8(const ONString *inString)
{
    char *out = malloc(inString->length * 3 + 1), *p = out;
    for (int64_t i = 0; i < inString->length; i++) {
        uint32_t c = inString->chars[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < inString->length) {
            c = 0x10000 + ((c - 0xD800) << 10) + (inString->chars[++i] - 0xDC00);
        }
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

void CFRelease(void *inRef)
{
    if (inRef == NULL)
        return;
    if (*(int *)inRef == kONString) {
        free(((ONString *)inRef)->chars);
    } else if (*(int *)inRef == kONArray) {
        ONArray *array = inRef;
        for (int64_t i = 0; i < array->count; i++)
            CFRelease(array->items[i]);
        free(array->items);
    }
    free(inRef);
}

int64_t CFArrayGetCount(void *inRef)
{
    return inRef == NULL ? 0 : ((ONArray *)inRef)->count;
}

void *CFArrayGetValueAtIndex(void *inRef, int64_t inIndex)
{
    if (inRef == NULL || inIndex < 0 || inIndex >= ((ONArray *)inRef)->count)
        return NULL;
    return ((ONArray *)inRef)->items[inIndex];
}

int64_t CFStringGetLength(void *inCFStringRef)
{
    return inCFStringRef == NULL ? 0 : ((ONString *)inCFStringRef)->length;
}
