/*
 * Stand-in for the native bridge (ONCoreFoundation27 / ONProxySupport27), which can't be had here.
 * The objects both libraries share: UTF-16 strings and arrays, freed by CFRelease.
 */
#ifndef ONBRIDGE_H
#define ONBRIDGE_H

#include <stdint.h>

typedef uint16_t ONChar;

enum { kONString = 1, kONArray = 2 };

typedef struct { int type; int64_t length; ONChar *chars; } ONString;
typedef struct { int type; int64_t count; void **items; } ONArray;

ONString *ONStringCreate(const ONChar *inChars, int64_t inLength);
int64_t ONStringLength(const ONChar *inChars);
ONArray *ONArrayCreate(void);
void ONArrayAppend(ONArray *inArray, void *inItem);
/* Returns a malloc'ed UTF-8 copy of the string. */
char *ONStringToUTF8(const ONString *inString);

void CFRelease(void *inRef);
int64_t CFArrayGetCount(void *inRef);
void *CFArrayGetValueAtIndex(void *inRef, int64_t inIndex);
int64_t CFStringGetLength(void *inCFStringRef);

#endif
