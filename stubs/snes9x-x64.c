/* Plain stand-in for the snes9x-x64 emulator: a process of that name holding the memory
   copies that Game1 reads. RAM (128 KiB), VRAM (64 KiB) and the ROM file named as the
   argument sit where the system places them, above 4 GiB as in a 64-bit process; their
   addresses stand at 0x140405EC8, 0x140405ED0 and 0x140405EE0, where the emulator keeps them.
   Each standard-input line "ADDR [BYTE...]" (hex) writes the bytes into RAM at ADDR and
   prints the byte now at ADDR. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <sys/prctl.h>

static void *place(unsigned long address, size_t size)
{
    void *p = mmap((void *)address, size, PROT_READ | PROT_WRITE,
                   MAP_PRIVATE | MAP_ANONYMOUS | (address ? MAP_FIXED_NOREPLACE : 0), -1, 0);
    if (p == MAP_FAILED) { perror("mmap"); exit(1); }
    return p;
}

int main(int argc, char **argv)
{
    if (argc != 2) { fprintf(stderr, "usage: %s ROM\n", argv[0]); return 2; }
    FILE *f = fopen(argv[1], "rb");
    if (!f) { perror(argv[1]); return 1; }
    fseek(f, 0, SEEK_END);
    long romSize = ftell(f);
    rewind(f);

    unsigned char *ram = place(0, 0x20000);
    unsigned char *vram = place(0, 0x10000);
    unsigned char *rom = place(0, romSize + 1);
    if (fread(rom, 1, romSize, f) != (size_t)romSize) { perror(argv[1]); return 1; }
    fclose(f);

    void **pointers = place(0x140405000, 0x1000);
    pointers[0xEC8 / 8] = ram;
    pointers[0xED0 / 8] = rom;
    pointers[0xEE0 / 8] = vram;

    /* Lets a process that is not this one's parent read and write its memory. */
    prctl(PR_SET_PTRACER, PR_SET_PTRACER_ANY);

    char line[1024];
    while (fgets(line, sizeof line, stdin))
    {
        char *s = line, *end;
        unsigned long address = strtoul(s, &end, 16);
        if (end == s || address >= 0x20000) continue;
        for (unsigned long at = address; ; at++)
        {
            s = end;
            unsigned long value = strtoul(s, &end, 16);
            if (end == s) break;
            if (at < 0x20000) ram[at] = (unsigned char)value;
        }
        printf("%02X\n", ram[address]);
        fflush(stdout);
    }
    return 0;
}
