/* A stand-in for Windows' user32.dll, which is part of the Windows host and absent under Mono:
   only the one entry point the launcher calls, SetProcessDPIAware, which has nothing to do here
   and says it succeeded. Built into libuser32.dll.so, which Mono finds along LD_LIBRARY_PATH. */
int SetProcessDPIAware(void)
{
	return 1;
}
