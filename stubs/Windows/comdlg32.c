/*
 * A plain stand-in for the file dialogs of Windows' comdlg32.dll, which do not exist on these
 * machines. The dialog's user is the environment variable FILE_DIALOG_PATH: the UTF-8 path that
 * the user picks, where unset or empty means that the user pressed Cancel.
 */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define FNERR_INVALIDFILENAME 0x3002
#define FNERR_BUFFERTOOSMALL 0x3003

/* Mirrors OpenFileName in src/PartySharing.cs field for field, so both share one layout. */
typedef struct OpenFileName
{
    int32_t structSize;
    void *owner;
    void *instance;
    uint16_t *filter;
    uint16_t *customFilter;
    int32_t maxCustFilter;
    int32_t filterIndex;
    uint16_t *file;
    int32_t maxFile;
    uint16_t *fileTitle;
    int32_t maxFileTitle;
    uint16_t *initialDir;
    uint16_t *title;
    int32_t flags;
    int16_t fileOffset;
    int16_t fileExtension;
    uint16_t *defExt;
    void *custData;
    void *hook;
    uint16_t *templateName;
    void *reservedPtr;
    int32_t reserved;
    int32_t flagsEx;
} OpenFileName;

/* What CommDlgExtendedError reports: the outcome of the last dialog, 0 after a success or Cancel. */
static int32_t lastError;

/* Returns the Win32 BOOL of both dialogs, which only differ in the window that Windows shows. */
static int32_t PickFile(OpenFileName *fileName)
{
    const char *path = getenv("FILE_DIALOG_PATH");
    lastError = 0;
    if (path == NULL || path[0] == '\0')
    {
        return 0;
    }
    /* The terminating null is converted too, and the buffer holds maxFile UTF-16 characters. */
    char *input = (char *)path;
    size_t inputLeft = strlen(path) + 1;
    char *output = (char *)fileName->file;
    size_t outputLeft = (size_t)fileName->maxFile * sizeof(uint16_t);
    iconv_t converter = iconv_open("UTF-16LE", "UTF-8");
    size_t converted = iconv(converter, &input, &inputLeft, &output, &outputLeft);
    int conversionError = errno;
    iconv_close(converter);
    if (converted == (size_t)-1)
    {
        lastError = conversionError == E2BIG ? FNERR_BUFFERTOOSMALL : FNERR_INVALIDFILENAME;
        return 0;
    }
    return 1;
}

int32_t GetOpenFileNameW(OpenFileName *fileName)
{
    return PickFile(fileName);
}

int32_t GetSaveFileNameW(OpenFileName *fileName)
{
    return PickFile(fileName);
}

int32_t CommDlgExtendedError(void)
{
    return lastError;
}
