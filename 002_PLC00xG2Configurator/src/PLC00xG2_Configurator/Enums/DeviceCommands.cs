/*
 * Lists read and write operations for motion settings and G-code strings.
 */
namespace PLC00xG2_Configurator.Enums
{
    public enum DeviceCommands
    {
        ReadMotionSettings,
        WriteMotionSettings,
        ReadGCodeString,
        WriteGCodeString
    }
}
