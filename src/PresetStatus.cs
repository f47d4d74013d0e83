/*
 * Lists the byte-sized states a preset can report, with Empty as zero.
 */
namespace DABRadio
{
    public enum PresetStatus : byte
    {
        Empty,
        Tuned,
        Saved,
        Deleted,
        Invalid
    }
}
