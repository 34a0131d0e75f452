/*
 * Stand-in for the Windows user32 calls that Mono lacks, found by name through LD_LIBRARY_PATH.
 * There are no engine windows here: no key is down, and no window is visible or can be hidden.
 */
short GetKeyState(int key) { (void)key; return 0; }
int IsWindowVisible(void *window) { (void)window; return 0; }
int ShowWindow(void *window, int command) { (void)window; (void)command; return 0; }
