namespace RALMEDEX.DASLib.Command.TDAS
{
    /// <summary>
    /// The TDAS rack command codes. A command for one module of the rack carries the module's
    /// index as the request's device id; a rack-wide command leaves the device id 0 and the
    /// rack ignores it.
    /// </summary>
    public enum Codes : ushort
    {
        SetupDASLoad = 0x0200,
        SetupTOMDASLoad = 0x0201,
        SetupDASRead = 0x0202,
        SetupTOMDASRead = 0x0203,
        ArmSetupLoad = 0x0204,
        ModuleArm = 0x0205,
        RackArm = 0x0206,
        ARMOFF = 0x0207,
        RackStartCommand = 0x0208,
        RackTriggerCommand = 0x0209,
        QueryArmStatus = 0x020A,
        QueryTestPrepare = 0x020B,
        TestPrepare = 0x020C,
        QueryModules = 0x020D,
        RackFlashClear = 0x020E,
        QueryFlashClear = 0x020F,
        TestChannelRun = 0x0210,
        TestChannelRead = 0x0211,
        TestSquibChannelRead = 0x0212,
        TestSquib = 0x0213,
        TestSquibVoltage = 0x0214,
        TestSquibArray = 0x0215,
        GetTOMSwitch = 0x0216,
        QueryAAFMax = 0x0217,
        QueryDataAvailable = 0x0218,
        ClearDataAvailable = 0x0219,
        Download = 0x021A,
        SingleSample = 0x021B,
        ReadSensorIDs = 0x021C
    }
}
