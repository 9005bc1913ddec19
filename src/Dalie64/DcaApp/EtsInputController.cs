using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Xml;
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Class handling the JSonschema-XML parameter configuration of EIB device input controllers. The XML configuration comes from Json
    /// schema converter using the bundle file of KNXproduct language files. Please, refer to Schema2Converter for input controller
    /// (macro device) descriptor conversion.
    /// </summary>
    public abstract class EtsInputController : ControllerItem, IEtsItem
    {
        /// <summary>Membrane input KO.</summary>
        public static readonly byte ETS_INPUT_MD = 0;
        /// <summary>Pushbutton input KO.</summary>
        public static readonly byte ETS_INPUT_PB = 1;
        /// <summary>Generic input KO.</summary>
        public static readonly byte ETS_INPUT_GI = 2;
        /// <summary>Feedback input KO.</summary>
        public static readonly byte ETS_INPUT_FB = 3;
        /// <summary>No controller type defined.</summary>
        public static readonly byte ETS_INPUT_NONE = 7;

        /// <summary>Reference constant for number of ets instance space constants.</summary>
        public static readonly ushort MAX_ETS_INSTANCES = 8;

        /// <summary>Data consumption for collection of input instances.</summary>
        private int mConsumption;

        /// <summary>Collection of input instances. Initial count is 0, and adjusted at ProjectLoading/loading memory state dalie64.</summary>
        internal ObservableCollection<IEtsInput> mItems;

        /// <summary>Gets or sets the effective number of instances of a Dalie64 device.</summary>
        public abstract int NumberOfInstances { get; set; }

        /// <summary>Process the instance number of the ETS project file and assign the parameter list.</summary>
        /// <param name="theItemsNum">Instance number key read from ETS project file.</param>
        public abstract int EtsInstanceNumber(int theItemsNum);

        /// <summary>Add instance parameter from ETS project file to the list of the input controller.</summary>
        /// <param name="theName">Parameter name from ETS project file.</param>
        /// <param name="theParameter">The ETS parameter instance.</param>
        public abstract ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter, DeviceWrapper theDevice = null);

        /// <summary>Initialises parameter tree from ETS project file.</summary>
        public abstract void InitProperties();

        /// <summary>Sets the instance count due to size coded in device macro defined descriptor.</summary>
        public abstract void SetCodedInstanceCount(byte theCode);

        /// <summary>Constructor of the input controller instance and its instances. Called from DLT device object constructor (DevInput).</summary>
        /// <param name="theParent">Reference to Dalie64 project device administration object (DeviceWrapper).</param>
        /// <param name="theIndex">DALI device address and ETS index of the current instance of this class.</param>
        public EtsInputController(DeviceWrapper theParent, int theIndex) : base(theParent, theIndex)
        {
            mConsumption = 0;
            // The handler is attached once here. Dispose detaches it before clearing, so the Reset
            // raised by Clear is not handled.
            mItems = new AsyncObservableCollection<IEtsInput>();
            mItems.CollectionChanged += Items_CollectionChanged;
        }

        /// <summary>Gets or sets the bus current consumption of the Dalie64 KNX Device in EIS power number representaion.</summary>
        public int Consumption
        {
            get
            {
                return mConsumption;
            }
            set
            {
                if (mConsumption != value)
                {
                    mConsumption = value;
                    NotifyPropertyChanged("Consumption");
                }
            }
        }

        /// <summary>Gets the collection of Input Instances for binding the items list of the DeviceForm.</summary>
        internal ObservableCollection<IEtsInput> InputItems
        {
            get
            {
                return mItems;
            }
        }

        /// <summary>Gets whether instance collection is empty.</summary>
        public bool IsEmpty
        {
            get
            {
                return mItems.Count == 0;
            }
        }

        /// <summary>Dispose: Clear Instance items of input device.</summary>
        public override void Dispose()
        {
            if (mItems != null)
            {
                mItems.CollectionChanged -= Items_CollectionChanged;
                mItems.Clear();
                mItems = null;
            }
            base.Dispose();
        }

        /// <summary>Gets the type number of class, overridden in instance level.</summary>
        public virtual int Type
        {
            get
            {
                // Base controllers report ETS_INPUT_NONE (7). Derived input types override this.
                return ETS_INPUT_NONE;
            }
        }

        /// <summary>Synchronize instance to actual device search result.</summary>
        /// <param name="theInstance">Reference to Dalie64 IEtsInput instance interface.</param>
        internal virtual void SyncInstance(IEtsInput theInstance)
        {
        }

        /// <summary>Unlink all sub instances.</summary>
        /// <param name="doNew">Whether new instance interfaces should be generated for the controller.</param>
        public virtual void UnlinkInstances(bool doNew = false)
        {
            // Every item must be an EtsInstance, otherwise the cast throws. After Dispose, mItems
            // is null.
            foreach (var theItem in mItems)
                ((EtsInstance) theItem).ClearLink(doNew);

            NotifyPropertyChanged("InputItems");
        }

        /// <summary>Initializes associated input control. Called from Input device Init function.</summary>
        public virtual void Init()
        {
            // The collection is null after Dispose, hence the check before clearing.
            if (mItems != null)
                mItems.Clear();

            Consumption = 0;
        }

        /// <summary>Write device object to generated XML element child appended to doc.</summary>
        /// <returns>The associated XmlElement to append own, descendant XML data.</returns>
        /// <param name="doc">XML document to append the element children.</param>
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement theElement = base.ToXml(theDevice, doc);
            XmlAttribute theAttrib = doc.CreateAttribute("consumption");
            theAttrib.Value = Consumption.ToString();
            theElement.Attributes.Append(theAttrib);

            return theElement;
        }

        /// <summary>Fill the device adresses based in the device group configurations with attribute values read from project file.</summary>
        /// <param name="theDevice">Reference to Dalie64 project device administration object (DeviceWrapper).</param>
        /// <param name="element">The from project file generated child element to fill in the project file tree.</param>
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement element)
        {
            base.InitWithXml(theDevice, element);
            XmlAttribute theChild = element.Attributes["consumption"];
            // Negative or unparsable values are ignored, so the current consumption is kept.
            if (theChild != null && !string.IsNullOrEmpty(theChild.Value) && int.TryParse(theChild.Value, out int theValue) && theValue >= 0)
                Consumption = theValue;
        }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>Delegate event handler at collection change notifications.</summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Guards against notifications arriving after Dispose has set the collection to null.
            if (mItems == null)
                return;

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // IsEmpty is raised only when the added items make up the whole collection,
                    // which means it was empty before. For example, adding 1 item to an empty list
                    // gives a count of 1.
                    if (e.NewItems.Count == mItems.Count)
                        NotifyPropertyChanged("IsEmpty");
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Removing items raises IsEmpty only when the collection becomes empty.
                    // Replace and Move never raise it.
                    if (mItems.Count == 0)
                        NotifyPropertyChanged("IsEmpty");
                    break;
                case NotifyCollectionChangedAction.Reset:
                    NotifyPropertyChanged("IsEmpty");
                    break;
            }
            NotifyPropertyChanged("InputItems");
        }
    }
}
