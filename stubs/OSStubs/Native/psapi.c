/* Stand-in for Windows' psapi driver list (EnumDeviceDrivers, GetDeviceDriverBaseName), built as
 * libpsapi.so: the drivers loaded on this simulated machine, the libusb0 driver of the DFU
 * bootloader among them. */
#include <string.h>

static const char *Drivers[] = { "ntoskrnl.exe", "hal.dll", "usbhub.sys", "libusb0.sys" };
#define DRIVER_COUNT (sizeof Drivers / sizeof Drivers[0])
#define FIRST_ADDRESS 0x1000u

int EnumDeviceDrivers(unsigned int *addresses, unsigned int sizeBytes, unsigned int *bytesNeeded)
{
    unsigned int i;
    *bytesNeeded = DRIVER_COUNT * sizeof(unsigned int);
    for (i = 0; addresses != NULL && i < DRIVER_COUNT && i < sizeBytes / sizeof(unsigned int); i++)
        addresses[i] = FIRST_ADDRESS + i;
    return 1;
}

int GetDeviceDriverBaseName(unsigned int address, char *name, int size)
{
    unsigned int index = address - FIRST_ADDRESS;
    if (index >= DRIVER_COUNT || size <= 0)
        return 0;
    strncpy(name, Drivers[index], size - 1);
    name[size - 1] = 0;
    return (int)strlen(name);
}
