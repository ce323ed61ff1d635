/* Stand-in for user32.dll's foreground window, which does not exist here: the foreground window is
 * the process whose id is written in the file that FOREGROUND_WINDOW names (its handle is its id);
 * none (0) where the variable, the file or the id is missing. Built as libuser32.so, the name Mono
 * looks for. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

intptr_t GetForegroundWindow(void)
{
    const char *file = getenv("FOREGROUND_WINDOW");
    long pid = 0;
    FILE *f = file ? fopen(file, "r") : NULL;
    if (f)
    {
        if (fscanf(f, "%ld", &pid) != 1)
            pid = 0;
        fclose(f);
    }
    return (intptr_t)pid;
}

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process_id)
{
    if (process_id)
        *process_id = (uint32_t)window;
    return (uint32_t)window;
}
