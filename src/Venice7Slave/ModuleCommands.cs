namespace DABRadio.Venice7Slave
{
    /// <summary>
    /// Several names share one byte value; a code means something only together with its
    /// ModuleSystems group, so compare per system.
    /// </summary>
    public enum ModuleCommands : byte
    {
        RadioOff = 0x01,
        FMScanUp = 0x01,
        FMScanDown = 0x02,
        FMTune = 0x03,
        FMStatus1 = 0x04,
        FMTuneUp = 0x05,
        FMTuneDown = 0x06,
        FMStatus2 = 0x07,
        FMMono = 0x08,
        FMAuto = 0x09,
        FMStatusFull = 0x0B,
        DABScan = 0x0A,
        DABScrollDown = 0x01,
        DABScrollUp = 0x02,
        DABLast = 0x03,
        DABTune = 0x02,
        DABFirst = 0x04,
        Station = 0x00,
        TimeDate = 0x01,
        DigitalSignal = 0x02,
        DABStatus3 = 0x03,
        DABStatus4 = 0x04,
        DABOnClear = 0x80,
        DABOn = 0x81,
        FMOn = 0xA1
    }
}
