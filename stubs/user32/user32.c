/* Stand-in for the Windows API call AnimateWindow from user32.dll, which Win32.cs imports.
   Built with gcc as libuser32.so beside AutoUpdate.exe, where Mono finds it for user32.dll.
   It does not animate: the window is shown and hidden by Windows Forms as usual. */
int AnimateWindow(void *hwnd, int dwTime, int dwFlags)
{
    return 1;
}
