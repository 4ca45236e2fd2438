/* Stand-in flash helper for the emulated chip: layout. The debugger copies the image to
   ram_start + 16 = 0x20000010 and keeps 0x20000000..0x2000000F for the BKPT it returns to;
   its page buffer starts at 0x20000800, so the image must end below that. The .hex is made
   relative to 0x20000010 (the debugger adds that base itself). */
MEMORY
{
    IAP (rwx) : ORIGIN = 0x20000010, LENGTH = 0x7F0
}

ENTRY(Init)

SECTIONS
{
    .text :
    {
        *(.text*)
        . = ALIGN(4);
    } > IAP

    .rodata :
    {
        *(.rodata*)
        . = ALIGN(4);
    } > IAP

    /DISCARD/ :
    {
        *(.data*)
        *(.bss*)
        *(COMMON)
        *(.ARM.exidx*)
    }
}
