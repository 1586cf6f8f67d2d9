/* Stand-in for the Kvaser CANlib driver (canlib32.dll): the calls KvaserNative declares, on a virtual CAN bus in this process. */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define CHANNELS 2
#define HANDLES 64
#define QUEUE 1024
#define canOK 0
#define canERR_PARAM (-1)
#define canERR_NOMSG (-2)
#define canERR_NOTFOUND (-3)
#define canERR_NOHANDLES (-9)
#define canERR_INVHANDLE (-10)
#define canMSG_RTR 0x1u
#define canMSG_TXACK 0x40u

typedef struct { int id; unsigned int dlc, flags; unsigned char data[8]; unsigned long long micros; } Frame;
typedef struct { int used, channel, on, txack, freq; unsigned int scale; Frame queue[QUEUE]; int head, count; } Handle;

static Handle handles[HANDLES];
static pthread_mutex_t bus = PTHREAD_MUTEX_INITIALIZER;

static unsigned long long micros(void)
{
  struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
  return (unsigned long long)t.tv_sec * 1000000ull + (unsigned long long)t.tv_nsec / 1000ull;
}

static Handle *get(int h) { return h >= 0 && h < HANDLES && handles[h].used ? &handles[h] : NULL; }

static void put(Handle *h, const Frame *f)
{
  if (h->count == QUEUE) return; /* receive buffer full: frame lost */
  h->queue[(h->head + h->count++) % QUEUE] = *f;
}

void canInitializeLibrary(void) {}

int canGetNumberOfChannels(int *count) { *count = CHANNELS; return canOK; }

int canEnumHardwareEx(int *count) { return canGetNumberOfChannels(count); }

int canGetChannelData(int channel, int item, void *buffer, size_t size)
{
  unsigned int u32 = 0; unsigned long long u64 = 0; const void *value = &u32; size_t length = 4;
  if (channel < 0 || channel >= CHANNELS) return canERR_NOTFOUND;
  switch (item)
  {
    case 1: u32 = 1; break; /* capabilities: extended CAN, not virtual */
    case 6: u32 = (unsigned int)channel; break; /* channel number on card */
    case 7: u64 = 10001; value = &u64; length = 8; break; /* card serial number */
    case 11: u64 = 0x0007330130000000ull; value = &u64; length = 8; break; /* card UPC (EAN) */
    case 26: value = "Kvaser virtual bus (stand-in)"; length = strlen(value) + 1; break;
    default: return canERR_PARAM;
  }
  memset(buffer, 0, size);
  memcpy(buffer, value, length < size ? length : size);
  return canOK;
}

int canOpenChannel(int channel, int flags)
{
  int i;
  (void)flags;
  if (channel < 0 || channel >= CHANNELS) return canERR_NOTFOUND;
  pthread_mutex_lock(&bus);
  for (i = 0; i < HANDLES && handles[i].used; i++) {}
  if (i < HANDLES)
  {
    memset(&handles[i], 0, sizeof(Handle));
    handles[i].used = 1; handles[i].channel = channel; handles[i].scale = 1000; handles[i].freq = -2;
  }
  pthread_mutex_unlock(&bus);
  return i < HANDLES ? i : canERR_NOHANDLES;
}

int canClose(int handle)
{
  int result = canERR_INVHANDLE;
  pthread_mutex_lock(&bus);
  if (get(handle)) { handles[handle].used = 0; result = canOK; }
  pthread_mutex_unlock(&bus);
  return result;
}

static int setOn(int handle, int on)
{
  int result = canERR_INVHANDLE;
  pthread_mutex_lock(&bus);
  if (get(handle)) { handles[handle].on = on; result = canOK; }
  pthread_mutex_unlock(&bus);
  return result;
}

int canBusOn(int handle) { return setOn(handle, 1); }

int canBusOff(int handle) { return setOn(handle, 0); }

int canSetBusParams(int handle, int freq, unsigned int tseg1, unsigned int tseg2, unsigned int sjw, unsigned int samples, unsigned int sync)
{
  int result = canERR_INVHANDLE;
  (void)tseg1; (void)tseg2; (void)sjw; (void)samples; (void)sync;
  if (freq == 0 || freq < -9) return canERR_PARAM; /* presets canBITRATE_1M..10K are -1..-9 */
  pthread_mutex_lock(&bus);
  if (get(handle)) { handles[handle].freq = freq; result = canOK; }
  pthread_mutex_unlock(&bus);
  return result;
}

int canSetBusOutputControl(int handle, unsigned int type)
{
  (void)type;
  return get(handle) ? canOK : canERR_INVHANDLE;
}

int canIoCtl(int handle, unsigned int code, void *buffer, unsigned int size)
{
  int result = canOK; Handle *h;
  (void)size;
  pthread_mutex_lock(&bus);
  h = get(handle);
  if (!h) result = canERR_INVHANDLE;
  else if (code == 6 && *(unsigned int *)buffer > 0) h->scale = *(unsigned int *)buffer; /* canIOCTL_SET_TIMER_SCALE, microseconds a tick */
  else if (code == 7) h->txack = *(unsigned int *)buffer != 0; /* canIOCTL_SET_TXACK */
  else result = canERR_PARAM;
  pthread_mutex_unlock(&bus);
  return result;
}

int canWrite(int handle, int id, const void *data, unsigned int dlc, unsigned int flags)
{
  int i, result = canOK; Handle *h; Frame f;
  if (dlc > 8) return canERR_PARAM;
  memset(&f, 0, sizeof f);
  f.id = id; f.dlc = dlc; f.flags = flags; f.micros = micros();
  if (data && !(flags & canMSG_RTR)) memcpy(f.data, data, dlc);
  pthread_mutex_lock(&bus);
  h = get(handle);
  if (!h) result = canERR_INVHANDLE;
  else if (h->on)
  {
    for (i = 0; i < HANDLES; i++)
      if (handles[i].used && handles[i].on && &handles[i] != h && handles[i].freq == h->freq) put(&handles[i], &f);
    if (h->txack) { f.flags |= canMSG_TXACK; put(h, &f); }
  }
  pthread_mutex_unlock(&bus);
  return result;
}

int canRead(int handle, int *id, void *data, unsigned int *dlc, unsigned int *flags, unsigned int *time)
{
  int result = canERR_NOMSG; Handle *h; Frame *f;
  pthread_mutex_lock(&bus);
  h = get(handle);
  if (!h) result = canERR_INVHANDLE;
  else if (h->count > 0)
  {
    f = &h->queue[h->head];
    h->head = (h->head + 1) % QUEUE; h->count--;
    *id = f->id; *dlc = f->dlc; *flags = f->flags;
    *time = (unsigned int)(f->micros / h->scale);
    if (data) memcpy(data, f->data, 8);
    result = canOK;
  }
  pthread_mutex_unlock(&bus);
  return result;
}

int kvReadTimer(int handle, unsigned int *time)
{
  int result = canERR_INVHANDLE;
  pthread_mutex_lock(&bus);
  if (get(handle)) { *time = (unsigned int)(micros() / handles[handle].scale); result = canOK; }
  pthread_mutex_unlock(&bus);
  return result;
}

int canReadStatus(int handle, unsigned int *flags)
{
  int result = canERR_INVHANDLE;
  pthread_mutex_lock(&bus);
  if (get(handle)) { *flags = handles[handle].on ? 0x1 : 0x2; result = canOK; } /* canSTAT_ERROR_ACTIVE / canSTAT_BUS_OFF */
  pthread_mutex_unlock(&bus);
  return result;
}

int canGetErrorText(int error, char *text, unsigned int size)
{
  const char *message;
  switch (error)
  {
    case canOK: message = "No error"; break;
    case canERR_PARAM: message = "Error in parameter"; break;
    case canERR_NOMSG: message = "No messages available"; break;
    case canERR_NOTFOUND: message = "Specified device or channel not found"; break;
    case canERR_NOHANDLES: message = "Out of handles"; break;
    case canERR_INVHANDLE: message = "Handle is invalid"; break;
    default: message = "Unknown error"; break;
  }
  if (size > 0) snprintf(text, size, "%s", message);
  return canOK;
}
