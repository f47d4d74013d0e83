/*
 * Names the two audio output modes, mono and stereo, as bytes.
 */
namespace DABRadio
{
    public enum AudioMode : byte
    {
        Mono,
        Stereo
    }
}
