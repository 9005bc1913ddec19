using System;
using System.Xml;

namespace Dalie64.DcaApp.Reports
{
    /// <summary>
    /// One row of the report: the test state and test result of an emergency gear.
    /// The test result is the gateway's TestResult entry (10 bytes):
    /// [kind: command code of the test, 0 = no result][result: 0 passed, 1 failed]
    /// [failure bits: 0x02 battery duration, 0x04 battery, 0x08 lamp, 0x40 FT, 0x80 DT]
    /// [battery charge %][duration min u16 LE][lamp hours u16 LE][day][month].
    /// </summary>
    public class ReportItem : ViewModelBase
    {
        #region Constants
        private const byte FAILURE_BATTERY_DURATION = 0x02;
        private const byte FAILURE_BATTERY = 0x04;
        private const byte FAILURE_LAMP = 0x08;
        #endregion

        #region Variables
        /// <summary>
        /// Converter status; null until it has been read from the gateway.
        /// </summary>
        private ETSParameters.ConvStatusProp? mStatus;
        private byte mFailures;
        private byte mDay;
        private byte mMonth;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates a report row.
        /// </summary>
        /// <param name="theGroupIndex">Group index of the gear.</param>
        /// <param name="theEcgIndex">Gear index, 0-63; the converter status and test result entry is this + 1.</param>
        /// <param name="theEcgName">Gear display name.</param>
        /// <param name="theData">Test result entry, 10 bytes.</param>
        public ReportItem(int theGroupIndex, int theEcgIndex, string theEcgName, byte[] theData)
        {
            GroupIndex = theGroupIndex;
            Index = theEcgIndex;
            Name = theEcgName;
            updateData(theData);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Group index of the gear.
        /// </summary>
        public int GroupIndex { get; private set; }

        /// <summary>
        /// Gear index, 0-63.
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Gear display name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Kind of the last test; None when the gear has no test result.
        /// </summary>
        public Report.TestMode Test { get; private set; }

        /// <summary>
        /// The last test failed.
        /// </summary>
        public bool Failed { get; private set; }

        /// <summary>
        /// The last test found the lamp broken.
        /// </summary>
        public bool LampFailure
        {
            get { return (mFailures & FAILURE_LAMP) != 0; }
        }

        /// <summary>
        /// The last test found the battery broken or too weak for the rated duration.
        /// </summary>
        public bool BatteryFailure
        {
            get { return (mFailures & (FAILURE_BATTERY | FAILURE_BATTERY_DURATION)) != 0; }
        }

        /// <summary>
        /// Battery charge in percent at the last test.
        /// </summary>
        public int BatteryCharge { get; private set; }

        /// <summary>
        /// Emergency duration measured by the last duration test, in minutes.
        /// </summary>
        public int Duration { get; private set; }

        /// <summary>
        /// Accumulated emergency lamp operation time, in hours.
        /// </summary>
        public int LampHours { get; private set; }

        /// <summary>
        /// Day and month of the last test; empty when the gear has no test result.
        /// </summary>
        public string TestDate
        {
            get { return (Test == Report.TestMode.None) ? string.Empty : String.Format("{0:d2}.{1:d2}.", mDay, mMonth); }
        }

        /// <summary>
        /// Converter state; Unknown until the status has been read.
        /// </summary>
        public ETSParameters.ConvMachineState State
        {
            get { return mStatus.HasValue ? mStatus.Value.State : ETSParameters.ConvMachineState.Unknown; }
        }

        /// <summary>
        /// A function test is pending (converter status flag).
        /// </summary>
        public bool IsPendingFT
        {
            get { return mStatus.HasValue && (mStatus.Value.Flags & ETSParameters.ConvMachineFlags.FT_Pending) != 0; }
        }

        /// <summary>
        /// A function test is running.
        /// </summary>
        public bool IsRunningFT
        {
            get { return State == ETSParameters.ConvMachineState.FT_Running; }
        }

        /// <summary>
        /// A duration test is pending (converter status flag).
        /// </summary>
        public bool IsPendingDT
        {
            get { return mStatus.HasValue && (mStatus.Value.Flags & ETSParameters.ConvMachineFlags.DT_Pending) != 0; }
        }

        /// <summary>
        /// A duration test is running.
        /// </summary>
        public bool IsRunningDT
        {
            get { return State == ETSParameters.ConvMachineState.DT_Running; }
        }

        /// <summary>
        /// The status should be read: it never was, or a test was pending or running.
        /// </summary>
        public bool UpdateRecommended
        {
            get { return !mStatus.HasValue || IsPendingFT || IsRunningFT || IsPendingDT || IsRunningDT; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Writes the row as a TestResult element.
        /// </summary>
        /// <param name="theDocument">Document the element is created in.</param>
        /// <returns>The element.</returns>
        public XmlElement ToXml(XmlDocument theDocument)
        {
            XmlElement element = theDocument.CreateElement("TestResult");

            element.SetAttribute("index", Index.ToString());
            element.SetAttribute("group", GroupIndex.ToString());
            element.SetAttribute("name", Name);
            element.SetAttribute("test", Test.ToString());
            element.SetAttribute("failed", Failed.ToString());
            element.SetAttribute("lamp-failure", LampFailure.ToString());
            element.SetAttribute("battery-failure", BatteryFailure.ToString());
            element.SetAttribute("battery-charge", BatteryCharge.ToString());
            element.SetAttribute("duration", Duration.ToString());
            element.SetAttribute("lamp-hours", LampHours.ToString());
            element.SetAttribute("date", TestDate);
            element.SetAttribute("state", State.ToString());

            return element;
        }

        /// <summary>
        /// Takes the converter status read from the gateway.
        /// </summary>
        /// <param name="theData">ConverterStatus entry, 5 bytes.</param>
        public void updateState(byte[] theData)
        {
            mStatus = Utils.ToStructure<ETSParameters.ConvStatusProp>(theData);

            NotifyPropertyChanged("State");
            NotifyPropertyChanged("IsPendingFT");
            NotifyPropertyChanged("IsRunningFT");
            NotifyPropertyChanged("IsPendingDT");
            NotifyPropertyChanged("IsRunningDT");
            NotifyPropertyChanged("UpdateRecommended");
        }

        /// <summary>
        /// Takes the test result read from the gateway.
        /// </summary>
        /// <param name="theData">TestResult entry, 10 bytes.</param>
        public void updateData(byte[] theData)
        {
            switch ((ETSParameters.DeviceCommand)theData[0])
            {
                case ETSParameters.DeviceCommand.ConverterTest:
                    Test = Report.TestMode.FunctionalTest;
                    break;
                case ETSParameters.DeviceCommand.ShortDurationTest:
                case ETSParameters.DeviceCommand.LongDurationTest:
                    Test = Report.TestMode.DurationTest;
                    break;
                case ETSParameters.DeviceCommand.BatteryTest:
                    Test = Report.TestMode.BatteryTest;
                    break;
                default:
                    Test = Report.TestMode.None;
                    break;
            }
            Failed = (theData[1] != 0);
            mFailures = theData[2];
            BatteryCharge = theData[3];
            Duration = BitConverter.ToUInt16(theData, 4);
            LampHours = BitConverter.ToUInt16(theData, 6);
            mDay = theData[8];
            mMonth = theData[9];

            NotifyPropertyChanged("Test");
            NotifyPropertyChanged("Failed");
            NotifyPropertyChanged("LampFailure");
            NotifyPropertyChanged("BatteryFailure");
            NotifyPropertyChanged("BatteryCharge");
            NotifyPropertyChanged("Duration");
            NotifyPropertyChanged("LampHours");
            NotifyPropertyChanged("TestDate");
        }
        #endregion
    }
}
