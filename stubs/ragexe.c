/* Stands in for the game client Ragexe.exe, which cannot run here. It keeps the world name in
 * two places and the current map name in one, NUL-terminated, inside the first mapping of its
 * image (all of the image that Mono's Process.MainModule covers), connects to the map server
 * (stubs/mapserver.py), keeps the connection open, reads the server's packets (a 2-byte id, then
 * a fixed size or a 2-byte length) and writes the new map's name on every map move, as the game
 * does.
 *
 *   Ragexe.exe <world> <host> <port> <first map>   runs until killed or the server closes
 *   Ragexe.exe --profile                            prints this build's MemoryProfile JSON
 */
#define _GNU_SOURCE
#include <errno.h>
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/prctl.h>
#include <sys/socket.h>
#include <unistd.h>

#define SLOT 80
#define SLOTS 3
#define MAP_SLOT 1

/* The names live in a note section of their own: the linker puts note sections right after the
 * program headers, in the image's first segment, where the program's memory profiles point. The
 * note is well-formed (owner "Ragexe", type 1), so the loader skips it. Slots 0 and 2 hold the
 * world, slot 1 the map; each slot is 80 bytes, so a 65-byte read from its start stays inside. */
__asm__(".section .note.ragexe,\"a\"\n"
        ".balign 4\n"
        ".long 7\n"
        ".long 240\n"
        ".long 1\n"
        ".asciz \"Ragexe\"\n"
        ".balign 4\n"
        ".globl ragexe_names\n"
        ".hidden ragexe_names\n"
        "ragexe_names:\n"
        ".zero 240\n"
        ".previous\n");
extern char ragexe_names[SLOT * SLOTS];

static unsigned long image_start, image_end;
static int image_prot;

/* Finds the image's first mapping in /proc/self/maps, the one Mono reports as MainModule. */
static void find_image(void)
{
    char exe[4096], line[4352];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    FILE *maps = fopen("/proc/self/maps", "r");
    if (n <= 0 || !maps) { perror("Ragexe: /proc/self"); exit(1); }
    exe[n] = 0;
    while (fgets(line, sizeof line, maps))
    {
        unsigned long start, end, inode; char perms[5]; int path = 0;
        if (sscanf(line, "%lx-%lx %4s %*s %*s %lu %n", &start, &end, perms, &inode, &path) < 4 || !path) continue;
        line[strcspn(line, "\n")] = 0;
        if (strcmp(line + path, exe) != 0) continue;
        image_start = start; image_end = end;
        image_prot = (perms[0] == 'r' ? PROT_READ : 0) | (perms[1] == 'w' ? PROT_WRITE : 0) | (perms[2] == 'x' ? PROT_EXEC : 0);
        break;
    }
    fclose(maps);
    unsigned long names = (unsigned long)ragexe_names;
    if (!image_start || names < image_start || names + SLOT * SLOTS > image_end)
    {
        fprintf(stderr, "Ragexe: the names are not in the image's first mapping\n");
        exit(1);
    }
}

static void set_name(int slot, const char *name, size_t length)
{
    char *at = ragexe_names + slot * SLOT;
    /* The first byte goes in last: a reader in between sees an empty string, which the program
     * rejects, never a mix of the old and the new name. */
    at[0] = 0;
    memset(at + 1, 0, SLOT - 1);
    if (length > 1) memcpy(at + 1, name + 1, length - 1);
    __atomic_store_n(at, length ? name[0] : 0, __ATOMIC_RELEASE);
}

/* SHA-256 (FIPS 180-4) of the image file, which is what the program hashes. */
static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2};
#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_block(uint32_t h[8], const unsigned char *p)
{
    uint32_t w[64], v[8];
    for (int i = 0; i < 16; i++) w[i] = (uint32_t)p[i * 4] << 24 | p[i * 4 + 1] << 16 | p[i * 4 + 2] << 8 | p[i * 4 + 3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7] + (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    memcpy(v, h, sizeof v);
    for (int i = 0; i < 64; i++)
    {
        uint32_t t1 = v[7] + (ROR(v[4], 6) ^ ROR(v[4], 11) ^ ROR(v[4], 25)) + ((v[4] & v[5]) ^ (~v[4] & v[6])) + K[i] + w[i];
        uint32_t t2 = (ROR(v[0], 2) ^ ROR(v[0], 13) ^ ROR(v[0], 22)) + ((v[0] & v[1]) ^ (v[0] & v[2]) ^ (v[1] & v[2]));
        memmove(v + 1, v, 7 * sizeof v[0]);
        v[4] += t1; v[0] = t1 + t2;
    }
    for (int i = 0; i < 8; i++) h[i] += v[i];
}

static void print_profile(void)
{
    uint32_t h[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    unsigned char block[128]; size_t got, fill = 0; uint64_t bits = 0;
    FILE *image = fopen("/proc/self/exe", "rb");
    if (!image) { perror("Ragexe: /proc/self/exe"); exit(1); }
    while ((got = fread(block + fill, 1, 64 - fill, image)) > 0)
    {
        fill += got; bits += got * 8;
        if (fill == 64) { sha256_block(h, block); fill = 0; }
    }
    fclose(image);
    block[fill++] = 0x80;
    memset(block + fill, 0, 128 - fill);
    size_t total = fill + 8 <= 64 ? 64 : 128;
    for (int i = 0; i < 8; i++) block[total - 1 - i] = (unsigned char)(bits >> (i * 8));
    for (size_t at = 0; at < total; at += 64) sha256_block(h, block + at);
    unsigned long names = (unsigned long)ragexe_names - image_start;
    printf("{\"Sha256\":\"");
    for (int i = 0; i < 8; i++) printf("%08x", h[i]);
    printf("\",\"ImageSize\":%lu,\"WorldRvas\":[\"0x%lx\",\"0x%lx\"],\"MapRva\":\"0x%lx\"}\n",
           image_end - image_start, names, names + 2 * SLOT, names + MAP_SLOT * SLOT);
}

/* Length of a packet the map server sends: fixed ones by id, variable ones from the 2-byte
 * length at offset 2; 0 while more bytes are needed, -1 for an id this client does not know. */
static long packet_length(const unsigned char *p, size_t have)
{
    if (have < 2) return 0;
    switch (p[0] | p[1] << 8)
    {
    case 0x0091: return 22;
    case 0x0092: return 28;
    case 0x0ac7: return 156;
    case 0x02eb: return 13;
    case 0x0131: case 0x0814: return 86;
    case 0x0132: return 6;
    case 0x09ff: case 0x0133: case 0x0800: case 0x0818:
        if (have < 4) return 0;
        return (p[2] | p[3] << 8) < 4 ? -1 : (p[2] | p[3] << 8);
    default: return -1;
    }
}

int main(int argc, char **argv)
{
    find_image();
    if (argc == 2 && strcmp(argv[1], "--profile") == 0) { print_profile(); return 0; }
    if (argc != 5 || strlen(argv[1]) < 1 || strlen(argv[1]) > 64 || strlen(argv[4]) < 1 || strlen(argv[4]) > 64)
    {
        fprintf(stderr, "usage: Ragexe.exe <world> <host> <port> <first map> | --profile\n");
        return 2;
    }
    /* Under Yama's ptrace_scope 1 only an ancestor may read this process's memory; the program
     * reads it from an unrelated process of the same user, so any process is allowed here. Without
     * Yama the call fails with EINVAL and nothing changes. */
    prctl(PR_SET_PTRACER, PR_SET_PTRACER_ANY, 0, 0, 0);
    /* The whole first mapping is made writable, not just the names' page: a partial mprotect
     * would split the mapping and change the image size that Mono reports. (On arm64 that
     * mapping also holds the code, which keeps its execute right.) */
    if (mprotect((void *)image_start, image_end - image_start, image_prot | PROT_WRITE) != 0) { perror("Ragexe: mprotect"); return 1; }
    set_name(0, argv[1], strlen(argv[1]));
    set_name(2, argv[1], strlen(argv[1]));
    set_name(MAP_SLOT, argv[4], strlen(argv[4]));

    struct addrinfo hints = {0}, *found;
    hints.ai_family = AF_INET; hints.ai_socktype = SOCK_STREAM;
    int rc = getaddrinfo(argv[2], argv[3], &hints, &found);
    if (rc != 0) { fprintf(stderr, "Ragexe: %s\n", gai_strerror(rc)); return 1; }
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0 || connect(fd, found->ai_addr, found->ai_addrlen) != 0) { perror("Ragexe: connect"); return 1; }
    freeaddrinfo(found);

    static unsigned char buffer[65536 + 4096];
    size_t have = 0;
    for (;;)
    {
        ssize_t got = recv(fd, buffer + have, sizeof buffer - have, 0);
        if (got == 0) return 0;
        if (got < 0) { if (errno == EINTR) continue; perror("Ragexe: recv"); return 1; }
        have += (size_t)got;
        long length;
        while ((length = packet_length(buffer, have)) > 0 && (size_t)length <= have)
        {
            unsigned id = buffer[0] | buffer[1] << 8;
            if (id == 0x0091 || id == 0x0092 || id == 0x0ac7)
                set_name(MAP_SLOT, (const char *)buffer + 2, strnlen((const char *)buffer + 2, 16));
            memmove(buffer, buffer + length, have - (size_t)length);
            have -= (size_t)length;
        }
        /* The game drops a connection whose stream it cannot frame. */
        if (length < 0) { fprintf(stderr, "Ragexe: unknown packet 0x%04x\n", buffer[0] | buffer[1] << 8); return 1; }
    }
}
