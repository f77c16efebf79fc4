/*
 * Stand-in for the Windows API (kernel32, setupapi, hid) on Linux, for Mono: exactly the
 * functions that CommunicationLib.dll, FlashUtilityTool.exe and the flash library stand-in call,
 * done with POSIX calls. Each assembly's .config maps the Windows DLLs here with <dllmap>.
 *
 * Handles are small ints. "\\.\COM<n>" opens /dev/ttyS<n> (termios for the DCB, poll for the
 * COMMTIMEOUTS); a serial write takes the time its baud rate gives, ten bits a byte. HID
 * interfaces are the device links in $WIN32_HID_DIR (default /dev/hid) whose names carry
 * vid_XXXX&pid_YYYY as Windows HID paths do; their reports are fixed at 64 bytes. Overlapped
 * reads and events are emulated with poll.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define ERROR_INVALID_HANDLE 6
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_IO_PENDING 997
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define WAIT_TIMEOUT 258
#define HID_REPORT 64

enum kind { FREE, SERIAL, HID, EVENT, DEVSET };

/* The parts of the Win32 structs that are read or written here, at their offsets (64-bit). */
typedef struct { DWORD len, baud, flags; uint16_t res, xon, xoff; uint8_t bytesize, parity, stopbits; char rest[7]; } DCB;
typedef struct { DWORD interval, rmult, rconst, wmult, wconst; } COMMTIMEOUTS;
typedef struct { uintptr_t internal, internal_high; DWORD offset, offset_high; void *event; } OVERLAPPED;

struct handle {
	enum kind kind;
	int fd;
	char path[512];
	DCB dcb;
	COMMTIMEOUTS to;
	/* EVENT */
	int signaled;
	struct handle *pend_file;
	void *pend_buf;
	DWORD pend_len;
	OVERLAPPED *pend_ov;
	/* DEVSET */
	int count;
	char names[32][256];
};

static struct handle table[256];
static __thread DWORD last_error;

static void *to_handle(int i) { return (void *)(intptr_t)(i + 4); }

static struct handle *from_handle(void *h, enum kind kind)
{
	intptr_t i = (intptr_t)h - 4;
	if (i < 0 || i >= 256 || table[i].kind != kind) {
		last_error = ERROR_INVALID_HANDLE;
		return NULL;
	}
	return &table[i];
}

static struct handle *file_handle(void *h)
{
	struct handle *f = from_handle(h, SERIAL);
	return f ? f : from_handle(h, HID);
}

static int new_handle(enum kind kind)
{
	for (int i = 0; i < 256; i++)
		if (table[i].kind == FREE) {
			memset(&table[i], 0, sizeof table[i]);
			table[i].kind = kind;
			table[i].fd = -1;
			return i;
		}
	return -1;
}

static long long now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* Waits up to ms (negative: forever) for fd to have data: 1 data, 0 time out, -1 hung up. */
static int wait_data(int fd, long long ms)
{
	struct pollfd p = { fd, POLLIN, 0 };
	int r = poll(&p, 1, ms < 0 ? -1 : (int)ms);
	if (r > 0 && (p.revents & POLLIN))
		return 1;
	return r > 0 ? -1 : 0;
}

static const char *hid_dir(void)
{
	const char *d = getenv("WIN32_HID_DIR");
	return d ? d : "/dev/hid";
}

void Sleep(DWORD ms) { usleep(ms * 1000u); }

DWORD GetTickCount(void) { return (DWORD)now_ms(); }

DWORD GetLastError(void) { return last_error; }

BOOL AttachConsole(DWORD pid) { (void)pid; return 1; }

void *CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *sa, DWORD disp, DWORD flags, void *tmpl)
{
	char path[512];
	int n = 0, port;
	(void)access; (void)share; (void)sa; (void)disp; (void)flags; (void)tmpl;
	while (name[n] && n < 511) {
		path[n] = (char)name[n];
		n++;
	}
	path[n] = 0;
	int serial = sscanf(path, "\\\\.\\COM%d", &port) == 1;
	if (serial)
		snprintf(path, sizeof path, "/dev/ttyS%d", port);
	int i = new_handle(serial ? SERIAL : HID);
	if (i < 0 || (table[i].fd = open(path, O_RDWR | O_NOCTTY)) < 0) {
		if (i >= 0)
			table[i].kind = FREE;
		last_error = ERROR_FILE_NOT_FOUND;
		return INVALID_HANDLE;
	}
	struct termios t;
	if (tcgetattr(table[i].fd, &t) == 0) {
		cfmakeraw(&t);
		tcsetattr(table[i].fd, TCSANOW, &t);
	}
	strcpy(table[i].path, path);
	table[i].dcb = (DCB){ .len = sizeof(DCB), .baud = 9600, .flags = 1, .bytesize = 8 };
	return to_handle(i);
}

BOOL CloseHandle(void *h)
{
	intptr_t i = (intptr_t)h - 4;
	if (i < 0 || i >= 256 || table[i].kind == FREE) {
		last_error = ERROR_INVALID_HANDLE;
		return 0;
	}
	if (table[i].fd >= 0)
		close(table[i].fd);
	for (int e = 0; e < 256; e++)
		if (table[e].kind == EVENT && table[e].pend_file == &table[i])
			table[e].pend_file = NULL;
	table[i].kind = FREE;
	return 1;
}

BOOL GetCommState(void *h, DCB *dcb)
{
	struct handle *f = from_handle(h, SERIAL);
	if (!f)
		return 0;
	*dcb = f->dcb;
	return 1;
}

BOOL SetCommState(void *h, DCB *dcb)
{
	static const struct { DWORD rate; speed_t speed; } speeds[] = {
		{ 1200, B1200 }, { 2400, B2400 }, { 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 },
		{ 38400, B38400 }, { 57600, B57600 }, { 115200, B115200 }, { 230400, B230400 } };
	struct handle *f = from_handle(h, SERIAL);
	struct termios t;
	if (!f)
		return 0;
	if (dcb->baud == 0 || dcb->bytesize < 5 || dcb->bytesize > 8 || dcb->parity > 4 || dcb->stopbits > 2
	    || tcgetattr(f->fd, &t) != 0) {
		last_error = ERROR_INVALID_PARAMETER;
		return 0;
	}
	/* A rate termios does not name (14400, 56000, 128000, 256000) sets the nearest lower one on the
	 * line; the write timing keeps the rate asked for. */
	speed_t speed = B1200;
	for (unsigned k = 0; k < sizeof speeds / sizeof speeds[0]; k++)
		if (speeds[k].rate <= dcb->baud)
			speed = speeds[k].speed;
	cfsetspeed(&t, speed);
	t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS);
	t.c_cflag |= (dcb->bytesize == 5 ? CS5 : dcb->bytesize == 6 ? CS6 : dcb->bytesize == 7 ? CS7 : CS8);
	static const tcflag_t parity[] = { 0, PARENB | PARODD, PARENB, PARENB | PARODD | CMSPAR, PARENB | CMSPAR };
	t.c_cflag |= parity[dcb->parity];
	if (dcb->stopbits == 2)
		t.c_cflag |= CSTOPB;
	if (dcb->flags & 4) /* fOutxCtsFlow */
		t.c_cflag |= CRTSCTS;
	if (tcsetattr(f->fd, TCSANOW, &t) != 0) {
		last_error = ERROR_INVALID_PARAMETER;
		return 0;
	}
	f->dcb = *dcb;
	return 1;
}

BOOL SetupComm(void *h, DWORD in, DWORD out)
{
	(void)in; (void)out;
	return from_handle(h, SERIAL) != NULL;
}

BOOL SetCommTimeouts(void *h, COMMTIMEOUTS *to)
{
	struct handle *f = from_handle(h, SERIAL);
	if (!f)
		return 0;
	f->to = *to;
	return 1;
}

BOOL PurgeComm(void *h, DWORD flags)
{
	struct handle *f = from_handle(h, SERIAL);
	(void)flags;
	return f && tcflush(f->fd, TCIOFLUSH) == 0;
}

/* Reads up to n bytes: the first within first_ms, each next within gap_ms of the one before, all
 * by the deadline (0: none). Sets ERROR_DEVICE_NOT_CONNECTED when the device is gone. */
static long read_timed(int fd, uint8_t *buf, DWORD n, long long first_ms, long long gap_ms, long long deadline)
{
	DWORD got = 0;
	while (got < n) {
		long long wait = got ? gap_ms : first_ms;
		if (deadline) {
			long long left = deadline - now_ms();
			if (left <= 0)
				break;
			if (wait < 0 || wait > left)
				wait = left;
		}
		int r = wait_data(fd, wait);
		long k = r > 0 ? read(fd, buf + got, n - got) : 0;
		if (r < 0 || k < 0) {
			last_error = ERROR_DEVICE_NOT_CONNECTED;
			return got ? (long)got : -1;
		}
		if (r == 0)
			break;
		got += (DWORD)k;
	}
	return got;
}

static void complete(OVERLAPPED *ov, long got, void *event)
{
	ov->internal = got < 0 ? ERROR_DEVICE_NOT_CONNECTED : 0;
	ov->internal_high = got < 0 ? 0 : (uintptr_t)got;
	struct handle *e = from_handle(event, EVENT);
	if (e) {
		e->signaled = 1;
		e->pend_file = NULL;
	}
}

BOOL ReadFile(void *h, void *buf, DWORD n, DWORD *read_count, OVERLAPPED *ov)
{
	struct handle *f = file_handle(h);
	long got;
	if (!f)
		return 0;
	if (f->kind == SERIAL) {
		COMMTIMEOUTS *to = &f->to;
		if (to->interval == 0xFFFFFFFFu && to->rmult == 0 && to->rconst == 0)
			got = read_timed(f->fd, buf, n, 0, 0, 0);
		else {
			long long total = (long long)to->rmult * n + to->rconst;
			got = read_timed(f->fd, buf, n, -1, to->interval ? (long long)to->interval : -1, total ? now_ms() + total : 0);
		}
	} else if (ov) {
		int r = wait_data(f->fd, 0);
		if (r == 0) {
			struct handle *e = from_handle(ov->event, EVENT);
			if (!e)
				return 0;
			e->signaled = 0;
			e->pend_file = f;
			e->pend_buf = buf;
			e->pend_len = n;
			e->pend_ov = ov;
			last_error = ERROR_IO_PENDING;
			return 0;
		}
		got = r < 0 ? -1 : read_timed(f->fd, buf, n, 0, 200, 0);
		complete(ov, got, ov->event);
	} else
		got = read_timed(f->fd, buf, n, -1, 200, 0);
	if (got < 0)
		return 0;
	if (read_count)
		*read_count = (DWORD)got;
	return 1;
}

BOOL WriteFile(void *h, const void *buf, DWORD n, DWORD *written, OVERLAPPED *ov)
{
	struct handle *f = file_handle(h);
	DWORD done = 0;
	if (!f)
		return 0;
	while (done < n) {
		long k = write(f->fd, (const uint8_t *)buf + done, n - done);
		if (k <= 0) {
			last_error = ERROR_DEVICE_NOT_CONNECTED;
			return 0;
		}
		done += (DWORD)k;
	}
	if (f->kind == SERIAL)
		usleep((useconds_t)(n * 10ull * 1000000ull / f->dcb.baud));
	if (ov)
		complete(ov, done, ov->event);
	if (written)
		*written = done;
	return 1;
}

void *CreateEventA(void *sa, BOOL manual, BOOL initial, const char *name)
{
	(void)sa; (void)manual; (void)name;
	int i = new_handle(EVENT);
	if (i < 0)
		return NULL;
	table[i].signaled = initial;
	return to_handle(i);
}

BOOL ResetEvent(void *h)
{
	struct handle *e = from_handle(h, EVENT);
	if (!e)
		return 0;
	e->signaled = 0;
	return 1;
}

DWORD WaitForSingleObject(void *h, DWORD ms)
{
	struct handle *e = from_handle(h, EVENT);
	if (!e)
		return 0xFFFFFFFFu;
	if (!e->signaled && e->pend_file) {
		int r = wait_data(e->pend_file->fd, ms == 0xFFFFFFFFu ? -1 : (long long)ms);
		if (r != 0)
			complete(e->pend_ov, r < 0 ? -1 : read_timed(e->pend_file->fd, e->pend_buf, e->pend_len, 0, 200, 0), h);
	} else if (!e->signaled)
		usleep(ms * 1000u);
	return e->signaled ? 0 : WAIT_TIMEOUT;
}

BOOL GetOverlappedResult(void *h, OVERLAPPED *ov, DWORD *n, BOOL wait)
{
	(void)h; (void)wait;
	*n = (DWORD)ov->internal_high;
	if (ov->internal) {
		last_error = (DWORD)ov->internal;
		return 0;
	}
	return 1;
}

BOOL CancelIo(void *h)
{
	struct handle *f = file_handle(h);
	if (!f)
		return 0;
	for (int e = 0; e < 256; e++)
		if (table[e].kind == EVENT && table[e].pend_file == f)
			table[e].pend_file = NULL;
	return 1;
}

/* setupapi: the device interface set is the list of links in the HID folder. */
typedef struct { DWORD size; uint8_t guid[16]; DWORD flags; uintptr_t index; } SP_DEVICE_INTERFACE_DATA;

void *SetupDiGetClassDevsW(void *guid, const WCHAR *enumerator, void *parent, DWORD flags)
{
	(void)guid; (void)enumerator; (void)parent; (void)flags;
	int i = new_handle(DEVSET);
	if (i < 0)
		return INVALID_HANDLE;
	DIR *d = opendir(hid_dir());
	struct dirent *ent;
	while (d && (ent = readdir(d)) && table[i].count < 32)
		if (strstr(ent->d_name, "vid_"))
			snprintf(table[i].names[table[i].count++], 256, "%s", ent->d_name);
	if (d)
		closedir(d);
	return to_handle(i);
}

BOOL SetupDiEnumDeviceInterfaces(void *set, void *devinfo, const uint8_t *guid, DWORD index, SP_DEVICE_INTERFACE_DATA *data)
{
	struct handle *s = from_handle(set, DEVSET);
	(void)devinfo;
	if (!s)
		return 0;
	if ((int)index >= s->count) {
		last_error = ERROR_NO_MORE_ITEMS;
		return 0;
	}
	memcpy(data->guid, guid, 16);
	data->flags = 1;
	data->index = index;
	return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, DWORD size, DWORD *required, void *devinfo)
{
	struct handle *s = from_handle(set, DEVSET);
	char path[512];
	(void)devinfo;
	if (!s || data->index >= (uintptr_t)s->count)
		return 0;
	int n = snprintf(path, sizeof path, "%s/%s", hid_dir(), s->names[data->index]);
	DWORD need = 4 + (DWORD)(n + 1) * 2;
	if (required)
		*required = need;
	if (!detail || size < need) {
		last_error = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	WCHAR *out = (WCHAR *)(detail + 4);
	for (int k = 0; k <= n; k++)
		out[k] = (uint8_t)path[k];
	return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
	return from_handle(set, DEVSET) && CloseHandle(set);
}

/* hid */
void HidD_GetHidGuid(uint8_t *guid)
{
	static const uint8_t hid_class[16] = { 0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11,
					       0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
	memcpy(guid, hid_class, 16);
}

uint8_t HidD_GetAttributes(void *h, uint16_t *attr)
{
	struct handle *f = from_handle(h, HID);
	unsigned vid, pid;
	const char *v = f ? strstr(f->path, "vid_") : NULL;
	if (!v || sscanf(v, "vid_%4x&pid_%4x", &vid, &pid) != 2)
		return 0;
	attr[2] = (uint16_t)vid;
	attr[3] = (uint16_t)pid;
	attr[4] = 1;
	return 1;
}

uint8_t HidD_GetPreparsedData(void *h, void **data)
{
	if (!from_handle(h, HID))
		return 0;
	*data = malloc(HID_REPORT);
	return *data != NULL;
}

int HidP_GetCaps(void *data, uint16_t *caps)
{
	if (!data)
		return (int)0xC0110001u; /* HIDP_STATUS_INVALID_PREPARSED_DATA */
	memset(caps, 0, 64);
	caps[2] = HID_REPORT; /* InputReportByteLength */
	caps[3] = HID_REPORT; /* OutputReportByteLength */
	return 0x00110000; /* HIDP_STATUS_SUCCESS */
}

uint8_t HidD_FreePreparsedData(void *data)
{
	free(data);
	return 1;
}
