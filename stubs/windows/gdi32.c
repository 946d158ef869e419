/* Stand-in for Windows' gdi32 off Windows, built with gcc beside the program: GetDeviceCaps and
   StretchDIBits only, on the device handles that the print stand-in (Printing.cs) hands out. A
   handle points at the page's numbers and at the file its drawing goes to; StretchDIBits writes
   the DIB it is given there, as a BMP file. */
#include <stdint.h>
#include <stdio.h>

struct device {
    int32_t dpi_x, dpi_y, width, height, offset_x, offset_y, printable_width, printable_height;
    char path[4096];
};

int GetDeviceCaps(const struct device *dc, int index)
{
    switch (index) {
    case 88: return dc->dpi_x;
    case 90: return dc->dpi_y;
    case 110: return dc->width;
    case 111: return dc->height;
    case 112: return dc->offset_x;
    case 113: return dc->offset_y;
    case 8: return dc->printable_width;
    case 10: return dc->printable_height;
    default: return 0;
    }
}

static void put32(unsigned char *at, uint32_t value)
{
    for (int i = 0; i < 4; i++) at[i] = (unsigned char)(value >> (8 * i));
}

int StretchDIBits(const struct device *dc, int x, int y, int w, int h, int sx, int sy, int sw, int sh,
                  const void *bits, const int32_t *info, uint32_t usage, uint32_t rop)
{
    uint32_t header = (uint32_t)info[0];
    int32_t width = info[1], height = info[2] < 0 ? -info[2] : info[2];
    uint32_t depth = ((const uint16_t *)info)[7];
    uint32_t colours = (uint32_t)info[8];
    if (colours == 0 && depth <= 8) colours = 1u << depth;
    uint32_t size = ((uint32_t)width * depth + 31) / 32 * 4 * (uint32_t)height;
    uint32_t offset = 14 + header + colours * 4;

    FILE *file = fopen(dc->path, "wb");
    if (file == NULL) return 0;
    unsigned char start[14] = { 'B', 'M' };
    put32(start + 2, offset + size);
    put32(start + 10, offset);
    int written = fwrite(start, 1, 14, file) == 14 && fwrite(info, 1, offset - 14, file) == offset - 14
        && fwrite(bits, 1, size, file) == size;
    return fclose(file) == 0 && written ? height : 0;
}
