/*
 * Byte subsystem codes, from Power at 0x02 to FMTuner at 0x0C.
 */
namespace DABRadio.Venice7Slave
{
    public enum ModuleSystems : byte
    {
        Power = 0x02,
        DABScan = 0x03,
        DABStation = 0x04,
        DABTune = 0x05,
        DABStatus = 0x06,
        FMTuner = 0x0c
    }
}
