/*
 * Stand-in for Windows' msvcrt.dll, the C runtime that Module1 imports, with only the calls that
 * its jobs make. stubs.targets builds it with gcc into msvcrt.dll.so beside the program, where the
 * runtime looks for DllImport("msvcrt.dll") on Linux.
 *
 * Module1 keeps pointers in 4-byte fields, as in a 32-bit process, so every block that malloc,
 * realloc and _wcsdup hand out lies below 2 GiB: each is its own mapping at a low address. The
 * exported malloc and free bind to the system's C library when called from inside this file, so
 * it calls its own static helpers instead.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define LOW_BASE 0x10000000UL
#define LOW_LIMIT 0x80000000UL
/* Each block starts with its mapping's length, and the caller gets the bytes after it. */
#define HEADER 16

static uintptr_t next_address = LOW_BASE;

/* Maps size bytes below 2 GiB, moving on a page wherever an address is taken, and returns NULL
 * when no room is left. */
static void *low_alloc(size_t size)
{
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    size_t length = (size + HEADER + page - 1) / page * page;
    if (length > LOW_LIMIT - LOW_BASE)
        return NULL;
    uintptr_t address = __atomic_load_n(&next_address, __ATOMIC_RELAXED);
    for (size_t tries = (LOW_LIMIT - LOW_BASE) / page; tries > 0; tries--, address += page) {
        if (address + length > LOW_LIMIT)
            address = LOW_BASE;
        void *block = mmap((void *)address, length, PROT_READ | PROT_WRITE,
                           MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (block == (void *)address) {
            __atomic_store_n(&next_address, address + length, __ATOMIC_RELAXED);
            *(size_t *)block = length;
            return (char *)block + HEADER;
        }
        /* A kernel without MAP_FIXED_NOREPLACE takes the address only as a hint. */
        if (block != MAP_FAILED)
            munmap(block, length);
    }
    return NULL;
}

static void low_free(void *memory)
{
    if (memory != NULL) {
        char *block = (char *)memory - HEADER;
        munmap(block, *(size_t *)block);
    }
}

void *malloc(unsigned int size)
{
    return low_alloc(size);
}

/* Keeps the contents up to the smaller of the two sizes. On failure the old block stays. */
void *realloc(void *memory, unsigned int size)
{
    void *moved = low_alloc(size);
    if (moved != NULL && memory != NULL) {
        size_t old = *(size_t *)((char *)memory - HEADER) - HEADER;
        memcpy(moved, memory, old < size ? old : size);
        low_free(memory);
    }
    return moved;
}

void free(void *memory)
{
    low_free(memory);
}

/* Copies a string of 2-byte chars, as Windows' wchar_t is, with its terminator. */
uint16_t *_wcsdup(const uint16_t *source)
{
    size_t count = 0;
    while (source[count] != 0)
        count++;
    uint16_t *copy = low_alloc((count + 1) * sizeof(uint16_t));
    if (copy != NULL)
        memcpy(copy, source, (count + 1) * sizeof(uint16_t));
    return copy;
}

static int lower(int c)
{
    return c >= 'A' && c <= 'Z' ? c + ('a' - 'A') : c;
}

/* Compares ASCII letters as lower case, up to the first terminator or count chars, and returns a
 * result below, at or above 0. */
int _strnicmp(const char *first, const char *second, unsigned int count)
{
    for (; count > 0; count--, first++, second++) {
        int difference = lower((unsigned char)*first) - lower((unsigned char)*second);
        if (difference != 0 || *first == 0)
            return difference;
    }
    return 0;
}

int _wcsnicmp(const uint16_t *first, const uint16_t *second, unsigned int count)
{
    for (; count > 0; count--, first++, second++) {
        int difference = lower(*first) - lower(*second);
        if (difference != 0 || *first == 0)
            return difference;
    }
    return 0;
}

int _wcsicmp(const uint16_t *first, const uint16_t *second)
{
    return _wcsnicmp(first, second, UINT32_MAX);
}
