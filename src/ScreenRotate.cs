using System;
using System.Runtime.InteropServices;

namespace ScreenRotate
{
    /// <summary>
    /// The values of DEVMODE's dmDisplayOrientation, each a counter-clockwise quarter turn from
    /// the one before.
    /// </summary>
    public enum Direction
    {
        DMDO_DEFAULT = 0,
        DMDO_90 = 1,
        DMDO_180 = 2,
        DMDO_270 = 3
    }

    /// <summary>
    /// Turns the primary display through user32's display settings.
    /// </summary>
    public class RotateClass
    {
        private const int ENUM_CURRENT_SETTINGS = -1;

        /// <summary>
        /// DEVMODE with the display fields of its union.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern int ChangeDisplaySettings(ref DEVMODE lpDevMode, int dwFlags);

        /// <summary>
        /// Sets the primary display to the orientation. Going between landscape and portrait
        /// swaps the width and height.
        /// </summary>
        public void RotateDirect(Direction direction)
        {
            Rotate(CurrentMode(), direction);
        }

        /// <summary>
        /// Turns the display a quarter turn anticlockwise from its current orientation.
        /// </summary>
        public void AntiClockwise2()
        {
            DEVMODE mode = CurrentMode();
            Rotate(mode, (Direction)((mode.dmDisplayOrientation + 1) % 4));
        }

        private static void Rotate(DEVMODE mode, Direction direction)
        {
            if ((mode.dmDisplayOrientation % 2) != ((int)direction % 2))
            {
                int width = mode.dmPelsWidth;
                mode.dmPelsWidth = mode.dmPelsHeight;
                mode.dmPelsHeight = width;
            }
            mode.dmDisplayOrientation = (int)direction;
            ChangeDisplaySettings(ref mode, 0);
        }

        private static DEVMODE CurrentMode()
        {
            DEVMODE mode = new DEVMODE();
            mode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref mode);
            return mode;
        }
    }
}
