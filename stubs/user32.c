/* Stand-in for the two user32.dll functions that GameLauncher.DragWindow calls, which Mono has
   no Windows to hand over to: stubs/world builds it as a shared library and maps user32.dll to
   it in the run's $HOME/.mono/config. The press on the bar is taken and the window stays put. */
int ReleaseCapture(void) { return 1; }

void *SendMessage(void *window, int message, void *wParam, void *lParam) { return 0; }
