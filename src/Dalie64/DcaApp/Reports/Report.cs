/*
 * Decodes a ten-byte test summary buffer into device counts, error counts and failure percentages,
 * and keeps a list of per-group report items that can be written out as XML. The constructor runs
 * Refresh on its buffer, which clears the list and fills the header properties. Items are then
 * appended one at a time through addReportItem. Both paths raise property-change notifications, so
 * a bound view picks up the counts, the list and the HasItems flag. Serialize walks the current
 * items and wraps each item's own XML under a dated root element.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;

namespace Dalie64.DcaApp.Reports
{
    /// <summary>
    /// Contains test report details.
    /// </summary>
    public class Report: ViewModelBase
    {
        /// <summary>
        /// Each mode carries a short code in its Description attribute, and None carries a question
        /// mark.
        /// </summary>
        public enum TestMode
        {
            [Description("?")]
            None,

            [Description("FT")]
            FunctionalTest,

            [Description("DT")]
            DurationTest,

            [Description("BT")]
            BatteryTest,
        }

        #region Variables
        /// <summary>
        /// Created once in the constructor and afterwards only cleared or appended to, so the
        /// collection that Items hands out stays the same object across refreshes.
        /// </summary>
        private AsyncObservableCollection<ReportItem> mItems;
        #endregion

        #region Constructor
        public Report(Byte[] theData)
        {
            mItems = new AsyncObservableCollection<ReportItem>();

            // Refresh fills the header properties and raises their notifications; with a null or
            // short buffer the properties stay at their default of zero.
            Refresh(theData);
        }
        #endregion

        #region Properties
        public ICollection<ReportItem> Items
        {
            get
            {
                return mItems;
            }
        }

        /// <summary>
        /// Indicates that test done.
        /// </summary>
        public Boolean HasItems
        {
            get
            {
                return mItems.Count > 0;
            }
        }

        /// <summary>
        /// Lamps number.
        /// </summary>
        public byte LampCount
        {
            get; 
            private set;
        }

        /// <summary>
        /// Gear devices number.
        /// </summary>
        public byte EcgCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Downstream converters number.
        /// </summary>
        public byte ConverterCount 
        {
            get; 
            private set;
        }
        
        /// <summary>
        /// Lamps with error detected number.
        /// </summary>
        public byte LampErrorCount
        {
            get; 
            private set;
        }

        /// <summary>
        /// Gear devices with error detected number.
        /// </summary>
        public byte EcgErrorCount 
        {
            get;
            private set;
        }

        /// <summary>
        /// Converters with error detected number.
        /// </summary>
        public byte ConverterErrorCount 
        {
            get; 
            private set;
        }

        /// <summary>
        /// Lamp failure rate.
        /// </summary>
        public Int32 LampFailRate
        {
            get; 
            private set;
        }

        /// <summary>
        /// Gear device failure rate.
        /// </summary>
        public Int32 EcgFailRate
        {
            get; 
            private set;
        }

        /// <summary>
        /// Downstream converter failure rate.
        /// </summary>
        public Int32 ConverterFailRate
        {
            get; 
            private set;
        }

        /// <summary>
        /// Overall failure rate.
        /// </summary>
        public Int32 TotalFailRate
        {
            get; 
            private set;
        }
        
        #endregion

        #region Methods
        /// <summary>
        /// Add report lamp item.
        /// </summary>
        /// <param name="theIndex">Group index, 0-15.</param>
        /// <param name="theEcgIndex">ECG index 0-64.</param>
        /// <param name="theEcgName">Ecg display name.</param>
        /// <param name="theData">Group data buffer.</param>
        public void addReportItem(Int32 theIndex, Int32 theEcgIndex, String theEcgName, ref Byte[] theData)
        {
            // Item buffers that are null or shorter than ten bytes are dropped without an error or
            // a notification.
            if ((theData != null) && (theData.Length >= 10))
            {
                mItems.Add(new ReportItem(theIndex, theEcgIndex, theEcgName, theData));
                NotifyPropertyChanged("Items");
                // HasItems changes value only on the step from zero to one item, so later adds
                // skip that notification.
                if (mItems.Count == 1)
                {
                    NotifyPropertyChanged("HasItems");
                }
            }
        }

        /// <summary>
        /// Refresh report items.
        /// </summary>
        /// <param name="theData">Buffer containing report with 10 bytes.</param>
        public void Refresh(Byte[] theData)
        {
            // The list is cleared even when the buffer is rejected, so a bad buffer empties the
            // report but keeps the counts and rates of the previous call.
            mItems.Clear();
            if ((theData != null) && (theData.Length >= 10))
            {
                // Bytes 0 to 5 are counts limited to 0..64; a byte above 64, such as 200, is
                // stored as 0 rather than clamped to 64.
                LampCount = (byte)(((theData[0]) >=0 ) && ((theData[0]) <= 64) ? (theData[0]) : 0);
                EcgCount = (byte)(((theData[1]) >= 0) && ((theData[1]) <= 64) ? (theData[1]) : 0);
                ConverterCount = (byte)(((theData[2]) >= 0) && ((theData[2]) <= 64) ? (theData[2]) : 0);
                LampErrorCount = (byte)(((theData[3]) >= 0) && ((theData[3]) <= 64) ? (theData[3]) : 0);
                EcgErrorCount = (byte)(((theData[4]) >= 0) && ((theData[4]) <= 64) ? (theData[4]) : 0);
                ConverterErrorCount = (byte)(((theData[5]) >= 0) && ((theData[5]) <= 64) ? (theData[5]) : 0);

                // Bytes 6 to 9 are scaled from 0..255 to a whole percentage: 128 * 100 / 255 =
                // 50.2 rounds to 50, and 255 gives 100.
                LampFailRate = (int)Math.Round((theData[6] & 0xFF) * 100d / 255d);
                EcgFailRate = (int)Math.Round((theData[7] & 0xFF) * 100d / 255d);
                ConverterFailRate = (int)Math.Round((theData[8] & 0xFF) * 100d / 255d);
                TotalFailRate = (int)Math.Round((theData[9] & 0xFF) * 100d / 255d);

                NotifyPropertyChanged("LampCount");
                NotifyPropertyChanged("EcgCount");
                NotifyPropertyChanged("ConverterCount");
                NotifyPropertyChanged("LampErrorCount");
                NotifyPropertyChanged("EcgErrorCount");
                NotifyPropertyChanged("ConverterErrorCount");
                NotifyPropertyChanged("LampFailRate");
                NotifyPropertyChanged("EcgFailRate");
                NotifyPropertyChanged("ConverterFailRate");
                NotifyPropertyChanged("TotalFailRate");
            }
            // Raised on every call, including rejected buffers, because the item list was cleared
            // above.
            NotifyPropertyChanged("HasItems");
            NotifyPropertyChanged("Items");
        }

        /// <summary>
        /// Serialize report items into XML format.
        /// </summary>
        /// <returns>XML document.</returns>
        public XmlDocument Serialize()
        {
            // The stamp is the local time at serialization, formatted with the current culture's
            // short date and long time patterns.
            DateTime theDate = DateTime.Now;

            XmlDocument doc = new XmlDocument();
            XmlElement rootElement = doc.CreateElement("Report");

            rootElement.SetAttribute("create-date", theDate.ToShortDateString());
            rootElement.SetAttribute("create-time", theDate.ToLongTimeString());

            doc.AppendChild(rootElement);

            XmlElement thetestElem = doc.CreateElement("TestResults");
            rootElement.AppendChild(thetestElem);

            //Save test results
            foreach (ReportItem theItem in Items)
            {
                // Each item builds its own element against this document so that it can be
                // appended here.
                thetestElem.AppendChild(theItem.ToXml(doc));
            }

            return doc;
        }
        #endregion
    }
}
