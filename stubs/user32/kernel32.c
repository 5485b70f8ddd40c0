/* Stand-in for Windows' kernel32.dll on Linux (not the real library): only the functions the
 * client imports through [DllImport("kernel32.dll")]. Built as `kernel32.dll.so`, the first name
 * .NET probes for "kernel32.dll" on Linux; it must lie beside Client.dll.
 */
#include <stdint.h>

/* Any module name (or NULL, the program itself) gives one non-zero module handle: it is only
 * passed on to SetWindowsHookEx, which ignores it. */
intptr_t GetModuleHandle(const char *lpModuleName) { (void)lpModuleName; return (intptr_t)0x400000; }
