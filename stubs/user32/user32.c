/* Stand-in for Windows' user32.dll on Linux (not the real library): only the functions the client
 * imports through [DllImport("user32.dll")]. Built as `user32.dll.so`, the first name .NET probes
 * for "user32.dll" on Linux; it must lie beside Client.dll (the client host's output folder).
 *
 * Keys: the host stand-in (stubs/ClientHost) reports each key press and release, and this library
 * keeps the held state and feeds the installed hooks, as Windows does:
 *
 *   int stub_key_event(int vk, int down)
 *       vk: a Win32 virtual-key code; down: 1 = pressed, 0 = released. The generic Shift/Ctrl/Alt
 *       codes (0x10/0x11/0x12) are taken as the left keys (0xA0/0xA2/0xA4), as a low-level hook
 *       sees them. The WH_KEYBOARD_LL hooks run first, newest first, each passing on through
 *       CallNextHookEx: nCode HC_ACTION (0), wParam WM_KEYDOWN/WM_KEYUP (WM_SYSKEYDOWN/UP while
 *       Alt is down without Ctrl, and for F10), lParam a KBDLLHOOKSTRUCT (vkCode, US-layout
 *       scanCode, flags LLKHF_EXTENDED/ALTDOWN/UP, time in ms). Returns 1 when a hook returned
 *       non-zero (the key is swallowed: the held state stays as it was), else 0 after updating the
 *       held state that GetAsyncKeyState reads (as on Windows, a hook still sees the old state).
 *
 * Hook procedures run on the caller's thread (the host's input thread). The foreground window is
 * one fake window; the keyboard layout is always US English (0x04090409).
 */
#include <stdint.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>

typedef intptr_t (*HOOKPROC)(int nCode, uintptr_t wParam, intptr_t lParam);

typedef struct {
    uint32_t vkCode, scanCode, flags, time;
    uintptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

#define WH_KEYBOARD_LL 13
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define WM_SYSKEYDOWN 0x104
#define WM_SYSKEYUP 0x105
#define LLKHF_EXTENDED 0x01
#define LLKHF_ALTDOWN 0x20
#define LLKHF_UP 0x80
#define FAKE_WINDOW ((intptr_t)0x10010)
#define US_LAYOUT ((intptr_t)0x04090409)
#define MAX_HOOKS 16

static volatile unsigned char held[256];

static struct { intptr_t id; int type; HOOKPROC proc; } hooks[MAX_HOOKS];
static int hookCount;
static intptr_t nextHookId = 1;
static pthread_mutex_t hookLock = PTHREAD_MUTEX_INITIALIZER;

/* The chain being delivered on this thread (a snapshot, oldest first) and the position in it. */
static __thread HOOKPROC chain[MAX_HOOKS];
static __thread int chainPos = -1;

/* US-layout set-1 scan code of each virtual key (0 = none). */
static const unsigned char scanOf[256] = {
    [0x08] = 0x0E, [0x09] = 0x0F, [0x0D] = 0x1C, [0x14] = 0x3A, [0x1B] = 0x01,
    [0x20] = 0x39, [0x21] = 0x49, [0x22] = 0x51, [0x23] = 0x4F, [0x24] = 0x47,
    [0x25] = 0x4B, [0x26] = 0x48, [0x27] = 0x4D, [0x28] = 0x50, [0x2C] = 0x54,
    [0x2D] = 0x52, [0x2E] = 0x53,
    ['0'] = 0x0B, ['1'] = 0x02, ['2'] = 0x03, ['3'] = 0x04, ['4'] = 0x05,
    ['5'] = 0x06, ['6'] = 0x07, ['7'] = 0x08, ['8'] = 0x09, ['9'] = 0x0A,
    ['A'] = 0x1E, ['B'] = 0x30, ['C'] = 0x2E, ['D'] = 0x20, ['E'] = 0x12, ['F'] = 0x21,
    ['G'] = 0x22, ['H'] = 0x23, ['I'] = 0x17, ['J'] = 0x24, ['K'] = 0x25, ['L'] = 0x26,
    ['M'] = 0x32, ['N'] = 0x31, ['O'] = 0x18, ['P'] = 0x19, ['Q'] = 0x10, ['R'] = 0x13,
    ['S'] = 0x1F, ['T'] = 0x14, ['U'] = 0x16, ['V'] = 0x2F, ['W'] = 0x11, ['X'] = 0x2D,
    ['Y'] = 0x15, ['Z'] = 0x2C,
    [0x5B] = 0x5B, [0x5C] = 0x5C, [0x5D] = 0x5D,
    [0x60] = 0x52, [0x61] = 0x4F, [0x62] = 0x50, [0x63] = 0x51, [0x64] = 0x4B,
    [0x65] = 0x4C, [0x66] = 0x4D, [0x67] = 0x47, [0x68] = 0x48, [0x69] = 0x49,
    [0x6A] = 0x37, [0x6B] = 0x4E, [0x6D] = 0x4A, [0x6E] = 0x53, [0x6F] = 0x35,
    [0x70] = 0x3B, [0x71] = 0x3C, [0x72] = 0x3D, [0x73] = 0x3E, [0x74] = 0x3F, [0x75] = 0x40,
    [0x76] = 0x41, [0x77] = 0x42, [0x78] = 0x43, [0x79] = 0x44, [0x7A] = 0x57, [0x7B] = 0x58,
    [0x90] = 0x45, [0x91] = 0x46,
    [0x10] = 0x2A, [0x11] = 0x1D, [0x12] = 0x38,
    [0xA0] = 0x2A, [0xA1] = 0x36, [0xA2] = 0x1D, [0xA3] = 0x1D, [0xA4] = 0x38, [0xA5] = 0x38,
    [0xBA] = 0x27, [0xBB] = 0x0D, [0xBC] = 0x33, [0xBD] = 0x0C, [0xBE] = 0x34, [0xBF] = 0x35,
    [0xC0] = 0x29, [0xDB] = 0x1A, [0xDC] = 0x2B, [0xDD] = 0x1B, [0xDE] = 0x28, [0xE2] = 0x56,
};

/* The character a key types unshifted on the US layout (letters upper case, as Windows gives). */
static uint32_t charOf(uint32_t vk)
{
    static const char oem[][2] = {
        {0xBA, ';'}, {0xBB, '='}, {0xBC, ','}, {0xBD, '-'}, {0xBE, '.'}, {0xBF, '/'},
        {0xC0, '`'}, {0xDB, '['}, {0xDC, '\\'}, {0xDD, ']'}, {0xDE, '\''}, {0xE2, '\\'},
        {0x6A, '*'}, {0x6B, '+'}, {0x6D, '-'}, {0x6E, '.'}, {0x6F, '/'},
        {0x08, 8}, {0x09, 9}, {0x0D, 13}, {0x1B, 27}, {0x20, ' '},
    };
    if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z'))
        return vk;
    if (vk >= 0x60 && vk <= 0x69)
        return '0' + (vk - 0x60);
    for (unsigned i = 0; i < sizeof oem / sizeof oem[0]; i++)
        if ((unsigned char)oem[i][0] == vk)
            return (unsigned char)oem[i][1];
    return 0;
}

static int isExtended(int vk)
{
    return (vk >= 0x21 && vk <= 0x28) || vk == 0x2C || vk == 0x2D || vk == 0x2E || vk == 0x5B ||
           vk == 0x5C || vk == 0x5D || vk == 0x6F || vk == 0x90 || vk == 0xA3 || vk == 0xA5;
}

static int isDown(int vk) { return vk >= 0 && vk < 256 && held[vk]; }

short GetAsyncKeyState(int vKey)
{
    int down;
    switch (vKey) {
    case 0x10: down = isDown(0xA0) || isDown(0xA1); break;
    case 0x11: down = isDown(0xA2) || isDown(0xA3); break;
    case 0x12: down = isDown(0xA4) || isDown(0xA5); break;
    default: down = isDown(vKey); break;
    }
    return down ? (short)0x8000 : 0;
}

static intptr_t callChainFrom(int pos, int nCode, uintptr_t wParam, intptr_t lParam)
{
    if (pos < 0)
        return 0;
    int saved = chainPos;
    chainPos = pos;
    intptr_t r = chain[pos](nCode, wParam, lParam);
    chainPos = saved;
    return r;
}

int stub_key_event(int vk, int down)
{
    if (vk == 0x10 || vk == 0x11 || vk == 0x12)
        vk = vk == 0x10 ? 0xA0 : vk == 0x11 ? 0xA2 : 0xA4;
    if (vk <= 0 || vk > 255)
        return 0;

    int alt = (vk == 0xA4 || vk == 0xA5) ? down : GetAsyncKeyState(0x12) != 0;
    int sys = (alt && GetAsyncKeyState(0x11) == 0) || vk == 0x79;
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    KBDLLHOOKSTRUCT info = {
        .vkCode = (uint32_t)vk,
        .scanCode = scanOf[vk],
        .flags = (isExtended(vk) ? LLKHF_EXTENDED : 0) | (alt ? LLKHF_ALTDOWN : 0) | (down ? 0 : LLKHF_UP),
        .time = (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000),
    };
    uintptr_t msg = down ? (sys ? WM_SYSKEYDOWN : WM_KEYDOWN) : (sys ? WM_SYSKEYUP : WM_KEYUP);

    HOOKPROC savedChain[MAX_HOOKS];
    int savedPos = chainPos, n = 0;
    for (int i = 0; i < MAX_HOOKS; i++)
        savedChain[i] = chain[i];
    pthread_mutex_lock(&hookLock);
    for (int i = 0; i < hookCount; i++)
        if (hooks[i].type == WH_KEYBOARD_LL)
            chain[n++] = hooks[i].proc;
    pthread_mutex_unlock(&hookLock);

    /* The newest hook runs first; CallNextHookEx moves to the one installed before it. */
    intptr_t swallowed = callChainFrom(n - 1, 0, msg, (intptr_t)&info);

    for (int i = 0; i < MAX_HOOKS; i++)
        chain[i] = savedChain[i];
    chainPos = savedPos;
    if (swallowed)
        return 1;
    held[vk] = (unsigned char)(down != 0);
    return 0;
}

intptr_t SetWindowsHookEx(int idHook, HOOKPROC lpfn, intptr_t hmod, uint32_t dwThreadId)
{
    (void)hmod;
    (void)dwThreadId;
    intptr_t id = 0;
    pthread_mutex_lock(&hookLock);
    if (lpfn && hookCount < MAX_HOOKS) {
        id = nextHookId++;
        hooks[hookCount].id = id;
        hooks[hookCount].type = idHook;
        hooks[hookCount].proc = lpfn;
        hookCount++;
    }
    pthread_mutex_unlock(&hookLock);
    return id;
}

int UnhookWindowsHookEx(intptr_t hhk)
{
    int found = 0;
    pthread_mutex_lock(&hookLock);
    for (int i = 0; i < hookCount; i++) {
        if (hooks[i].id != hhk)
            continue;
        for (int j = i; j + 1 < hookCount; j++)
            hooks[j] = hooks[j + 1];
        hookCount--;
        found = 1;
        break;
    }
    pthread_mutex_unlock(&hookLock);
    return found;
}

/* Like Windows, the handle argument is ignored: the call moves to the next hook of the chain
 * being delivered on this thread, or returns 0 at its end. */
intptr_t CallNextHookEx(intptr_t hhk, int nCode, uintptr_t wParam, intptr_t lParam)
{
    (void)hhk;
    return callChainFrom(chainPos - 1, nCode, wParam, lParam);
}

intptr_t GetForegroundWindow(void) { return FAKE_WINDOW; }

uint32_t GetWindowThreadProcessId(intptr_t hWnd, uint32_t *processId)
{
    (void)hWnd;
    if (processId)
        *processId = (uint32_t)getpid();
    /* The window belongs to the process's main thread, whose Linux thread id is the pid. */
    return (uint32_t)getpid();
}

intptr_t GetKeyboardLayout(uint32_t idThread) { (void)idThread; return US_LAYOUT; }

/* Map types 0 VK_TO_VSC (the host's key events), 2 VK_TO_CHAR and 3 VSC_TO_VK_EX (the client's);
 * US layout. */
uint32_t MapVirtualKeyEx(uint32_t uCode, uint32_t uMapType, intptr_t dwhkl)
{
    (void)dwhkl;
    switch (uMapType) {
    case 0:
        return uCode < 256 ? scanOf[uCode] : 0;
    case 3:
        /* Main-block keys win over numpad keys with the same scan code; modifiers give their
         * left/right code. */
        for (int pass = 0; pass < 2 && uCode != 0; pass++)
            for (uint32_t vk = 1; vk < 256; vk++) {
                if (scanOf[vk] != uCode || (pass == 0 && vk >= 0x60 && vk <= 0x6F))
                    continue;
                if (vk == 0x10 || vk == 0x11 || vk == 0x12 || vk == 0xA3 || vk == 0xA5)
                    continue;
                return vk;
            }
        return 0;
    case 2:
        return charOf(uCode);
    default:
        return 0;
    }
}
