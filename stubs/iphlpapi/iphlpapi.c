/*
 * A small working replacement of Windows' GetExtendedTcpTable (iphlpapi.dll) for PortTester under
 * Mono: the IPv4 TCP table with owning pids, read from /proc/net/tcp and /proc/PID/fd.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct
{
	unsigned state, localAddr;
	unsigned char localPort[4];
	unsigned remoteAddr;
	unsigned char remotePort[4];
	unsigned owningPid;
} MIB_TCPROW_OWNER_PID;

/* MIB_TCP_STATE by the kernel's TCP state number. */
static const unsigned states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static unsigned OwningPid(unsigned inode)
{
	char path[300], link[64], wanted[64];
	unsigned pid = 0;
	DIR *procs = opendir("/proc"), *fds;
	struct dirent *proc, *fd;
	snprintf(wanted, sizeof wanted, "socket:[%u]", inode);
	while (procs && !pid && (proc = readdir(procs)))
	{
		snprintf(path, sizeof path, "/proc/%s/fd", proc->d_name);
		for (fds = opendir(path); fds && !pid && (fd = readdir(fds)); )
		{
			snprintf(path, sizeof path, "/proc/%s/fd/%s", proc->d_name, fd->d_name);
			ssize_t n = readlink(path, link, sizeof link - 1);
			if (n > 0 && (link[n] = 0, !strcmp(link, wanted)))
				pid = (unsigned)atoi(proc->d_name);
		}
		if (fds)
			closedir(fds);
	}
	if (procs)
		closedir(procs);
	return pid;
}

unsigned GetExtendedTcpTable(void *table, int *size, int sort, int ipVersion, int tableClass, unsigned reserved)
{
	char line[512];
	unsigned count = 0, localPort, remotePort, state;
	MIB_TCPROW_OWNER_PID row, *rows = (MIB_TCPROW_OWNER_PID *)((char *)table + 4);
	FILE *file = fopen("/proc/net/tcp", "r");
	while (file && fgets(line, sizeof line, file))
	{
		/* owningPid holds the socket's inode until the pid is looked up */
		if (sscanf(line, " %*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %u", &row.localAddr, &localPort,
			&row.remoteAddr, &remotePort, &state, &row.owningPid) != 6)
			continue;
		row.state = state < 12 ? states[state] : 0;
		/* ports in network byte order in the first two bytes */
		unsigned char ports[8] = { localPort >> 8, localPort, 0, 0, remotePort >> 8, remotePort };
		memcpy(row.localPort, ports, 4);
		memcpy(row.remotePort, ports + 4, 4);
		if (table && *size >= (int)(4 + (count + 1) * sizeof row))
			rows[count] = row;
		count++;
	}
	if (file)
		fclose(file);
	int needed = (int)(4 + count * sizeof row);
	if (!table || *size < needed)
	{
		*size = needed;
		return 122;
	}
	for (unsigned i = 0; i < count; i++)
		rows[i].owningPid = OwningPid(rows[i].owningPid);
	*(unsigned *)table = count;
	*size = needed;
	return 0;
}
