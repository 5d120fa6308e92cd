/* Stand-in for the Windows powrprof.dll call that Windows.Power makes (SetSuspendState).
   Built as libpowrprof.so, which Mono loads for DllImport("powrprof.dll") through LD_LIBRARY_PATH.
   Each call appends one line with its name and arguments to the file named by WIN32_STUB_LOG. */
#include <stdio.h>
#include <stdlib.h>

int SetSuspendState(int hibernate, int forceCritical, int disableWakeEvent)
{
    const char *path = getenv("WIN32_STUB_LOG");
    FILE *f = path ? fopen(path, "a") : NULL;
    if (!f)
        return 0;
    fprintf(f, "SetSuspendState(%d, %d, %d)\n", hibernate != 0, forceCritical != 0, disableWakeEvent != 0);
    fclose(f);
    return 1;
}
