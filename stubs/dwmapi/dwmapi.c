/*
 * Stand-in for Windows' dwmapi.dll, built only where the OS is not Windows (see
 * src/ZalreBex.Desktop.csproj). The popup asks the Desktop Window Manager for rounded corners
 * through DwmSetWindowAttribute; X11 and Wayland have no such manager, so this answers
 * E_NOTIMPL and the window keeps the system's default shape, as the caller already allows.
 */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size)
{
    (void)window;
    (void)attribute;
    (void)value;
    (void)size;
    return (int)0x80004001; /* E_NOTIMPL */
}
