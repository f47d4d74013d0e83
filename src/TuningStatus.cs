/*
 * Byte-sized tuning states, with Idle as the default zero value.
 */
namespace DABRadio
{
    public enum TuningStatus : byte
    {
        Idle,
        Tuning,
        Tuned,
        NoService
    }
}
