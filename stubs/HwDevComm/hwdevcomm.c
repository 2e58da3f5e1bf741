/* Stand-in for the face terminal vendor's HwDevComm.dll and for the four kernel32.dll memory calls
 * that StFace imports, which can't be had under Mono: a thin native library. The Global* calls are
 * plain memory calls. HwDev_Execute sends the command text to the terminal at the ip_address and
 * port_number of its device-info string over TCP, closes its side, reads the reply to the end and
 * hands it back in memory that HwDev_Finish frees. The terminal's state lives in the program that
 * answers there (stubs/StFaceTerminal). Mapped by TorleTor.dll.config's dllmap. */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

void *GlobalAlloc(int flags, int bytes) { return malloc(bytes > 0 ? bytes : 1); }
void *GlobalLock(void *mem) { return mem; }
int GlobalUnlock(void *mem) { return 1; }
void *GlobalFree(void *mem) { free(mem); return NULL; }

/* Copies the value of name="value" in info into out; 0 when it is not there. */
static int field(const char *info, int length, const char *name, char *out, int size)
{
    char key[32];
    snprintf(key, sizeof key, "%s = \"", name);
    const char *start = memmem(info, length, key, strlen(key));
    if (!start) return 0;
    start += strlen(key);
    const char *end = memchr(start, '"', info + length - start);
    if (!end || end - start >= size) return 0;
    memcpy(out, start, end - start);
    out[end - start] = 0;
    return 1;
}

typedef int (*CallBack)(unsigned total, unsigned done);

int HwDev_Execute(const char *devInfo, int devInfoLen, const void *send, int sendLen,
                  char **recv, unsigned *recvLen, CallBack callback)
{
    char ip[64], port[16];
    *recv = NULL;
    *recvLen = 0;
    if (!field(devInfo, devInfoLen, "ip_address", ip, sizeof ip) || !field(devInfo, devInfoLen, "port_number", port, sizeof port))
        return -2;
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(atoi(port)) };
    if (inet_pton(AF_INET, ip, &address.sin_addr) != 1) return -2;
    int s = socket(AF_INET, SOCK_STREAM, 0);
    if (s < 0) return -1;
    if (connect(s, (struct sockaddr *)&address, sizeof address) != 0) { close(s); return -1; }
    for (int sent = 0, n; sent < sendLen; sent += n)
        if ((n = write(s, (const char *)send + sent, sendLen - sent)) <= 0) { close(s); return -3; }
    shutdown(s, SHUT_WR);
    size_t size = 0, capacity = 4096;
    char *reply = malloc(capacity + 1);
    for (ssize_t n; (n = read(s, reply + size, capacity - size)) > 0;)
        if ((size += n) == capacity) reply = realloc(reply, (capacity *= 2) + 1);
    close(s);
    reply[size] = 0;
    *recv = reply;
    *recvLen = (unsigned)size;
    if (callback) callback((unsigned)size, (unsigned)size);
    return 0;
}

int HwDev_Finish(char **recv)
{
    free(*recv);
    *recv = NULL;
    return 0;
}
