/* Stand-in for user32.dll's window calls, which Linux lacks: Mono loads it as libuser32.so for "user32.dll".
   There are no Windows windows to raise here, so the calls only answer whether a window was named. */
int ShowWindow(void *hWnd, int nCmdShow) { return hWnd != 0; }
void BringWindowToTop(void *hWnd) { }
void SetForegroundWindow(void *hWnd) { }
