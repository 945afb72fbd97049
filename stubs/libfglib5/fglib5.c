/* Stand-in for libfglib5, the frame grabber library, with one board (index 0) and a line camera on
 * its ports. Applets: Acq_SingleBaseLineRGB (port 0) and Acq_DualBaseLineRGB (ports 0 and 1); the
 * setting SFC_STUB_FG_APPLETS lists those installed on the board (default both, comma separated).
 * Parameters are kept per port. An acquisition fills the images of the port's DMA buffers with BGR
 * lines of the region set by XOFFSET, YOFFSET, WIDTH and HEIGHT: channel ch (0 = B, 1 = G, 2 = R)
 * of the pixel in column c and line r of port p is (c + 3 r + 85 ch + 40 p) mod 256. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define FG_OK 0
#define FG_INVALID_BOARD_NUMBER -21
#define FG_INVALID_DESIGN_NAME -26
#define FG_INVALID_PORT_NUMBER -61
#define FG_NOT_ENOUGH_MEMORY -2020
#define FG_INVALID_MEMORY -2060
#define FG_INVALID_PARAMETER -2070
#define FG_INVALID_VALUE -2075
#define FG_TIMEOUT_ERR -2120

#define BOARD_TYPE 0x0A51
#define BOARD_SERIAL 0x00C0FFEE
#define SEL_ACT_IMAGE 200

enum { WIDTH, HEIGHT, XOFFSET, YOFFSET, TRIGGERMODE, DIGIO_INPUT, DIGIO_OUTPUT, CPF_FLAG, PARAMS };
static const int param_ids[PARAMS] = { 100, 200, 300, 400, 8100, 14010, 14020, 300200 };

typedef struct Fg_Struct { int ports; uint32_t param[2][PARAMS]; } Fg_Struct;
typedef struct dma_mem { size_t size; int64_t count; int port; int64_t last; unsigned char *data; } dma_mem;

static int last_error;

static int fail(int error) { last_error = error; return error; }

static int check(Fg_Struct *fg, unsigned port)
{
    if (!fg)
        return fail(FG_INVALID_PARAMETER);
    return port < (unsigned)fg->ports ? FG_OK : fail(FG_INVALID_PORT_NUMBER);
}

static const char *describe(int error)
{
    switch (error) {
    case FG_OK: return "no error";
    case FG_INVALID_BOARD_NUMBER: return "invalid board number";
    case FG_INVALID_DESIGN_NAME: return "applet not installed on the board";
    case FG_INVALID_PORT_NUMBER: return "invalid port number";
    case FG_NOT_ENOUGH_MEMORY: return "buffer too small for the image";
    case FG_INVALID_MEMORY: return "invalid memory";
    case FG_INVALID_PARAMETER: return "invalid parameter";
    case FG_INVALID_VALUE: return "invalid value";
    case FG_TIMEOUT_ERR: return "timeout: no image";
    default: return "unknown error";
    }
}

int Fg_InitLibraries(const char *sisoDir) { (void)sisoDir; return FG_OK; }

void Fg_FreeLibraries(void) {}

int Fg_getBoardType(int BoardIndex) { return BoardIndex == 0 ? BOARD_TYPE : fail(FG_INVALID_BOARD_NUMBER); }

/* Whether name is one of the comma separated applets in SFC_STUB_FG_APPLETS (default both). */
static int installed(const char *name)
{
    const char *list = getenv("SFC_STUB_FG_APPLETS");
    size_t len = strlen(name);
    if (!list)
        list = "Acq_SingleBaseLineRGB,Acq_DualBaseLineRGB";
    for (const char *p = list; *p; p++)
        if ((p == list || p[-1] == ',') && strncmp(p, name, len) == 0 && (p[len] == ',' || !p[len]))
            return 1;
    return 0;
}

Fg_Struct *Fg_InitEx(const char *FileName, unsigned BoardIndex, int flags)
{
    static const char *applets[] = { "Acq_SingleBaseLineRGB", "Acq_DualBaseLineRGB" };
    (void)flags;
    if (BoardIndex != 0) {
        fail(FG_INVALID_BOARD_NUMBER);
        return NULL;
    }
    for (int i = 0; i < 2; i++) {
        if (strcmp(applets[i], FileName) == 0 && installed(FileName)) {
            Fg_Struct *fg = calloc(1, sizeof *fg);
            fg->ports = i + 1;
            return fg;
        }
    }
    fail(FG_INVALID_DESIGN_NAME);
    return NULL;
}

int Fg_FreeGrabber(Fg_Struct *Fg) { free(Fg); return FG_OK; }

unsigned Fg_getSerialNumber(Fg_Struct *Fg) { return Fg ? BOARD_SERIAL : 0; }

static int param_index(int id)
{
    for (int i = 0; i < PARAMS; i++)
        if (param_ids[i] == id)
            return i;
    return -1;
}

int Fg_setParameter(Fg_Struct *Fg, int Parameter, const void *Value, unsigned DmaIndex)
{
    int i = param_index(Parameter);
    if (check(Fg, DmaIndex))
        return last_error;
    if (i < 0 || i == DIGIO_INPUT)
        return fail(FG_INVALID_PARAMETER);
    if (!Value)
        return fail(FG_INVALID_VALUE);
    Fg->param[DmaIndex][i] = *(const uint32_t *)Value;
    return FG_OK;
}

int Fg_getParameter(Fg_Struct *Fg, int Parameter, void *Value, unsigned DmaIndex)
{
    int i = param_index(Parameter);
    if (check(Fg, DmaIndex))
        return last_error;
    if (i < 0 || !Value)
        return fail(FG_INVALID_PARAMETER);
    *(uint32_t *)Value = Fg->param[DmaIndex][i];
    return FG_OK;
}

dma_mem *Fg_AllocMemEx(Fg_Struct *Fg, size_t Size, int64_t BufCnt)
{
    dma_mem *mem = Fg && Size && BufCnt > 0 ? calloc(1, sizeof *mem) : NULL;
    if (mem && !(mem->data = calloc(BufCnt, Size))) {
        free(mem);
        mem = NULL;
    }
    if (!mem) {
        fail(FG_NOT_ENOUGH_MEMORY);
        return NULL;
    }
    mem->size = Size;
    mem->count = BufCnt;
    mem->port = -1;
    return mem;
}

int Fg_FreeMemEx(Fg_Struct *Fg, dma_mem *mem)
{
    if (!Fg || !mem)
        return fail(FG_INVALID_MEMORY);
    free(mem->data);
    free(mem);
    return FG_OK;
}

/* Delivers PicCount images of the port's region; image n lands in buffer (n - 1) mod count. */
int Fg_AcquireEx(Fg_Struct *Fg, unsigned DmaIndex, int64_t PicCount, int nFlag, dma_mem *memHandle)
{
    (void)nFlag;
    if (check(Fg, DmaIndex))
        return last_error;
    if (!memHandle)
        return fail(FG_INVALID_MEMORY);
    if (PicCount < 1)
        return fail(FG_INVALID_VALUE);
    uint32_t *p = Fg->param[DmaIndex];
    size_t width = p[WIDTH], height = p[HEIGHT];
    if (width * height * 3 > memHandle->size)
        return fail(FG_NOT_ENOUGH_MEMORY);
    for (int64_t n = PicCount > memHandle->count ? PicCount - memHandle->count + 1 : 1; n <= PicCount; n++) {
        unsigned char *image = memHandle->data + (size_t)((n - 1) % memHandle->count) * memHandle->size;
        for (size_t y = 0; y < height; y++)
            for (size_t x = 0; x < width; x++)
                for (int ch = 0; ch < 3; ch++)
                    *image++ = (unsigned char)(p[XOFFSET] + x + 3 * (p[YOFFSET] + y) + 85 * ch + 40 * DmaIndex);
    }
    memHandle->port = (int)DmaIndex;
    memHandle->last = PicCount;
    return FG_OK;
}

int Fg_stopAcquireEx(Fg_Struct *Fg, unsigned DmaIndex, dma_mem *memHandle, int nFlag)
{
    (void)nFlag;
    if (check(Fg, DmaIndex))
        return last_error;
    return memHandle ? FG_OK : fail(FG_INVALID_MEMORY);
}

/* SEL_ACT_IMAGE: the number of the last image delivered; waits Timeout seconds if there is none. */
int64_t Fg_getImageEx(Fg_Struct *Fg, int Param, int64_t PicNr, unsigned DmaIndex, unsigned Timeout, dma_mem *pMem)
{
    (void)PicNr;
    if (check(Fg, DmaIndex))
        return last_error;
    if (Param != SEL_ACT_IMAGE || !pMem)
        return fail(FG_INVALID_PARAMETER);
    if (pMem->port == (int)DmaIndex && pMem->last > 0)
        return pMem->last;
    sleep(Timeout);
    return fail(FG_TIMEOUT_ERR);
}

void *Fg_getImagePtrEx(Fg_Struct *Fg, int64_t PicNr, unsigned DmaIndex, dma_mem *pMem)
{
    if (check(Fg, DmaIndex) || !pMem || pMem->port != (int)DmaIndex || PicNr < 1 || PicNr > pMem->last || pMem->last - PicNr >= pMem->count)
        return NULL;
    return pMem->data + (size_t)((PicNr - 1) % pMem->count) * pMem->size;
}

int Fg_getLastErrorNumber(Fg_Struct *Fg) { (void)Fg; return last_error; }

const char *Fg_getLastErrorDescription(Fg_Struct *Fg) { (void)Fg; return describe(last_error); }

const char *getErrorDescription(int ErrorNumber) { return describe(ErrorNumber); }
