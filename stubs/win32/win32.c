/*
 * Stand-in for the Win32 user32 and kernel32 functions that IO.exe imports: Mono on Linux has
 * neither. The build places it beside IO.exe and beside the tests as libUser32.dll.so and
 * libkernel32.so, the names that Mono probes for "User32.dll" and "kernel32".
 * The clock is real; every window function answers as Windows does when there is nothing to act
 * on (0, FALSE or NULL) and leaves its out-parameters untouched.
 */
#include <stdint.h>
#include <time.h>

/* kernel32: a monotonic clock in nanoseconds. */
int32_t QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}

int32_t QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
    return 1;
}

/*
 * user32: Mono's message queue can't be seen from here, so PeekMessage answers "queue empty" and
 * "message waiting" in turn: each idle turn of Mono's loop runs one round and gives the loop back.
 */
int32_t PeekMessage(void *msg, intptr_t hWnd, uint32_t filterMin, uint32_t filterMax, uint32_t flags)
{
    static int32_t waiting = 1;
    waiting = !waiting;
    return waiting;
}

intptr_t GetActiveWindow(void) { return 0; }
intptr_t FindWindowEx(intptr_t parent, intptr_t childAfter, const void *className, const void *windowName) { return 0; }
intptr_t GetParent(intptr_t hWnd) { return 0; }
intptr_t GetDlgItem(intptr_t hDlg, int32_t id) { return 0; }
intptr_t SetParent(intptr_t hWndChild, intptr_t hWndNewParent) { return 0; }
int32_t GetWindowRect(intptr_t hWnd, void *rect) { return 0; }
int32_t GetClientRect(intptr_t hWnd, void *rect) { return 0; }
int32_t SetWindowPos(intptr_t hWnd, intptr_t after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags) { return 0; }
intptr_t SendMessage(intptr_t hWnd, int32_t msg, intptr_t wParam, intptr_t lParam) { return 0; }
