using System;
using System.Xml;

namespace Dalie64.DcaApp.Reports
{
    /// <summary>
    /// One row of the report: the test state and test result of an emergency gear.
    /// </summary>
    public class ReportItem : ViewModelBase
    {
        public ReportItem(int theGroupIndex, int theEcgIndex, string theEcgName, byte[] theData)
        {
            GroupIndex = theGroupIndex;
            Index = theEcgIndex;
            Name = theEcgName;
            updateData(theData);
        }

        public int GroupIndex { get; private set; }

        public int Index { get; private set; }

        public string Name { get; private set; }

        public bool IsPendingFT => throw new NotImplementedException();

        public bool IsRunningFT => throw new NotImplementedException();

        public bool IsPendingDT => throw new NotImplementedException();

        public bool IsRunningDT => throw new NotImplementedException();

        public bool UpdateRecommended => throw new NotImplementedException();

        public XmlElement ToXml(XmlDocument theDocument) => throw new NotImplementedException();

        public void updateState(byte[] theData) => throw new NotImplementedException();

        public void updateData(byte[] theData) => throw new NotImplementedException();
    }
}
