namespace BatteryCharger.DeviceCommand
{
    /// <summary>
    /// What the detected tester can do: NONE while none is plugged in, READ or READWRITE in its
    /// standard mode, BOOTLOAD_ONLY while it waits in its bootloader for a firmware update.
    /// </summary>
    public enum DEVICE_TYPE
    {
        NONE,
        READ,
        READWRITE,
        BOOTLOAD_ONLY,
    }

    /// <summary>
    /// The command a Command instance sent last, so that a finished reply can be told apart.
    /// </summary>
    public enum COMMAND_TYPE
    {
        COMMAND_TYPE_GET_STATUS,
        COMMAND_TYPE_GET_DATA,
        COMMAND_TYPE_SEND_DATA,
        COMMAND_TYPE_ERASE_DATA,
        COMMAND_TYPE_SEND_PRINT_TITLE_DATA,
    }
}
