/* Stand-in for the native DFU update library of the first-generation power-meter updater
 * (JDSUOPMUpdate.dll, built here as libJDSUOPMUpdate.so). Each call is handed to the simulated DFU
 * bootloader, which listens on the 127.0.0.1 port named by DFU_STANDIN_PORT, as one line; the
 * bootloader answers with the call's status (0 = success). Without a bootloader the calls fail. */
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static int request(const char *line)
{
    const char *port = getenv("DFU_STANDIN_PORT");
    struct sockaddr_in address;
    char reply[32];
    int fd, length = 0, n;

    if (port == NULL)
        return -1;
    fd = socket(AF_INET, SOCK_STREAM, 0);
    memset(&address, 0, sizeof address);
    address.sin_family = AF_INET;
    address.sin_port = htons((unsigned short)atoi(port));
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (fd < 0 || connect(fd, (struct sockaddr *)&address, sizeof address) != 0
        || write(fd, line, strlen(line)) < 0 || write(fd, "\n", 1) < 0)
    {
        close(fd);
        return -1;
    }
    while (length < (int)sizeof reply - 1 && (n = read(fd, reply + length, 1)) == 1 && reply[length] != '\n')
        length++;
    reply[length] = 0;
    close(fd);
    return length > 0 ? atoi(reply) : -1;
}

int InitializeDFU(void) { return request("INIT"); }
int EraseFlash(void) { return request("ERASE"); }
int RestartDevice(void) { return request("RESTART"); }
int DetachDFU(void) { return request("DETACH"); }

int FlashDevice(const char *fileName)
{
    char line[4096];
    snprintf(line, sizeof line, "FLASH %s", fileName);
    return request(line);
}
