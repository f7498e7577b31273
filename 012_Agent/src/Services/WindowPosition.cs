/*
 * Nine window placements marked [Flags], whose members take implicit values 0 through 8, with
 * Center as 0.
 */
using System;

namespace Agent.Services
{
    [Flags]
    public enum WindowPosition
    {
        Center,
        TopLeft,
        TopRight,
        TopCenter,
        BottomLeft,
        BottomRight,
        BottomCenter,
        LeftCenter,
        RightCenter
    }
}
