/* Stand-in for wtsapi32.dll, a Windows DLL that this machine lacks: WTSEnumerateProcesses lists
 * this machine's processes from /proc, WTSFreeMemory releases what it returned. Built to
 * libwtsapi32.so. Each record is four 32-bit fields (session id, process id, address of the
 * process's name in UTF-16, address of its owner's binary SID), as a 32-bit process lays out
 * WTS_PROCESS_INFO; the owner is the process's real uid, as the SID S-1-22-1-uid. The buffer is
 * placed below 2 GiB so that its addresses fit in those fields. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

#ifdef MAP_32BIT
#define LOW_FLAGS MAP_32BIT
#define LOW_HINT NULL
#else
#define LOW_FLAGS 0
#define LOW_HINT ((void *)0x40000000)
#endif

#define HEADER 16
#define NAME_CHARS 16
/* A record, the name (15 characters of /proc/PID/comm and the null) and a SID of two sub-authorities. */
#define ENTRY (16 + NAME_CHARS * 2 + 16)

static int is_pid(const char *name)
{
	if (!*name)
		return 0;
	for (; *name; name++)
		if (!isdigit((unsigned char)*name))
			return 0;
	return 1;
}

/* Reads the process's name, session and real uid; 0 when the process is gone. */
static int read_process(const char *pid, char *comm, int *session, unsigned *uid)
{
	char path[64], line[512], *end;
	FILE *f;
	int found = 0;

	snprintf(path, sizeof path, "/proc/%s/stat", pid);
	if (!(f = fopen(path, "r")))
		return 0;
	/* pid (comm) state ppid pgrp session ...; comm itself may hold ')' */
	if (fgets(line, sizeof line, f) && (end = strrchr(line, ')')) && sscanf(end + 1, " %*c %*d %*d %d", session) == 1) {
		char *start = strchr(line, '(') + 1;
		size_t len = (size_t)(end - start) < NAME_CHARS - 1 ? (size_t)(end - start) : NAME_CHARS - 1;
		memcpy(comm, start, len);
		comm[len] = 0;
		found = 1;
	}
	fclose(f);
	snprintf(path, sizeof path, "/proc/%s/status", pid);
	if (!found || !(f = fopen(path, "r")))
		return 0;
	found = 0;
	while (!found && fgets(line, sizeof line, f))
		found = sscanf(line, "Uid: %u", uid) == 1;
	fclose(f);
	return found;
}

int WTSEnumerateProcessesW(int server, int reserved, int version, void **info, int *count)
{
	DIR *dir = opendir("/proc");
	struct dirent *entry;
	size_t capacity = 0, size;
	unsigned char *memory;
	uint32_t *records;
	unsigned char *extra;
	int n = 0;

	*info = NULL;
	*count = 0;
	if (!dir)
		return 0;
	while ((entry = readdir(dir)))
		capacity += is_pid(entry->d_name);
	size = HEADER + capacity * ENTRY;
	memory = mmap(LOW_HINT, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | LOW_FLAGS, -1, 0);
	if (memory == MAP_FAILED) {
		closedir(dir);
		return 0;
	}
	*(size_t *)memory = size;
	records = (uint32_t *)(memory + HEADER);
	extra = memory + HEADER + capacity * 16;
	rewinddir(dir);
	while ((size_t)n < capacity && (entry = readdir(dir))) {
		char comm[NAME_CHARS];
		int session, i;
		unsigned uid;
		uint16_t *name = (uint16_t *)extra;
		unsigned char *sid = extra + NAME_CHARS * 2;
		uint32_t sub[2];

		if (!is_pid(entry->d_name) || !read_process(entry->d_name, comm, &session, &uid))
			continue;
		for (i = 0; comm[i]; i++)
			name[i] = (unsigned char)comm[i];
		name[i] = 0;
		/* revision 1, two sub-authorities, authority 22, then 1 and the uid */
		memcpy(sid, "\1\2\0\0\0\0\0\26", 8);
		sub[0] = 1;
		sub[1] = uid;
		memcpy(sid + 8, sub, 8);
		records[n * 4] = (uint32_t)session;
		records[n * 4 + 1] = (uint32_t)atoi(entry->d_name);
		records[n * 4 + 2] = (uint32_t)(uintptr_t)name;
		records[n * 4 + 3] = (uint32_t)(uintptr_t)sid;
		extra += NAME_CHARS * 2 + 16;
		n++;
	}
	closedir(dir);
	*info = memory + HEADER;
	*count = n;
	return 1;
}

void WTSFreeMemory(void *memory)
{
	if (memory) {
		unsigned char *start = (unsigned char *)memory - HEADER;
		munmap(start, *(size_t *)start);
	}
}
