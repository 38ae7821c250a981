/* Stand-in for the C++ runtime calls that Module.cs makes: operator new, new[] and delete, and
 * the std::string errors. Module.cs keeps addresses in 32-bit ints, so every block is mapped
 * below 2 GB, at rising addresses from 0x10000000, with its length kept in front of it. */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <unistd.h>

#define HEADER 16
#define LIMIT 0x80000000u

static uintptr_t next_address = 0x10000000u;

static void fail(const char *message)
{
    fprintf(stderr, "%s\n", message);
    abort();
}

void *new(unsigned int size)
{
    size_t page = (size_t) sysconf(_SC_PAGESIZE);
    size_t length = ((size_t) size + HEADER + page - 1) / page * page;
    for (;;) {
        if (next_address + length > LIMIT)
            fail("bad allocation");
        void *block = mmap((void *) next_address, length, PROT_READ | PROT_WRITE,
                           MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (block == MAP_FAILED && errno != EEXIST)
            fail("bad allocation");
        next_address += block == MAP_FAILED ? page : length;
        if (block != MAP_FAILED) {
            *(size_t *) block = length;
            return (char *) block + HEADER;
        }
    }
}

void *AllocateNative(unsigned int size)
{
    return new(size);
}

void delete(void *pointer)
{
    if (pointer != NULL) {
        char *block = (char *) pointer - HEADER;
        munmap(block, *(size_t *) block);
    }
}

void ThrowOutOfRange(void *string)
{
    fail("invalid string position");
}

void ThrowLengthError(void *string)
{
    fail("string too long");
}
