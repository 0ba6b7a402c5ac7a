/* Stand-in for Windows' User32.dll on Linux: built into libUser32.so beside the exe, where Mono
   finds it. The program calls EnumDisplayDevices before each Link.ReadStruct and discards the
   result, so it only has to answer; it returns 0 and touches nothing. */
int EnumDisplayDevices(const char *device, unsigned int index, void *info, unsigned int flags)
{
    return 0;
}
