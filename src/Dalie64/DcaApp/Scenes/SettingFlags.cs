/*
 * Option bits for each step, stored together as one byte.
 */
using System;

namespace Dalie64.DcaApp.Scenes
{
    [Flags]
    public enum SettingFlags : byte
    {
        None = 0,
        KeepColor = 1,
        KeepValue = 2,
        UseAlternateColor = 4,
    }
}
