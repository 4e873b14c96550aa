/* Stand-in for Windows' user32.dll, built into libuser32.dll.so for Mono: HideCaret alone.
   It hides nothing and reports success, as HideCaret does (nonzero). */
int HideCaret(void *hWnd)
{
    return 1;
}
