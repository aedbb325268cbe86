/*
 * Stand-in for the Win32 calls that Licensing imports (kernel32, user32, iphlpapi), for Mono on
 * Linux, where they do not exist. Licensing.dll.config maps the three DLL names to this library.
 * Handles are POSIX file descriptors; the only process handle is the current process.
 */
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define CREATE_NEW 1
#define CREATE_ALWAYS 2
#define OPEN_ALWAYS 4
#define TRUNCATE_EXISTING 5
#define INVALID_HANDLE 0xFFFFFFFFu
#define ERROR_BUFFER_OVERFLOW 111
#define ERROR_NO_DATA 232
#define CURRENT_PROCESS ((void *)(intptr_t)-1)

/* The leading part of IP_ADAPTER_INFO, as RawFirmwareTable declares it. */
typedef struct {
	void *Next;
	int32_t ComboIndex;
	char AdapterName[260];
	char Description[132];
	uint32_t AddressLength;
	uint8_t Address[8];
} RawFirmwareTable;

uint32_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
	int mode = (access & GENERIC_READ) && (access & GENERIC_WRITE) ? O_RDWR : (access & GENERIC_WRITE) ? O_WRONLY : O_RDONLY;
	switch (disposition) {
	case CREATE_NEW: mode |= O_CREAT | O_EXCL; break;
	case CREATE_ALWAYS: mode |= O_CREAT | O_TRUNC; break;
	case OPEN_ALWAYS: mode |= O_CREAT; break;
	case TRUNCATE_EXISTING: mode |= O_TRUNC; break;
	}
	int fd = open(name, mode, 0644);
	return fd < 0 ? INVALID_HANDLE : (uint32_t)fd;
}

uint32_t GetFileSize(uint32_t handle, void *size_high)
{
	struct stat info;
	return fstat((int)handle, &info) < 0 ? INVALID_HANDLE : (uint32_t)info.st_size;
}

uint32_t ReadFile(uint32_t handle, uint8_t *buffer, uint32_t to_read, uint32_t *read_count, void *overlapped)
{
	uint32_t done = 0;
	while (done < to_read) {
		ssize_t n = read((int)handle, buffer + done, to_read - done);
		if (n < 0) {
			*read_count = done;
			return 0;
		}
		if (n == 0)
			break;
		done += (uint32_t)n;
	}
	*read_count = done;
	return 1;
}

int32_t WriteFile(uint32_t handle, const uint8_t *buffer, uint32_t to_write, uint32_t *written, void *overlapped)
{
	uint32_t done = 0;
	while (done < to_write) {
		ssize_t n = write((int)handle, buffer + done, to_write - done);
		if (n <= 0) {
			*written = done;
			return 0;
		}
		done += (uint32_t)n;
	}
	*written = done;
	return 1;
}

int32_t CloseHandle(uint32_t handle)
{
	return close((int)handle) == 0;
}

void *GetCurrentProcess(void)
{
	return CURRENT_PROCESS;
}

int32_t TerminateProcess(void *process, int32_t exit_code)
{
	if (process != CURRENT_PROCESS)
		return 0;
	_exit(exit_code);
}

/* There are no windows to enable here; like the real call, 0 means it was not disabled. */
int32_t EnableWindow(void *window, int32_t enable)
{
	return 0;
}

static int read_line(const char *path, char *line, size_t size)
{
	FILE *file = fopen(path, "r");
	if (!file)
		return 0;
	int ok = fgets(line, (int)size, file) != NULL;
	fclose(file);
	return ok;
}

static int by_name(const struct dirent **a, const struct dirent **b)
{
	return strcmp((*a)->d_name, (*b)->d_name);
}

/* The first adapter in name order that is not a loopback and has a hardware address. */
int32_t GetAdaptersInfo(RawFirmwareTable *table, int64_t *size)
{
	if (*size < (int64_t)sizeof(RawFirmwareTable)) {
		*size = sizeof(RawFirmwareTable);
		return ERROR_BUFFER_OVERFLOW;
	}
	struct dirent **names;
	int count = scandir("/sys/class/net", &names, NULL, by_name);
	int found = 0;
	for (int i = 0; i < count; i++) {
		char path[512], line[128];
		unsigned int bytes[8];
		snprintf(path, sizeof path, "/sys/class/net/%s/type", names[i]->d_name);
		if (!found && read_line(path, line, sizeof line) && atoi(line) != 772) {
			snprintf(path, sizeof path, "/sys/class/net/%s/address", names[i]->d_name);
			int n = read_line(path, line, sizeof line) ? sscanf(line, "%x:%x:%x:%x:%x:%x:%x:%x", &bytes[0], &bytes[1], &bytes[2], &bytes[3], &bytes[4], &bytes[5], &bytes[6], &bytes[7]) : 0;
			if (n > 0) {
				memset(table, 0, sizeof(RawFirmwareTable));
				snprintf(table->AdapterName, sizeof table->AdapterName, "%s", names[i]->d_name);
				snprintf(table->Description, sizeof table->Description, "%s", names[i]->d_name);
				table->AddressLength = (uint32_t)n;
				for (int j = 0; j < n; j++)
					table->Address[j] = (uint8_t)bytes[j];
				found = 1;
			}
		}
		free(names[i]);
	}
	if (count >= 0)
		free(names);
	return found ? 0 : ERROR_NO_DATA;
}
