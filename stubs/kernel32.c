/* Stand-in for the three job-object calls of Windows' kernel32.dll that src/NativeWatchBootstrap.cs
 * makes, for Linux, where that DLL does not exist. The Makefile bundles it as kernel32.dll.
 * A job holds its limit flags; the process that is assigned to it leads its own process group, so
 * the processes it starts are born in the job, and with kill-on-close a watcher kills that group
 * once the job's handle, the write end of a pipe that only the launcher holds, closes at its exit.
 * A launcher that a shell starts at the head of a pipeline shares its group with the rest of it, and one
 * that a shell without job control starts is stopped if it reads that shell's terminal. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

#define KILL_ON_JOB_CLOSE 0x2000
#define EXTENDED_LIMIT_INFORMATION 9

/* Mirrors of the C# BasicLimits, IoCounters and ExtendedLimits layouts. */
struct basic_limits { int64_t process_time, job_time; uint32_t flags; uintptr_t min_working_set, max_working_set; uint32_t active_processes; uintptr_t affinity; uint32_t priority, scheduling; };
struct io_counters { uint64_t read_ops, write_ops, other_ops, read_bytes, write_bytes, other_bytes; };
struct extended_limits { struct basic_limits basic; struct io_counters io; uintptr_t process_memory, job_memory, peak_process_memory, peak_job_memory; };

struct job { uint32_t flags; };

void *CreateJobObjectW(void *attributes, const uint16_t *name) {
    (void)attributes; (void)name;
    return calloc(1, sizeof(struct job));
}

int SetInformationJobObject(void *job, int kind, const struct extended_limits *limits, uint32_t size) {
    if (job == NULL || kind != EXTENDED_LIMIT_INFORMATION || size != sizeof(struct extended_limits)) return 0;
    ((struct job *)job)->flags = limits->basic.flags;
    return 1;
}

/* The launcher only ever assigns itself, so the process handle is not read. */
int AssignProcessToJobObject(void *job, void *process) {
    int handle[2]; pid_t group = getpid();
    (void)process;
    if (job == NULL || (setpgid(0, 0) != 0 && getpgrp() != group)) return 0;
    if (!(((struct job *)job)->flags & KILL_ON_JOB_CLOSE)) return 1;
    if (pipe2(handle, O_CLOEXEC) != 0) return 0;
    pid_t watcher = fork();
    if (watcher == 0) {
        char b;
        setpgid(0, 0);
        dup2(handle[0], 0);
        close_range(1, ~0U, 0);
        while (read(0, &b, 1) < 0 && errno == EINTR) { }
        kill(-group, SIGKILL);
        _exit(0);
    }
    close(handle[0]);
    if (watcher < 0) { close(handle[1]); return 0; }
    return 1;
}
