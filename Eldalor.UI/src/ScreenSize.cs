/*
 * Lists named screen size values; None is zero, so an unset ScreenSize field defaults to it.
 */
namespace Eldalor.UI
{
    //----------------------------------------------------------------------------
    public enum ScreenSize
    {
        None        = 0,
        QVGA        = 1,
        QVGA_Square = 2,
        VGA         = 3,
        VGA_Square  = 4,
        SVGA        = 5,
        XGA         = 6,
        Custom      = 7,
    }
}
