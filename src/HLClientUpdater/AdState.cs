/*
 * States that AdProgressForm switches between to show or hide its banner picture box.
 */
using System;

namespace HLClientUpdater
{
    public enum AdState
    {
        Visible,
        Invisible
    }
}
