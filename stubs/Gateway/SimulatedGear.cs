// STAND-IN for the DALI gateway device, not the real thing: the physical control gears and input
// devices on a simulated gateway's DALI lines (see SimulatedGateway.cs for the protocol).

namespace Stubs.Gateway
{
    /// <summary>
    /// A physical control gear on a DALI line of a <see cref="SimulatedGateway"/>. Identity and
    /// capabilities are fixed when it is added; faults and battery data may be set by the host at any
    /// time; the values that the gateway drives (level, blink, inhibit, tests) are read-only here.
    /// </summary>
    public sealed class SimulatedGear
    {
        #region Members
        private volatile bool mLampFailure;
        private volatile bool mEcgFailure;
        private volatile bool mBatteryFailure;
        #endregion

        internal SimulatedGear(uint theLongAddress, byte theShortAddress, byte theType, byte theSubType, ulong theGtin,
                               byte theMinValue, ushort theMinColorTemp, ushort theMaxColorTemp, bool isEmergency)
        {
            LongAddress = theLongAddress;
            ShortAddress = theShortAddress;
            Type = theType;
            SubType = theSubType;
            Gtin = theGtin;
            MinValue = theMinValue;
            MinColorTemp = theMinColorTemp;
            MaxColorTemp = theMaxColorTemp;
            IsEmergency = isEmergency || (theType & 0x0F) == 1;
            BatteryCharge = 100;
            RatedDurationMinutes = 180;
        }

        #region Identity and capabilities

        /// <summary>The 24-bit random (long) address.</summary>
        public uint LongAddress { get; }

        /// <summary>The DALI short address 0..63, or 0xFF while the gear is not addressed.</summary>
        public byte ShortAddress { get; internal set; }

        /// <summary>The lamp type as the gateway reports it in EVG_Prop (e.g. 1 = emergency, 6 = LED, 8 = coloured).</summary>
        public byte Type { get; }

        /// <summary>The sub-type flags as the gateway reports them in EVG_Prop.</summary>
        public byte SubType { get; }

        /// <summary>The 48-bit GTIN.</summary>
        public ulong Gtin { get; }

        /// <summary>The physical minimum DALI level.</summary>
        public byte MinValue { get; }

        /// <summary>The lowest colour temperature (0 = no colour temperature control).</summary>
        public ushort MinColorTemp { get; }

        /// <summary>The highest colour temperature (0 = no colour temperature control).</summary>
        public ushort MaxColorTemp { get; }

        /// <summary>Whether the gear is an emergency converter (given, or lamp type 1 in the low nibble).</summary>
        public bool IsEmergency { get; }

        #endregion

        #region Faults and emergency data (set by the host)

        /// <summary>The lamp is broken (the gear still answers).</summary>
        public bool LampFailure { get => mLampFailure; set => mLampFailure = value; }

        /// <summary>The gear itself is broken: it no longer answers on the DALI line.</summary>
        public bool EcgFailure { get => mEcgFailure; set => mEcgFailure = value; }

        /// <summary>The emergency battery is broken.</summary>
        public bool BatteryFailure { get => mBatteryFailure; set => mBatteryFailure = value; }

        /// <summary>The emergency battery's charge in percent (default 100).</summary>
        public byte BatteryCharge { get; set; }

        /// <summary>The rated emergency duration in minutes (default 180).</summary>
        public ushort RatedDurationMinutes { get; set; }

        /// <summary>The accumulated emergency operation time of the lamp in minutes (duration tests add to it).</summary>
        public uint EmergencyLampMinutes { get; set; }

        /// <summary>The run hours counter.</summary>
        public uint RunHours { get; set; }

        /// <summary>The seconds since the run hours counter last advanced (0..3599).</summary>
        public ushort RunSeconds { get; set; }

        #endregion

        #region State driven by the gateway

        /// <summary>Whether the gear answers on the DALI line (it does unless <see cref="EcgFailure"/>).</summary>
        public bool IsAnswering => !mEcgFailure;

        /// <summary>The last value set through KNX (0..255).</summary>
        public byte KnxValue { get; internal set; }

        /// <summary>The DALI level that follows from <see cref="KnxValue"/> (0, or MinValue..254).</summary>
        public byte DaliValue { get; internal set; }

        /// <summary>Whether the gear is blinking (identification).</summary>
        public bool IsBlinking { get; internal set; }

        /// <summary>Whether the emergency converter is inhibited.</summary>
        public bool IsInhibited { get; internal set; }

        /// <summary>The command code of the emergency test that is running (0x14..0x17), or 0.</summary>
        public byte RunningTest { get; internal set; }

        /// <summary>Failure bits latched by the last tests (0x02 duration, 0x40 function test failed, 0x80 duration test failed).</summary>
        public byte LatchedTestFailures { get; internal set; }

        /// <summary>Whether a function test was completed (its result is valid).</summary>
        public bool FunctionTestDone { get; internal set; }

        /// <summary>Whether a duration test was completed (its result is valid).</summary>
        public bool DurationTestDone { get; internal set; }

        #endregion

        /// <summary>
        /// The emergency failure byte (DALI emergency style): 0x02 battery duration failure,
        /// 0x04 battery failure, 0x08 emergency lamp failure, 0x40 function test failed,
        /// 0x80 duration test failed.
        /// </summary>
        public byte EmergencyFailureBits =>
            (byte)(LatchedTestFailures | (mLampFailure ? 0x08 : 0) | (mBatteryFailure ? 0x04 : 0));

        /// <inheritdoc/>
        public override string ToString() => $"Gear {LongAddress:X6} @{ShortAddress} type {Type}";
    }

    /// <summary>A physical DALI input device (sensor, push button) on a line of a <see cref="SimulatedGateway"/>.</summary>
    public sealed class SimulatedInput
    {
        private volatile bool mIsAnswering = true;

        internal SimulatedInput(uint theLongAddress, byte[] theInstanceTypes, ulong theGtin)
        {
            LongAddress = theLongAddress;
            InstanceTypes = (byte[])theInstanceTypes.Clone();
            InstanceValues = new int[theInstanceTypes.Length];
            Gtin = theGtin;
            ShortAddress = 0xFF;
        }

        /// <summary>The 24-bit random (long) address.</summary>
        public uint LongAddress { get; }

        /// <summary>The input short address 0..63, or 0xFF while the device is not addressed.</summary>
        public byte ShortAddress { get; internal set; }

        /// <summary>The instance types (0 generic, 1 push button, 2 value, 3 motion, 4 brightness), one per instance.</summary>
        public byte[] InstanceTypes { get; }

        /// <summary>The current value of each instance (the status the gateway reports in 233), set by the host.</summary>
        public int[] InstanceValues { get; }

        /// <summary>The 48-bit GTIN.</summary>
        public ulong Gtin { get; }

        /// <summary>Whether the device answers on the DALI line (default true).</summary>
        public bool IsAnswering { get => mIsAnswering; set => mIsAnswering = value; }

        /// <inheritdoc/>
        public override string ToString() => $"Input {LongAddress:X6} @{ShortAddress} ({InstanceTypes.Length} instances)";
    }
}
