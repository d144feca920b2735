/* Stand-in for Windows' print spooler (winspool.Drv), so that PrintService runs on Linux.
 * Only the seven functions PrintService imports. The installed printers are the files in the
 * folder named by ZENLEVO_SPOOL; a job's bytes are appended to its printer's file. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { FILE *file; } Printer;

int OpenPrinterA(const char *name, void **handle, void *defaults)
{
    const char *spool = getenv("ZENLEVO_SPOOL");
    char path[4096];
    FILE *file;
    Printer *printer;
    (void)defaults;
    *handle = NULL;
    if (spool == NULL || name == NULL || *name == '\0' || strchr(name, '/') != NULL)
        return 0;
    snprintf(path, sizeof path, "%s/%s", spool, name);
    file = fopen(path, "r+b");
    if (file == NULL)
        return 0;
    fseek(file, 0, SEEK_END);
    printer = malloc(sizeof *printer);
    printer->file = file;
    *handle = printer;
    return 1;
}

int ClosePrinter(void *handle)
{
    Printer *printer = handle;
    if (printer == NULL)
        return 0;
    fclose(printer->file);
    free(printer);
    return 1;
}

unsigned int StartDocPrinterA(void *handle, unsigned int level, void *docInfo)
{
    (void)docInfo;
    return handle != NULL && level == 1 ? 1 : 0;
}

int EndDocPrinter(void *handle) { return handle != NULL; }
int StartPagePrinter(void *handle) { return handle != NULL; }
int EndPagePrinter(void *handle) { return handle != NULL; }

int WritePrinter(void *handle, const void *bytes, unsigned int count, unsigned int *written)
{
    Printer *printer = handle;
    *written = 0;
    if (printer == NULL)
        return 0;
    *written = (unsigned int)fwrite(bytes, 1, count, printer->file);
    return fflush(printer->file) == 0 && *written == count;
}
