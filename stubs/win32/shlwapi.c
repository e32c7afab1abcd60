/* Stand-in for shlwapi.dll on Linux (stubs/win32): StrCmpLogicalW only, the natural
 * ("Explorer") comparison of two UTF-16 strings that LocalVideoLibrary sorts titles with.
 * Runs of digits compare by numeric value, other characters case-insensitively (ASCII
 * folding), and a digit sorts before any other character. Built by the test project into
 * its output folder as shlwapi.dll.so, which .NET probes for DllImport("shlwapi.dll"). */
#include <stdint.h>

static int is_digit(uint16_t c) { return c >= '0' && c <= '9'; }
static uint16_t fold(uint16_t c) { return c >= 'A' && c <= 'Z' ? (uint16_t)(c + 32) : c; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b) {
        if (is_digit(*a) && is_digit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *ea = a, *eb = b;
            while (is_digit(*ea)) ea++;
            while (is_digit(*eb)) eb++;
            /* Without leading zeros, the longer run is the larger number. */
            if (ea - a != eb - b)
                return ea - a < eb - b ? -1 : 1;
            for (; a < ea; a++, b++)
                if (*a != *b)
                    return *a < *b ? -1 : 1;
            continue;
        }
        if (is_digit(*a) != is_digit(*b))
            return is_digit(*a) ? -1 : 1;
        uint16_t ca = fold(*a), cb = fold(*b);
        if (ca != cb)
            return ca < cb ? -1 : 1;
        a++;
        b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
