/* Second file of the test firmware, with file statics of its own. */
#include "firmware.h"

static int s_data_count = 0;
static u32 s_data_last = 99;
static point_t s_data_point = {-1, -2};
unsigned char g_data_byte = 0x7F;

void data_tick(int n)
{
    s_data_count++; /* LINE_DATA_TICK */
    s_data_last = (u32)n;
    s_data_point.x = n;
    g_data_byte = (unsigned char)n;
}
