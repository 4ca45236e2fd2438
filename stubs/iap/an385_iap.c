/* Stand-in flash helper ("IAP") for the emulated chip, QEMU mps2-an385, used by this project's
   tests and runs. Its "flash" is the board's code RAM at 0x0: erasing fills it with 0xFF and
   programming copies bytes. The debugger's JLink and DAPLink paths load it into SRAM at
   0x20000010, call these routines through GDB with lr pointing at a BKPT at 0x20000000, and
   read the result from r0 (0 = success). FlashDevice tells the debugger the flash range and
   sectors. */
#include <stddef.h>

#define FLASH_START 0x00000000u
#define FLASH_SIZE 0x00400000u
#define SECTOR_SIZE 0x00001000u
#define PAGE_SIZE 0x00000400u
#define SECTOR_END 0xFFFFFFFFu

struct flash_sector
{
    unsigned int size;
    unsigned int address;
};

/* The debugger reads start at +0x84, size at +0x88 and (size, address) pairs from +0xA0,
   ended by a pair of 0xFFFFFFFF. */
struct flash_device
{
    unsigned short version;
    char name[128];
    unsigned short type;
    unsigned int start;
    unsigned int size;
    unsigned int page_size;
    unsigned int reserved;
    unsigned char empty_value;
    unsigned int program_timeout;
    unsigned int erase_timeout;
    struct flash_sector sectors[2];
};

_Static_assert(offsetof(struct flash_device, start) == 0x84, "start at +0x84");
_Static_assert(offsetof(struct flash_device, size) == 0x88, "size at +0x88");
_Static_assert(offsetof(struct flash_device, sectors) == 0xA0, "sectors at +0xA0");

__attribute__((used))
const struct flash_device FlashDevice =
{
    0x0101,
    "QEMU mps2-an385 code RAM",
    1,
    FLASH_START,
    FLASH_SIZE,
    PAGE_SIZE,
    0,
    0xFF,
    100,
    1000,
    {
        {SECTOR_SIZE, FLASH_START},
        {SECTOR_END, SECTOR_END},
    },
};

static int in_flash(unsigned int address, unsigned int length)
{
    if (address < FLASH_START || length > FLASH_SIZE)
    {
        return 0;
    }
    return address - FLASH_START <= FLASH_SIZE - length;
}

static void fill_erased(unsigned int address, unsigned int length)
{
    volatile unsigned int *p = (volatile unsigned int *)address;
    unsigned int i;
    for (i = 0; i < length / 4; i++)
    {
        p[i] = 0xFFFFFFFFu;
    }
}

int Init(unsigned int address, unsigned int clock, unsigned int function)
{
    (void)address;
    (void)clock;
    (void)function;
    return 0;
}

int UnInit(unsigned int function)
{
    (void)function;
    return 0;
}

int EraseChip(void)
{
    fill_erased(FLASH_START, FLASH_SIZE);
    return 0;
}

/* Erases the sector holding address. */
int EraseSector(unsigned int address)
{
    if (!in_flash(address, 1))
    {
        return 1;
    }
    fill_erased(address & ~(SECTOR_SIZE - 1), SECTOR_SIZE);
    return 0;
}

int ProgramPage(unsigned int address, unsigned int length, const unsigned char *data)
{
    volatile unsigned char *p = (volatile unsigned char *)address;
    unsigned int i;
    if (!in_flash(address, length))
    {
        return 1;
    }
    for (i = 0; i < length; i++)
    {
        p[i] = data[i];
    }
    return 0;
}
