/* Startup of the test firmware: vector table at 0x0, copies .data to SRAM, zeroes .bss. */
extern unsigned int _sidata;
extern unsigned int _sdata;
extern unsigned int _edata;
extern unsigned int _sbss;
extern unsigned int _ebss;

int main(void);

void Reset_Handler(void)
{
    unsigned int *src = &_sidata;
    unsigned int *dst = &_sdata;
    while (dst < &_edata)
    {
        *dst++ = *src++;
    }
    dst = &_sbss;
    while (dst < &_ebss)
    {
        *dst++ = 0;
    }
    main();
    while (1)
    {
    }
}

void Default_Handler(void)
{
    while (1)
    {
    }
}

/* The vector table is written in assembly so that no symbol names address 0, and a null
   pointer prints as plain 0x0 in GDB. Handler words get the Thumb bit from the linker. */
__asm__(
    ".section .vectors, \"a\"\n"
    ".word _estack\n"
    ".word Reset_Handler\n"
    ".word Default_Handler\n" /* NMI */
    ".word Default_Handler\n" /* HardFault */
    ".word Default_Handler\n" /* MemManage */
    ".word Default_Handler\n" /* BusFault */
    ".word Default_Handler\n" /* UsageFault */
    ".word 0, 0, 0, 0\n"
    ".word Default_Handler\n" /* SVCall */
    ".word Default_Handler\n" /* DebugMonitor */
    ".word 0\n"
    ".word Default_Handler\n" /* PendSV */
    ".word Default_Handler\n" /* SysTick */
    ".text\n");
