/*
 * FM stereo setting as a byte, with forced mono as zero and automatic stereo as one.
 */
namespace DABRadio
{
    public enum StereoMode : byte
    {
        Mono,
        Auto=0x01
    }
}
