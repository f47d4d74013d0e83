/*
 * Power state as a byte, with off as zero and on as one.
 */
namespace DABRadio
{
    public enum RadioState : byte
    {
        RadioOff = 0x00,
        RadioOn = 0x01
    }
}
