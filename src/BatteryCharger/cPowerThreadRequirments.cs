using System;
using System.Windows.Forms;



using System.Media;

using Hashtable = System.Collections.Hashtable;
using ArrayList = System.Collections.ArrayList;



namespace BatteryCharger
{
    /// <summary>
    /// Values are SetThreadExecutionState flags; each hold value includes ES_CONTINUOUS so the
    /// requirement persists until ReleaseHold is passed, and the low bits combine system and
    /// display.
    /// </summary>
    [Flags]
    public enum cPowerThreadRequirments : uint
    {
        /// <summary>
        /// Clears all previously set requirments and leaves only ES_CONTINUOUS set, Windows execution state may be set immediately by another thread, or may be delayed by the system.
        /// </summary>
        ReleaseHold = 0x80000000,
        /// <summary>
        /// Forces the system to be in the working state by resetting the system idle timer. 
        /// </summary>
        HoldSystem = 0x80000001,
        /// <summary>
        /// Forces the display to be on by resetting the display idle timer.
        /// </summary>
        HoldDisplay = 0x80000002,
        /// <summary>
        /// Forces the system and the display to stay working by resetting the respective idle timers.
        /// </summary>
        HoldSystemAndDisplay = 0x80000003
    }

}
