/*
 * Defines two integer-backed enums nested in PotterEnums, and every member carries a
 * System.ComponentModel.Description attribute holding display text. FunctionValuesEnum gives its
 * members explicit numbers in four runs: 1 to 57, 59 to 87, 100 to 104 and 200 to 201.
 * PointTypeEnum numbers its members 1 to 26 with no gaps. Nothing here converts between members,
 * numbers and text, so callers do it: ToString returns the member name, and the description text
 * can only be read by reflecting over the member's attribute. Neither enum has a member for 0,
 * which is the default value of any enum field or array slot.
 */
namespace zalrora.PanelUI
{
    /// <summary>
    /// Serves only as a container, so code outside the class writes the nested enums as
    /// PotterEnums.FunctionValuesEnum and PotterEnums.PointTypeEnum.
    /// </summary>
    public class PotterEnums
    {
        /// <summary>
        /// The body is empty and the class has no fields, so an instance carries nothing, and the
        /// nested enums can be used without creating one.
        /// </summary>
        public PotterEnums()
        {
        }

        /// <summary>
        /// The enum is not marked [Flags] and its values are not powers of two, so each value names
        /// one function and values must not be combined with bitwise OR. For example, 1 | 2 gives
        /// 3, which is ConvNacGentexSync rather than both choices. Every number is assigned
        /// explicitly, so inserting a member between others leaves existing numbers unchanged. Any
        /// code that casts integers to this type depends on these exact numbers.
        /// </summary>
        public enum FunctionValuesEnum
        {
            /// <summary>
            /// Each description spells out the member name with a space before each capitalised
            /// word or digit run, so ConvNacGeneralPurpose becomes Conv Nac General Purpose, while
            /// an all-capital run such as IO stays whole. Renaming a member does not update its
            /// description, so both must be edited together to keep them matching.
            /// </summary>
            [System.ComponentModel.Description("Conv Nac General Purpose")]
            ConvNacGeneralPurpose = 1,
            [System.ComponentModel.Description("Conv Nac Amseco Sync")]
            ConvNacAmsecoSync = 2,
            [System.ComponentModel.Description("Conv Nac Gentex Sync")]
            ConvNacGentexSync = 3,
            [System.ComponentModel.Description("Conv Nac System Sensor Sync")]
            ConvNacSystemSensorSync = 4,
            [System.ComponentModel.Description("Conv Nac Wheelock Sync")]
            ConvNacWheelockSync = 5,
            [System.ComponentModel.Description("Conv Nac Aux Constant")]
            ConvNacAuxConstant = 6,
            [System.ComponentModel.Description("Conv Nac Aux Resettable")]
            ConvNacAuxResettable = 7,
            [System.ComponentModel.Description("Conv Nac Aux Door Holder")]
            ConvNacAuxDoorHolder = 8,
            [System.ComponentModel.Description("Conv Nac Aux Door Holder Low Ac Drop")]
            ConvNacAuxDoorHolderLowAcDrop = 9,
            [System.ComponentModel.Description("Conv Nac Aux Ansi")]
            ConvNacAuxAnsi = 10,
            [System.ComponentModel.Description("Conv Nac City Tie")]
            ConvNacCityTie = 11,
            [System.ComponentModel.Description("Conv Nac Release Solenoid")]
            ConvNacReleaseSolenoid = 12,
            /// <summary>
            /// The AddressableDetector members form one run, 13 to 17, so for this group a range
            /// check 13 &lt;= n &lt;= 17 matches exactly.
            /// </summary>
            [System.ComponentModel.Description("Addressable Detector Photo")]
            AddressableDetectorPhoto = 13,
            [System.ComponentModel.Description("Addressable Detector Photo Heat")]
            AddressableDetectorPhotoHeat = 14,
            [System.ComponentModel.Description("Addressable Detector Duct")]
            AddressableDetectorDuct = 15,
            [System.ComponentModel.Description("Addressable Detector Heat Fixed")]
            AddressableDetectorHeatFixed = 16,
            [System.ComponentModel.Description("Addressable Detector Heat Combo")]
            AddressableDetectorHeatCombo = 17,
            /// <summary>
            /// ContactInput members are scattered: 18 to 26, 34, 35, 40 to 44, 47 to 49, 52 to 55,
            /// 61 to 65, 76, 80 and 81. No single range test selects them all, so the members must
            /// be listed or matched by name.
            /// </summary>
            [System.ComponentModel.Description("Contact Input Pull Station")]
            ContactInputPullStation = 18,
            [System.ComponentModel.Description("Contact Input Water Flow")]
            ContactInputWaterFlow = 19,
            [System.ComponentModel.Description("Contact Input Supervisory")]
            ContactInputSupervisory = 20,
            [System.ComponentModel.Description("Contact Input Tamper")]
            ContactInputTamper = 21,
            [System.ComponentModel.Description("Contact Input Fire Drill")]
            ContactInputFireDrill = 22,
            [System.ComponentModel.Description("Contact Input Trouble Monitor")]
            ContactInputTroubleMonitor = 23,
            [System.ComponentModel.Description("Contact Input Aux")]
            ContactInputAux = 24,
            [System.ComponentModel.Description("Contact Input Abort")]
            ContactInputAbort = 25,
            [System.ComponentModel.Description("Contact Input Release Follower")]
            ContactInputReleaseFollower = 26,
            [System.ComponentModel.Description("Addressable Relay General Purpose")]
            AddressableRelayGeneralPurpose = 27,
            [System.ComponentModel.Description("Addressable Nac General Purpose")]
            AddressableNacGeneralPurpose = 28,
            [System.ComponentModel.Description("Addressable Zone Module")]
            AddressableZoneModule = 29,
            [System.ComponentModel.Description("Addressable Sounder Base")]
            AddressableSounderBase = 30,
            [System.ComponentModel.Description("Addressable Relay Base")]
            AddressableRelayBase = 31,
            [System.ComponentModel.Description("Trigger IO Reverse Polarity")]
            TriggerIOReversePolarity = 32,
            [System.ComponentModel.Description("Trigger IO Reverse Polarity No Trouble")]
            TriggerIOReversePolarityNoTrouble = 33,
            [System.ComponentModel.Description("Contact Input Reset")]
            ContactInputReset = 34,
            [System.ComponentModel.Description("Contact Input Silence")]
            ContactInputSilence = 35,
            [System.ComponentModel.Description("Addressable Nac Release Solenoid")]
            AddressableNacReleaseSolenoid = 36,
            [System.ComponentModel.Description("Addressable Relay Zone Trouble")]
            AddressableRelayZoneTrouble = 37,
            [System.ComponentModel.Description("General Purpose Output")]
            GeneralPurposeOutput = 38,
            [System.ComponentModel.Description("Zone Trouble Output")]
            ZoneTroubleOutput = 39,
            [System.ComponentModel.Description("Contact Input Fire Alarm")]
            ContactInputFireAlarm = 40,
            [System.ComponentModel.Description("Contact Input Disable Inputs")]
            ContactInputDisableInputs = 41,
            [System.ComponentModel.Description("Contact Input Disable Outputs")]
            ContactInputDisableOutputs = 42,
            [System.ComponentModel.Description("Contact Input Disable Inputs Outputs")]
            ContactInputDisableInputsOutputs = 43,
            [System.ComponentModel.Description("Contact Input Lamp Test")]
            ContactInputLampTest = 44,
            /// <summary>
            /// ConvSmoke and ConvHeat (45, 46) do not start with ConvNac, so a test on the ConvNac
            /// prefix leaves them out even though they sit among Conv-named members.
            /// </summary>
            [System.ComponentModel.Description("Conv Smoke")]
            ConvSmoke = 45,
            [System.ComponentModel.Description("Conv Heat")]
            ConvHeat = 46,
            [System.ComponentModel.Description("Contact Input Co Alarm")]
            ContactInputCoAlarm = 47,
            [System.ComponentModel.Description("Contact Input Co Supervisory")]
            ContactInputCoSupervisory = 48,
            [System.ComponentModel.Description("Contact Input Hvac Restart")]
            ContactInputHvacRestart = 49,
            [System.ComponentModel.Description("Addressable Relay Hvac Shutdown")]
            AddressableRelayHvacShutdown = 50,
            [System.ComponentModel.Description("Addressable Relay Reset Follower")]
            AddressableRelayResetFollower = 51,
            [System.ComponentModel.Description("Contact Input Med Alert")]
            ContactInputMedAlert = 52,
            [System.ComponentModel.Description("Contact Input Tornado Alert")]
            ContactInputTornadoAlert = 53,
            [System.ComponentModel.Description("Contact Input Process Alert")]
            ContactInputProcessAlert = 54,
            [System.ComponentModel.Description("Contact Input Security Alert")]
            ContactInputSecurityAlert = 55,
            [System.ComponentModel.Description("Conv Nac Sounder Base Power")]
            ConvNacSounderBasePower = 56,
            [System.ComponentModel.Description("Conv Nac Gentex Sync With T4")]
            ConvNacGentexSyncWithT4 = 57,

            /// <summary>
            /// No member is numbered 58, so the sequence jumps from 57 to 59. Casting 58 to this
            /// enum still compiles and runs, but Enum.IsDefined returns false, ToString yields "58"
            /// and no Description attribute can be found for it.
            /// </summary>
            [System.ComponentModel.Description("Smoke Control Open On Relay")]
            SmokeControlOpenOnRelay = 59,
            [System.ComponentModel.Description("Smoke Control Closed Off Relay")]
            SmokeControlClosedOffRelay = 60,
            [System.ComponentModel.Description("Contact Input Smoke Control On Status")]
            ContactInputSmokeControlOnStatus = 61,
            [System.ComponentModel.Description("Contact Input Smoke Control Off Status")]
            ContactInputSmokeControlOffStatus = 62,
            [System.ComponentModel.Description("Contact Input Smoke Control Manual Override")]
            ContactInputSmokeControlManualOverride = 63,
            [System.ComponentModel.Description("Contact Input Smoke Control Manual Open On")]
            ContactInputSmokeControlManualOpenOn = 64,
            [System.ComponentModel.Description("Contact Input Smoke Control Manual Closed Off")]
            ContactInputSmokeControlManualClosedOff = 65,
            [System.ComponentModel.Description("Smoke Control Open On Indicator")]
            SmokeControlOpenOnIndicator = 66,
            [System.ComponentModel.Description("Smoke Control Closed Off Indicator")]
            SmokeControlClosedOffIndicator = 67,
            [System.ComponentModel.Description("Smoke Control Normal Indicator")]
            SmokeControlNormalIndicator = 68,
            [System.ComponentModel.Description("Smoke Control Fault Indicator")]
            SmokeControlFaultIndicator = 69,
            [System.ComponentModel.Description("Input Selector Switch")]
            InputSelectorSwitch = 70,
            [System.ComponentModel.Description("Input Ecs")]
            InputEcs = 71,
            [System.ComponentModel.Description("Phone Circuit")]
            PhoneCircuit = 72,
            [System.ComponentModel.Description("Input Aux Input")]
            InputAuxInput = 73,
            [System.ComponentModel.Description("Input Aux Bg Music Active")]
            InputAuxBgMusicActive = 74,
            [System.ComponentModel.Description("Input Aux Input Paging Active")]
            InputAuxInputPagingActive = 75,
            [System.ComponentModel.Description("Contact Input Toggle Outputs")]
            ContactInputToggleOutputs = 76,
            [System.ComponentModel.Description("Conv Nac Wheelock Sync With T4")]
            ConvNacWheelockSyncWithT4 = 77,
            [System.ComponentModel.Description("Fsae Hoistway On Relay")]
            FsaeHoistwayOnRelay = 78,
            [System.ComponentModel.Description("Fsae Hoistway Off Relay")]
            FsaeHoistwayOffRelay = 79,
            [System.ComponentModel.Description("Contact Input Fsae Hoistway Manual On")]
            ContactInputFsaeHoistwayManualOn = 80,
            [System.ComponentModel.Description("Contact Input Fsae Hoistway Manual Off")]
            ContactInputFsaeHoistwayManualOff = 81,
            [System.ComponentModel.Description("Fsae Normal Temp Indicator")]
            FsaeNormalTempIndicator = 82,
            [System.ComponentModel.Description("Fsae Monitor Temp Indicator")]
            FsaeMonitorTempIndicator = 83,
            [System.ComponentModel.Description("Fsae Unsafe Temp Indicator")]
            FsaeUnsafeTempIndicator = 84,
            [System.ComponentModel.Description("Fsae Hoistway On Indicator")]
            FsaeHoistwayOnIndicator = 85,
            [System.ComponentModel.Description("Fsae Hoistway Auto Indicator")]
            FsaeHoistwayAutoIndicator = 86,
            [System.ComponentModel.Description("Fsae Hoistway Off Indicator")]
            FsaeHoistwayOffIndicator = 87,
            /// <summary>
            /// Numbering jumps from 87 to 100, so SplitModule and the Sensor members 101 to 104
            /// form a separate block. Any check by range must treat 88 to 99 as undefined.
            /// </summary>
            [System.ComponentModel.Description("Split Module")]
            SplitModule = 100,
            [System.ComponentModel.Description("Sensor Only")]
            SensorOnly = 101,
            [System.ComponentModel.Description("Sensor With Asb")]
            SensorWithAsb = 102,
            [System.ComponentModel.Description("Sensor With Arb")]
            SensorWithArb = 103,
            [System.ComponentModel.Description("Sensor With Duct Relay")]
            SensorWithDuctRelay = 104,
            /// <summary>
            /// Numbering jumps again to 200. These two members repeat the names of
            /// AddressableRelayHvacShutdown (50) and AddressableRelayResetFollower (51) with a
            /// Relay5 prefix, but they are distinct values, so a comparison against 50 does not
            /// match 200.
            /// </summary>
            [System.ComponentModel.Description("Relay 5 Addressable Relay Hvac Shutdown")]
            Relay5AddressableRelayHvacShutdown = 200,
            [System.ComponentModel.Description("Relay 5 Addressable Relay Reset Follower")]
            Relay5AddressableRelayResetFollower = 201
        }

        /// <summary>
        /// Numbered 1 to 26 with no gaps, so an int n is a defined member exactly when 1 &lt;= n
        /// &lt;= 26. For example, 0, the default, and 27 both fail that test. Like
        /// FunctionValuesEnum, this enum is not a flags enum, so each value is one point type.
        /// </summary>
        public enum PointTypeEnum
        {
            [System.ComponentModel.Description("Pad Pd")]
            PadPd = 1,
            [System.ComponentModel.Description("Pad Hd")]
            PadHd = 2,
            [System.ComponentModel.Description("Pad Cd")]
            PadCd = 3,
            [System.ComponentModel.Description("Pad Phd")]
            PadPhd = 4,
            /// <summary>
            /// Several types come in pairs that differ only by a Split suffix: PadPhd (4) and
            /// PadPhdSplit (5), PadPcd (6) and PadPcdSplit (7), PadPhcd (8) and PadPhcdSplit (9).
            /// Each is its own value, so code that handles one member of a pair does not cover the
            /// other.
            /// </summary>
            [System.ComponentModel.Description("Pad Phd Split")]
            PadPhdSplit = 5,
            [System.ComponentModel.Description("Pad Pcd")]
            PadPcd = 6,
            [System.ComponentModel.Description("Pad Pcd Split")]
            PadPcdSplit = 7,
            [System.ComponentModel.Description("Pad Phcd")]
            PadPhcd = 8,
            [System.ComponentModel.Description("Pad Phcd Split")]
            PadPhcdSplit = 9,
            [System.ComponentModel.Description("Pad Dd")]
            PadDd = 10,
            [System.ComponentModel.Description("Pad Sim")]
            PadSim = 11,
            [System.ComponentModel.Description("Pad Rm")]
            PadRm = 12,
            [System.ComponentModel.Description("Pad Nac")]
            PadNac = 13,
            [System.ComponentModel.Description("Pad Trti Split")]
            PadTrtiSplit = 14,
            [System.ComponentModel.Description("Pad Trti Cla Split")]
            PadTrtiClaSplit = 15,
            [System.ComponentModel.Description("Pad Dim Split")]
            PadDimSplit = 16,
            /// <summary>
            /// PadDimCla (17) has no Split suffix, while PadTrtiClaSplit (15) does. PadZmSplit and
            /// PadZmCla (19, 20) follow the same pairing as 16 and 17.
            /// </summary>
            [System.ComponentModel.Description("Pad Dim Cla")]
            PadDimCla = 17,
            [System.ComponentModel.Description("Pad Oroi Split")]
            PadOroiSplit = 18,
            [System.ComponentModel.Description("Pad Zm Split")]
            PadZmSplit = 19,
            [System.ComponentModel.Description("Pad Zm Cla")]
            PadZmCla = 20,
            [System.ComponentModel.Description("Pad Led")]
            PadLed = 21,
            [System.ComponentModel.Description("Pad Led K Split")]
            PadLedKSplit = 22,
            [System.ComponentModel.Description("Pad Sm Split")]
            PadSmSplit = 23,
            [System.ComponentModel.Description("Pad Rb")]
            PadRb = 24,
            [System.ComponentModel.Description("Pad Sb")]
            PadSb = 25,
            /// <summary>
            /// This is the highest value, 26, and the 1-to-26 range rule holds only while new
            /// members continue from 27.
            /// </summary>
            [System.ComponentModel.Description("Pad Ddr")]
            PadDdr = 26
        }
    }
}
