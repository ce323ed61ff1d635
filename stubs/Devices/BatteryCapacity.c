/* Stand-in for BatteryCapacity.dll, the battery's remaining capacity: energy_now (in uWh) of the
 * first supply of type Battery under /sys/class/power_supply (or the folder POWER_SUPPLY_PATH
 * names), in mWh; -1 where there is none. Built as libBatteryCapacity.so, the name Mono looks for. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int read_line(const char *dir, const char *name, const char *file, char *out, size_t size)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s/%s", dir, name, file);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    int ok = fgets(out, (int)size, f) != NULL;
    fclose(f);
    out[strcspn(out, "\n")] = 0;
    return ok;
}

int GetBatteryCapacity(void)
{
    const char *root = getenv("POWER_SUPPLY_PATH") ? getenv("POWER_SUPPLY_PATH") : "/sys/class/power_supply";
    DIR *dir = opendir(root);
    struct dirent *entry;
    char value[64];
    int capacity = -1;
    while (dir && capacity < 0 && (entry = readdir(dir)) != NULL)
    {
        if (entry->d_name[0] != '.' && read_line(root, entry->d_name, "type", value, sizeof value) &&
            strcmp(value, "Battery") == 0 && read_line(root, entry->d_name, "energy_now", value, sizeof value))
            capacity = (int)(atoll(value) / 1000);
    }
    if (dir)
        closedir(dir);
    return capacity;
}
