/*
 * Chooses whether a recording logs frame data, hardware data, or both.
 */
namespace UltraHUD
{
    public enum LogOutputMode
    {
        Frame,
        Hardware,
        Both
    }
}
