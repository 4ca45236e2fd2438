/* Stand-in for Windows' winmm.dll timer-period calls under Mono (this project's DAPLink path): there is no system timer period to change on Linux, so both calls accept any non-zero period and return TIMERR_NOERROR (0), as Windows does for 1 ms. */
#define TIMERR_NOERROR 0
#define TIMERR_NOCANDO 97

unsigned int timeBeginPeriod(unsigned int period)
{
    return period == 0 ? TIMERR_NOCANDO : TIMERR_NOERROR;
}

unsigned int timeEndPeriod(unsigned int period)
{
    return period == 0 ? TIMERR_NOCANDO : TIMERR_NOERROR;
}
