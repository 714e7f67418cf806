/*
 * Stand-in for the native ONProxySupport27 library and the external editor behind it, which can't
 * be had here. A communicator keeps product, plug-in id, host and batch action; processing writes
 * an edited copy of each listed file beside it, named from the input and the tool (the last part of
 * the plug-in id), and prints one line per file naming host, tool, product and batch action.
 */
#include "ONBridge.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    ONString *product;
    ONString *pluginID;
    ONString *host;
    int batchAction;
    int connected;
    ONArray *results;
} ONCommunicator;

static ONString *copyOrNull(const ONChar *inChars)
{
    return inChars == NULL ? NULL : ONStringCreate(inChars, ONStringLength(inChars));
}

ONCommunicator *ONProxyCommunicatorCreate2(const ONChar *inProductKey, const ONChar *inPluginID, const ONChar *inHost)
{
    if (inProductKey == NULL || inProductKey[0] == 0 || inPluginID == NULL || inPluginID[0] == 0)
        return NULL;
    ONCommunicator *com = calloc(1, sizeof(ONCommunicator));
    com->product = copyOrNull(inProductKey);
    com->pluginID = copyOrNull(inPluginID);
    com->host = copyOrNull(inHost);
    return com;
}

void *ONProxyCommunicatorRelease(ONCommunicator *inObject)
{
    if (inObject != NULL) {
        CFRelease(inObject->product);
        CFRelease(inObject->pluginID);
        CFRelease(inObject->host);
        CFRelease(inObject->results);
        free(inObject);
    }
    return NULL;
}

ONArray *ONProxyCommunicatorCreateFileList(void)
{
    return ONArrayCreate();
}

void ONProxyCommunicatorAddFileToFileList(ONArray *inFileList, const ONChar *inFile)
{
    if (inFileList != NULL && inFile != NULL)
        ONArrayAppend(inFileList, copyOrNull(inFile));
}

ONCommunicator *ONProxyCommunicatorSetBatchAction(ONCommunicator *inCommunicator, int inAction)
{
    if (inCommunicator != NULL)
        inCommunicator->batchAction = inAction;
    return inCommunicator;
}

int ONProxyCommunicatorConnect(ONCommunicator *inCommunicator)
{
    if (inCommunicator == NULL)
        return -1;
    inCommunicator->connected = 1;
    return 0;
}

/* "dir/name.ext" edited with "com.x.resize" becomes "dir/name-resize.ext". */
static ONString *editedName(const ONString *inFile, const ONString *inPluginID)
{
    int64_t dot = inFile->length, toolStart = 0;
    for (int64_t i = inFile->length - 1; i >= 0 && inFile->chars[i] != '/'; i--) {
        if (inFile->chars[i] == '.') {
            dot = i;
            break;
        }
    }
    for (int64_t i = 0; i < inPluginID->length; i++) {
        if (inPluginID->chars[i] == '.')
            toolStart = i + 1;
    }
    int64_t toolLength = inPluginID->length - toolStart;
    int64_t length = inFile->length + 1 + toolLength;
    ONChar *chars = malloc(length * sizeof(ONChar));
    memcpy(chars, inFile->chars, dot * sizeof(ONChar));
    chars[dot] = '-';
    memcpy(chars + dot + 1, inPluginID->chars + toolStart, toolLength * sizeof(ONChar));
    memcpy(chars + dot + 1 + toolLength, inFile->chars + dot, (inFile->length - dot) * sizeof(ONChar));
    ONString *result = ONStringCreate(chars, length);
    free(chars);
    return result;
}

static int copyFile(const char *inFrom, const char *inTo)
{
    FILE *in = fopen(inFrom, "rb");
    if (in == NULL)
        return -1;
    FILE *out = fopen(inTo, "wb");
    if (out == NULL) {
        fclose(in);
        return -1;
    }
    char buf[65536];
    size_t n;
    int status = 0;
    while ((n = fread(buf, 1, sizeof buf, in)) > 0) {
        if (fwrite(buf, 1, n, out) != n)
            status = -1;
    }
    fclose(in);
    if (fclose(out) != 0)
        status = -1;
    return status;
}

int ONProxyCommunicatorProcessImages(ONCommunicator *inCommunicator, ONArray *inFiles)
{
    if (inCommunicator == NULL || !inCommunicator->connected || inFiles == NULL)
        return -1;
    CFRelease(inCommunicator->results);
    inCommunicator->results = ONArrayCreate();

    char *host = inCommunicator->host ? ONStringToUTF8(inCommunicator->host) : strdup("");
    char *tool = ONStringToUTF8(inCommunicator->pluginID);
    char *product = ONStringToUTF8(inCommunicator->product);
    int status = 0;
    for (int64_t i = 0; i < inFiles->count && status == 0; i++) {
        ONString *edited = editedName(inFiles->items[i], inCommunicator->pluginID);
        char *from = ONStringToUTF8(inFiles->items[i]);
        char *to = ONStringToUTF8(edited);
        status = copyFile(from, to);
        if (status == 0) {
            printf("%s: %s edited %s -> %s (product %s, batch action %d)\n",
                   host, tool, from, to, product, inCommunicator->batchAction);
            fflush(stdout);
            ONArrayAppend(inCommunicator->results, edited);
        } else {
            fprintf(stderr, "%s: %s could not edit %s\n", host, tool, from);
            CFRelease(edited);
        }
        free(from);
        free(to);
    }
    free(host);
    free(tool);
    free(product);
    if (status != 0) {
        CFRelease(inCommunicator->results);
        inCommunicator->results = NULL;
    }
    return status;
}

ONArray *ONProxyCommunicatorResultImages(ONCommunicator *inCommunicator)
{
    return inCommunicator == NULL ? NULL : inCommunicator->results;
}

int ONProxyCommunicatorGetCharacters(ONString *inCFStringRef, ONChar *inBuffer, int64_t inBufLen)
{
    if (inCFStringRef == NULL || inBuffer == NULL || inBufLen < 0)
        return -1;
    int64_t n = inBufLen < inCFStringRef->length ? inBufLen : inCFStringRef->length;
    memcpy(inBuffer, inCFStringRef->chars, n * sizeof(ONChar));
    return 0;
}
