/*
 * Byte command codes for a Venice7Slave module, grouped by area: power, FM tuner, DAB scan and
 * browsing, and DAB status. The same code is reused in more than one group, so a byte on its own
 * is ambiguous. ModuleSystems holds separate area bytes whose names match these groups.
 */
namespace DABRadio.Venice7Slave
{
    public enum ModuleCommands : byte
    {
        /// <summary>
        /// RadioOff, FMScanUp, DABScrollDown and TimeDate all equal 0x01. ToString on that value
        /// may therefore return any of those names, and a switch that lists two of them as cases
        /// fails to compile.
        /// </summary>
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
        /// <summary>
        /// Station is zero, the enum's default, so an unset ModuleCommands value reads as Station.
        /// </summary>
        Station = 0x00,
        TimeDate = 0x01,
        DigitalSignal = 0x02,
        DABStatus3 = 0x03,
        DABStatus4 = 0x04,
        DABOnClear = 0x80,
        DABOn = 0x81,
        FMOn = 0xA1,

        // The names Venice7Slave sends by, each the same value as the command it stands for.
        PowerManager_PowerOff = RadioOff,
        PowerManager_Init = DABOnClear,
        PowerManager_DABON = DABOn,
        PowerManager_FMON = FMOn,
        DABScan_Start = DABScan,
        DABStation_PreviewPreviousService = DABScrollDown,
        DABStation_PreviewNextService = DABScrollUp,
        DABStation_PreviewLastService = DABLast,
        DABStation_PreviewFirstService = DABFirst,
        DABTune_Service = DABTune,
        DABStatus_ServiceInfo = Station,
        DABStatus_EnsembleInfo = TimeDate,
        DABStatus_SignalInfo = DigitalSignal,
        DABStatus_EnsembleStatus = DABStatus3,
        DABStatus_RFSignalStrength = DABStatus4,
        FMTuner_ScanUp = FMScanUp,
        FMTuner_ScanDown = FMScanDown,
        FMTuner_GotoFrequency = FMTune,
        FMTuner_Tune = FMTuneUp,
        FMTuner_TuneDown = FMTuneDown,
        FMTuner_StopScan = FMTuneUp,
        FMTuner_ForceMono = FMMono,
        FMTuner_AutoStereo = FMAuto,
        FMTuner_RxStatus = FMStatusFull
    }
}
