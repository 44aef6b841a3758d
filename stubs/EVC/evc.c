/*
 * Stand-in for the camera maker's USB driver EVC.dll: there is no camera and no USB here.
 * It exports the nine functions that EVC_cs.cs declares and plays one camera whose
 * sensor clock advances TIME_STEP us at each EVC_ReadData while streaming, and whose
 * events are a dot on row DOT_Y that moves one pixel to the right a call.
 * Build: gcc -shared -fPIC -o libEVC.dll.so evc.c, or as EVC.dll with a Windows C compiler.
 */
#include <stdint.h>
#include <string.h>

#ifdef _WIN32
#define EVC_API __declspec(dllexport)
#else
#define EVC_API
#endif

#define WIDTH 640
#define DOT_Y 240
#define TIME_STEP 1000

/* EVT 3.0 words */
#define EVT_ADDR_Y 0x0000
#define EVT_ADDR_X 0x2000
#define EVT_TIME_LOW 0x6000
#define EVT_TIME_HIGH 0x8000
#define POLARITY_POS 0x0800

static const uint64_t FOUND_HANDLE = 0x1001;
static const uint64_t WINUSB_HANDLE = 0x2002;

static int opened = 0;
static int streaming = 0;
static uint32_t sensor_time = 0;    /* us, 24 bits go out */
static uint32_t dot_x = 0;

static int is_open(uint64_t handle)
{
    return opened && handle == WINUSB_HANDLE;
}

static void put_utf16(uint16_t *dst, const char *src)
{
    do {
        *dst++ = (uint8_t)*src;
    } while (*src++ != '\0');
}

EVC_API int EVC_UsbOpen(uint64_t *pdFoundHandle, uint64_t *pdWinUSBHandle)
{
    opened = 1;
    streaming = 0;
    *pdFoundHandle = FOUND_HANDLE;
    *pdWinUSBHandle = WINUSB_HANDLE;
    return 1;
}

EVC_API int EVC_UsbClose(uint64_t dFoundHandle, uint64_t dWinUSBHandle)
{
    if (!is_open(dWinUSBHandle) || dFoundHandle != FOUND_HANDLE) return 0;
    opened = 0;
    streaming = 0;
    return 1;
}

EVC_API int EVC_GetDeviceInfo(uint64_t dHandle, uint16_t *pMakerStr, uint16_t *pProductStr)
{
    if (!is_open(dHandle)) return 0;
    put_utf16(pMakerStr, "EVC stand-in");
    put_utf16(pProductStr, "Event camera 640x480");
    return 1;
}

EVC_API int EVC_GetSpeed(uint64_t dHandle, uint8_t *pDeviceSpeed)
{
    if (!is_open(dHandle)) return 0;
    *pDeviceSpeed = 3;  /* High-Speed */
    return 1;
}

EVC_API int EVC_GetSerialNumber(uint64_t dHandle, char *pSerialStr)
{
    if (!is_open(dHandle)) return 0;
    memcpy(pSerialStr, "00000001", 8);
    return 1;
}

EVC_API int EVC_Connect(uint64_t dHandle)
{
    return is_open(dHandle);
}

EVC_API int EVC_Start(uint64_t dHandle)
{
    if (!is_open(dHandle)) return 0;
    streaming = 1;
    sensor_time = 0;
    dot_x = 0;
    return 1;
}

EVC_API int EVC_Stop(uint64_t dHandle)
{
    if (!is_open(dHandle)) return 0;
    streaming = 0;
    return 1;
}

/* One packet a call: the sensor time, then the dot's new pixel (positive) and its last one (negative). */
EVC_API int EVC_ReadData(uint64_t dHandle, int32_t *length, uint8_t *pData)
{
    uint16_t words[5];
    int i;

    if (!is_open(dHandle)) return 0;
    if (!streaming) {
        *length = 0;
        return 1;
    }
    sensor_time += TIME_STEP;
    dot_x = (dot_x + 1) % WIDTH;
    words[0] = EVT_TIME_HIGH | ((sensor_time >> 12) & 0xFFF);
    words[1] = EVT_TIME_LOW | (sensor_time & 0xFFF);
    words[2] = EVT_ADDR_Y | DOT_Y;
    words[3] = EVT_ADDR_X | POLARITY_POS | dot_x;
    words[4] = EVT_ADDR_X | ((dot_x + WIDTH - 1) % WIDTH);
    for (i = 0; i < 5; i++) {
        pData[2 * i] = (uint8_t)(words[i] & 0xFF);
        pData[2 * i + 1] = (uint8_t)(words[i] >> 8);
    }
    *length = 2 * 5;
    return 1;
}
