/* Stand-in for the Windows user32.dll calls that Windows.Power makes (LockWorkStation, SendMessage).
   Built as libuser32.so, which Mono loads for DllImport("user32.dll") through LD_LIBRARY_PATH.
   Each call appends one line with its name and arguments to the file named by WIN32_STUB_LOG. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

static void log_line(const char *line)
{
    const char *path = getenv("WIN32_STUB_LOG");
    FILE *f = path ? fopen(path, "a") : NULL;
    if (!f)
        return;
    fprintf(f, "%s\n", line);
    fclose(f);
}

int LockWorkStation(void)
{
    log_line("LockWorkStation()");
    return 1;
}

/* Power's DllImport has the default (ANSI) CharSet, so like Windows' loader Mono finds it as SendMessageA. */
intptr_t SendMessageA(intptr_t hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
    char line[128];
    snprintf(line, sizeof line, "SendMessage(0x%lX, 0x%04X, 0x%lX, %ld)", (long)hWnd, msg, (long)wParam, (long)lParam);
    log_line(line);
    return 0;
}
