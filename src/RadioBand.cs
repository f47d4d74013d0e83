/*
 * Byte codes for the two bands, with FM as zero and DAB as one.
 */
namespace DABRadio
{
    public enum RadioBand : byte
    {
        FM = 0x00,
        DAB = 0x01
    }
}
