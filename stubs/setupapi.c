/*
 * Stand-in for the four Windows setupapi calls that FindSerialPort (src/FindSerialPort.cs) makes
 * to list the present serial ports and their friendly names. The ports come from the environment
 * variable PELNONOR_PORTS, a list of friendly names separated by ';', for example
 * "USB Serial Port (COM7);Communications Port (COM1)". Built into libsetupapi.so beside the
 * assemblies.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t cbSize;
    unsigned char ClassGuid[16];
    uint32_t DevInst;
    void *Reserved;
} SP_DEVINFO_DATA;

/* A device information set: the friendly names present when it was made. */
typedef struct {
    char **names;
    unsigned count;
} device_set;

void *SetupDiGetClassDevsA(void *classGuid, uint32_t enumerator, void *hwndParent, uint32_t flags)
{
    device_set *set = calloc(1, sizeof(device_set));
    const char *ports = getenv("PELNONOR_PORTS");

    if (ports == NULL || *ports == 0)
        return set;
    char *list = strdup(ports);
    set->names = calloc(strlen(ports) + 1, sizeof(char *));
    for (char *name = strtok(list, ";"); name != NULL; name = strtok(NULL, ";"))
        set->names[set->count++] = strdup(name);
    free(list);
    return set;
}

/* True while the index names a device of the set; fills in its devinfo data. */
int SetupDiEnumDeviceInfo(void *deviceInfoSet, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
    device_set *set = deviceInfoSet;

    if (set == NULL || memberIndex >= set->count)
        return 0;
    data->DevInst = memberIndex;
    return 1;
}

/* Writes the device's friendly name into the buffer as UTF-16LE with a terminating zero. */
int SetupDiGetDeviceRegistryProperty(void *deviceInfoSet, SP_DEVINFO_DATA *data, uint32_t property,
                                     uint32_t *regDataType, unsigned char *buffer,
                                     uint32_t bufferSize, uint32_t *requiredSize)
{
    device_set *set = deviceInfoSet;

    if (set == NULL || data->DevInst >= set->count)
        return 0;
    const char *name = set->names[data->DevInst];
    uint32_t needed = (uint32_t)(strlen(name) + 1) * 2;
    *regDataType = 1; /* REG_SZ */
    *requiredSize = needed;
    if (needed > bufferSize)
        return 0;
    for (size_t i = 0; i <= strlen(name); i++) {
        buffer[2 * i] = (unsigned char)name[i];
        buffer[2 * i + 1] = 0;
    }
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    device_set *set = deviceInfoSet;

    if (set == NULL)
        return 0;
    for (unsigned i = 0; i < set->count; i++)
        free(set->names[i]);
    free(set->names);
    free(set);
    return 1;
}
