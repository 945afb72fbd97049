/* Stand-in for libclsersis, the frame grabber's Camera Link serial library, with the CIS camera
 * on its port 0. The camera echoes every byte it receives and acts on complete commands
 * (1B CMD 00 LEN OP ... FF): OP 05 reads a module status (CMD 73 = module 2, 83 = module 3; the
 * answer is 1 if the module is present, else 0), OP 02 writes LEN-3 bytes (low byte first) to
 * register ADDR of CMD, OP 03 reads LEN-3 bytes back.
 * Settings: SFC_STUB_CIS_MODULES names the modules present (default "23", both: the two-port
 * module); SFC_STUB_CIS_SILENT=1 is a camera that answers nothing. The registers written are kept
 * in $SFC_STUB_STATE/cis-registers (default /tmp/sfc-stubs), one "CMD ADDR VALUE" line each, hex. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define ERR_NO_ERR 0
#define ERR_BUFFER_TOO_SMALL -10001
#define ERR_TIMEOUT -10004
#define ERR_INVALID_INDEX -10005
#define ERR_INVALID_REFERENCE -10006
#define ERR_ERROR_NOT_FOUND -10007
#define ERR_BAUD_RATE_NOT_SUPPORTED -10008

typedef struct { int cmd, addr, size, value; } reg_t;

static int port_open;
static unsigned char in[64], out[256];
static int in_len, out_len;
static reg_t regs[64];
static int reg_count;

static int valid(void *ref) { return ref == &port_open && port_open; }

static void sleep_ms(unsigned ms)
{
    struct timespec t = { ms / 1000, (long)(ms % 1000) * 1000000 };
    nanosleep(&t, NULL);
}

static void answer(int byte) { if (out_len < (int)sizeof out) out[out_len++] = (unsigned char)byte; }

static reg_t *find_reg(int cmd, int addr, int add)
{
    for (int i = 0; i < reg_count; i++)
        if (regs[i].cmd == cmd && regs[i].addr == addr)
            return &regs[i];
    if (!add || reg_count == 64)
        return NULL;
    regs[reg_count] = (reg_t){ cmd, addr, 0, 0 };
    return &regs[reg_count++];
}

static void save_regs(void)
{
    const char *dir = getenv("SFC_STUB_STATE");
    char path[512];
    dir = dir && *dir ? dir : "/tmp/sfc-stubs";
    mkdir(dir, 0777);
    snprintf(path, sizeof path, "%s/cis-registers", dir);
    FILE *f = fopen(path, "w");
    if (!f)
        return;
    for (int i = 0; i < reg_count; i++)
        fprintf(f, "%02X %04X %0*X\n", regs[i].cmd, regs[i].addr, 2 * regs[i].size, regs[i].value);
    fclose(f);
}

/* Acts on one complete command. */
static void execute(const unsigned char *c)
{
    int cmd = c[1], op = c[4], addr = c[5] << 8 | c[6], size = c[3] - 3;
    if (op == 0x05) {
        const char *modules = getenv("SFC_STUB_CIS_MODULES");
        int module = cmd == 0x73 ? '2' : cmd == 0x83 ? '3' : 0;
        answer(module && strchr(modules ? modules : "23", module) ? 1 : 0);
    } else if (op == 0x02) {
        reg_t *r = find_reg(cmd, addr, 1);
        if (!r)
            return;
        r->size = size;
        r->value = size == 1 ? c[7] : c[7] | c[8] << 8;
        save_regs();
    } else {
        reg_t *r = find_reg(cmd, addr, 0);
        for (int i = 0; i < size; i++)
            answer(r ? (r->value >> (8 * i)) & 0xFF : 0);
    }
}

static void receive(unsigned char byte)
{
    if (getenv("SFC_STUB_CIS_SILENT") && atoi(getenv("SFC_STUB_CIS_SILENT")))
        return;
    answer(byte);
    if (in_len == (int)sizeof in)
        in_len = 0;
    in[in_len++] = byte;
    for (;;) {
        while (in_len > 0 && in[0] != 0x1B)
            memmove(in, in + 1, --in_len);
        if (in_len < 5)
            return;
        int op = in[4], size = in[3] - 3;
        int n = op == 0x05 ? 6 : op == 0x03 ? 8 : op == 0x02 && (size == 1 || size == 2) ? 8 + size : 0;
        if (n && in_len < n)
            return;
        if (n && in[n - 1] == 0xFF)
            execute(in);
        else
            n = 1;
        in_len -= n;
        memmove(in, in + n, in_len);
    }
}

int clSerialInit(uint32_t serialIndex, void **serialRefPtr)
{
    if (serialIndex != 0)
        return ERR_INVALID_INDEX;
    port_open = 1;
    in_len = out_len = 0;
    *serialRefPtr = &port_open;
    return ERR_NO_ERR;
}

void clSerialClose(void *serialRef)
{
    if (valid(serialRef))
        port_open = 0;
}

int clSetBaudRate(void *serialRef, uint32_t baudRate)
{
    if (!valid(serialRef))
        return ERR_INVALID_REFERENCE;
    /* one of the flags 9600 (1) .. 921600 (128) */
    return baudRate && baudRate <= 128 && !(baudRate & (baudRate - 1)) ? ERR_NO_ERR : ERR_BAUD_RATE_NOT_SUPPORTED;
}

int clSetParity(void *serialRef, uint32_t parityOn)
{
    (void)parityOn;
    return valid(serialRef) ? ERR_NO_ERR : ERR_INVALID_REFERENCE;
}

int clFlushPort(void *serialRef)
{
    if (!valid(serialRef))
        return ERR_INVALID_REFERENCE;
    in_len = out_len = 0;
    return ERR_NO_ERR;
}

int clSerialWrite(void *serialRef, char *buffer, uint32_t *bufferSize, uint32_t serialTimeout)
{
    (void)serialTimeout;
    if (!valid(serialRef))
        return ERR_INVALID_REFERENCE;
    for (uint32_t i = 0; i < *bufferSize; i++)
        receive((unsigned char)buffer[i]);
    return ERR_NO_ERR;
}

/* Reads numBytes bytes; when fewer are there, waits the timeout and gives ERR_TIMEOUT. */
int clSerialRead(void *serialRef, char *buffer, uint32_t *numBytes, uint32_t serialTimeout)
{
    if (!valid(serialRef))
        return ERR_INVALID_REFERENCE;
    if ((uint32_t)out_len < *numBytes) {
        sleep_ms(serialTimeout);
        *numBytes = 0;
        return ERR_TIMEOUT;
    }
    memcpy(buffer, out, *numBytes);
    out_len -= *numBytes;
    memmove(out, out + *numBytes, out_len);
    return ERR_NO_ERR;
}

/* Gives the text and its size with the terminator; with no or too small a buffer only the size. */
int clGetErrorText(int errorCode, char *errorText, uint32_t *errorTextSize)
{
    static const struct { int code; const char *text; } texts[] = {
        { ERR_NO_ERR, "no error" },
        { ERR_BUFFER_TOO_SMALL, "buffer too small" },
        { ERR_TIMEOUT, "timeout" },
        { ERR_INVALID_INDEX, "invalid serial port index" },
        { ERR_INVALID_REFERENCE, "invalid serial reference" },
        { ERR_ERROR_NOT_FOUND, "error code not found" },
        { ERR_BAUD_RATE_NOT_SUPPORTED, "baud rate not supported" },
    };
    for (size_t i = 0; i < sizeof texts / sizeof texts[0]; i++) {
        if (texts[i].code != errorCode)
            continue;
        uint32_t size = (uint32_t)strlen(texts[i].text) + 1, room = *errorTextSize;
        *errorTextSize = size;
        if (!errorText || room < size)
            return ERR_BUFFER_TOO_SMALL;
        memcpy(errorText, texts[i].text, size);
        return ERR_NO_ERR;
    }
    return ERR_ERROR_NOT_FOUND;
}
