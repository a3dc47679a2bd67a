/*
 * Lists the color-vision settings: normal sight and three color-blindness types, numbered 0 to 3.
 */
namespace SCTCommon;

internal enum ColorVision
{
    Normal = 0,
    Protanopia = 1,
    Deuteranopia = 2,
    Tritanopia = 3,
}
