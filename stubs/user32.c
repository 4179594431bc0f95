/* Stand-in for Windows' user32, which cannot be had here: only the one call the program makes,
   SetForegroundWindow. There is no Windows desktop to bring a window forward on, so it does
   nothing and returns 0 (FALSE). Built into libuser32.so beside QCA_Rotate.exe by src/QCA_Rotate.csproj. */
int SetForegroundWindow(void *hWnd)
{
    (void)hWnd;
    return 0;
}
