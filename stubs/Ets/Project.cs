// STAND-IN for the ETS host SDK, not the real thing: the project side (project, devices, parameter
// instances, modules, binary data) as far as the add-in uses it, written from the add-in's call
// sites only. A host (the example host, the tests) builds a project with one gateway device through
// the public constructors and setters here.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Knx.Ets.Sdk.Api.Communication;
using Knx.Ets.Sdk.Product;

namespace Knx.Ets.Sdk.Project
{
    #region DomObject

    /// <summary>
    /// Base of the project's objects: an object that tells when one of its properties changes.
    /// </summary>
    public class DomObject : INotifyPropertyChanged
    {
        /// <summary>Raised after a property of this object changed.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raises <see cref="PropertyChanged"/> for the named property.</summary>
        /// <param name="thePropertyName">The name of the changed property.</param>
        protected void NotifyPropertyChanged(string thePropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(thePropertyName));
        }
    }

    #endregion

    #region Project

    /// <summary>An open project: its name, its devices and the data that add-ins keep in it.</summary>
    public class Project : DomObject
    {
        private readonly ProjectRoot mRoot;

        /// <summary>Creates an empty project.</summary>
        /// <param name="theName">The project's name.</param>
        public Project(string theName)
        {
            Name = theName;
            AddinData = new AddinDataCollection();
            Devices = new List<Device>();
            mRoot = new ProjectRoot();
        }

        /// <summary>The project's name.</summary>
        public string Name { get; }

        /// <summary>Data that add-ins keep in the project, by key (e.g. "ProjectNotes").</summary>
        public AddinDataCollection AddinData { get; }

        /// <summary>The devices of the project (filled by the host).</summary>
        public IList<Device> Devices { get; }

        /// <summary>The root of the project's object tree; it answers whether a device can be reached.</summary>
        public ProjectRoot Root => mRoot;
    }

    /// <summary>The root of a project's object tree.</summary>
    public class ProjectRoot
    {
        /// <summary>
        /// Whether the host could open a connection to the device: a bus access is set
        /// (<see cref="BusAccess.Current"/>) and the device has an individual address.
        /// </summary>
        /// <param name="theDevice">The device.</param>
        /// <returns>True when a connection can be tried.</returns>
        public bool IsConnectionAvailable(Device theDevice)
        {
            return BusAccess.Current != null && theDevice != null && theDevice.HasIndividualAddress;
        }
    }

    /// <summary>One piece of add-in data kept in the project.</summary>
    public class AddinDataItem
    {
        /// <summary>Creates an item.</summary>
        /// <param name="theKey">The item's key.</param>
        /// <param name="theData">The item's bytes.</param>
        public AddinDataItem(string theKey, byte[] theData)
        {
            Key = theKey;
            Data = theData;
        }

        /// <summary>The item's key.</summary>
        public string Key { get; }

        /// <summary>The item's bytes.</summary>
        public byte[] Data { get; set; }
    }

    /// <summary>The add-in data of a project, by key. Reading a missing key gives null.</summary>
    public class AddinDataCollection : IEnumerable<AddinDataItem>
    {
        private readonly Dictionary<string, AddinDataItem> mItems = new Dictionary<string, AddinDataItem>();

        /// <summary>The item with the key, or null when there is none.</summary>
        /// <param name="theKey">The key.</param>
        public AddinDataItem this[string theKey]
        {
            get
            {
                AddinDataItem theItem;
                return theKey != null && mItems.TryGetValue(theKey, out theItem) ? theItem : null;
            }
        }

        /// <inheritdoc/>
        public IEnumerator<AddinDataItem> GetEnumerator() => mItems.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    #endregion

    #region Device

    /// <summary>
    /// A device of the project: its name, product, individual address, parameters, module instances
    /// and the binary data that add-ins store with it.
    /// </summary>
    public class Device : DomObject
    {
        private string mName;
        private string mIndividualAddress;

        /// <summary>Creates a device without parameters and modules.</summary>
        /// <param name="theName">The device's name (may be empty; then the product description is shown).</param>
        /// <param name="theProduct">The device's catalogue entry (null gives an empty description).</param>
        /// <param name="theIndividualAddress">The device's individual address, e.g. "1.1.10" (null or empty = none).</param>
        public Device(string theName, ProductInfo theProduct = null, string theIndividualAddress = null)
        {
            mName = theName;
            Product = theProduct ?? new ProductInfo(string.Empty);
            mIndividualAddress = theIndividualAddress;
            ParameterInstanceRefs = new List<ParameterInstanceRef>();
            ModuleInstances = new ObservableCollection<ModuleInstance>();
            BinaryDatas = new DeviceBinaryDataCollection();
        }

        /// <summary>The device's name.</summary>
        public string Name
        {
            get => mName;
            set
            {
                if (mName != value)
                {
                    mName = value;
                    NotifyPropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>The device's catalogue entry.</summary>
        public ProductInfo Product { get; }

        /// <summary>The device's individual address, e.g. "1.1.10"; null or empty when it has none.</summary>
        public string IndividualAddress
        {
            get => mIndividualAddress;
            set
            {
                if (mIndividualAddress != value)
                {
                    mIndividualAddress = value;
                    NotifyPropertyChanged(nameof(IndividualAddress));
                    NotifyPropertyChanged(nameof(HasIndividualAddress));
                }
            }
        }

        /// <summary>Whether the device has an individual address.</summary>
        public bool HasIndividualAddress => !string.IsNullOrEmpty(mIndividualAddress);

        /// <summary>The device-level parameter instances (filled by the host).</summary>
        public IList<ParameterInstanceRef> ParameterInstanceRefs { get; }

        /// <summary>
        /// The device's module instances. Adding or removing one raises CollectionChanged, as the
        /// host does when the user changes the number of modules.
        /// </summary>
        public ObservableCollection<ModuleInstance> ModuleInstances { get; }

        /// <summary>Binary data stored with the device, by name.</summary>
        public DeviceBinaryDataCollection BinaryDatas { get; }
    }

    /// <summary>A named block of bytes that an add-in stores with a device.</summary>
    public class DeviceBinaryData
    {
        /// <summary>Creates an empty block.</summary>
        /// <param name="theName">The block's name.</param>
        public DeviceBinaryData(string theName)
        {
            Name = theName;
        }

        /// <summary>The block's name.</summary>
        public string Name { get; }

        /// <summary>The block's bytes (null until set).</summary>
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// The binary data of a device, by name. Reading a missing name throws
    /// <see cref="KeyNotFoundException"/>, which the add-in catches.
    /// </summary>
    public class DeviceBinaryDataCollection : IEnumerable<DeviceBinaryData>
    {
        private readonly List<DeviceBinaryData> mItems = new List<DeviceBinaryData>();

        /// <summary>The block with the name.</summary>
        /// <param name="theName">The name.</param>
        /// <exception cref="KeyNotFoundException">No block has that name.</exception>
        public DeviceBinaryData this[string theName]
        {
            get
            {
                var theItem = Find(theName);
                if (theItem == null)
                {
                    throw new KeyNotFoundException("No binary data named '" + theName + "'.");
                }
                return theItem;
            }
        }

        /// <summary>The number of blocks.</summary>
        public int Count => mItems.Count;

        /// <summary>Adds an empty block.</summary>
        /// <param name="theName">The block's name.</param>
        /// <returns>The new block.</returns>
        /// <exception cref="ArgumentException">A block with that name exists already.</exception>
        public DeviceBinaryData Add(string theName)
        {
            if (theName == null) throw new ArgumentNullException(nameof(theName));
            if (Find(theName) != null)
            {
                throw new ArgumentException("Binary data named '" + theName + "' exists already.", nameof(theName));
            }
            var theItem = new DeviceBinaryData(theName);
            mItems.Add(theItem);
            return theItem;
        }

        /// <summary>Removes a block.</summary>
        /// <param name="theItem">The block.</param>
        public void Delete(DeviceBinaryData theItem)
        {
            mItems.Remove(theItem);
        }

        /// <inheritdoc/>
        public IEnumerator<DeviceBinaryData> GetEnumerator() => mItems.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private DeviceBinaryData Find(string theName)
        {
            return mItems.Find(theItem => string.Equals(theItem.Name, theName, StringComparison.Ordinal));
        }
    }

    #endregion

    #region Parameters and modules

    /// <summary>
    /// A parameter of a device (or of one of its module instances) with its current value. Setting
    /// a different value raises PropertyChanged("Value"), as the host does when the user edits it.
    /// </summary>
    public class ParameterInstanceRef : DomObject
    {
        private object mValue;
        private bool mIsActive = true;

        /// <summary>Creates a parameter instance.</summary>
        /// <param name="theUniqueId">The instance's id, e.g. "M-0001_A-0001-01-0000_MD-1_P-12_R-3".</param>
        /// <param name="theParameterRef">The referenced parameter.</param>
        /// <param name="theValue">The initial value.</param>
        public ParameterInstanceRef(string theUniqueId, ParameterRef theParameterRef, object theValue = null)
        {
            UniqueId = theUniqueId;
            ParameterRef = theParameterRef ?? throw new ArgumentNullException(nameof(theParameterRef));
            mValue = theValue;
        }

        /// <summary>Creates a parameter instance of a parameter with the given name and type.</summary>
        /// <param name="theUniqueId">The instance's id.</param>
        /// <param name="theRefName">The name of the parameter reference.</param>
        /// <param name="theValue">The initial value.</param>
        /// <param name="theParameterType">The parameter's type (null = a plain type).</param>
        public ParameterInstanceRef(string theUniqueId, string theRefName, object theValue, ParameterType theParameterType = null)
            : this(theUniqueId, new ParameterRef(theRefName, new Parameter(theRefName, theParameterType)), theValue)
        {
        }

        /// <summary>The instance's id.</summary>
        public string UniqueId { get; }

        /// <summary>The referenced parameter (its name and definition).</summary>
        public ParameterRef ParameterRef { get; }

        /// <summary>The current value; setting a different value raises PropertyChanged("Value").</summary>
        public object Value
        {
            get => mValue;
            set
            {
                if (!Equals(mValue, value))
                {
                    mValue = value;
                    NotifyPropertyChanged(nameof(Value));
                }
            }
        }

        /// <summary>
        /// Whether the parameter is currently visible/active in the device's parameter dialog
        /// (default true); a change raises PropertyChanged("IsActive").
        /// </summary>
        public bool IsActive
        {
            get => mIsActive;
            set
            {
                if (mIsActive != value)
                {
                    mIsActive = value;
                    NotifyPropertyChanged(nameof(IsActive));
                }
            }
        }

        /// <inheritdoc/>
        public override string ToString() => ParameterRef.Name + "=" + (mValue ?? "null");
    }

    /// <summary>An argument of a module instance (the add-in reads the last one as the module's 1-based number).</summary>
    public class ModuleArgument
    {
        /// <summary>Creates an argument.</summary>
        /// <param name="theName">The argument's name.</param>
        /// <param name="theValue">The argument's value.</param>
        public ModuleArgument(string theName, object theValue)
        {
            Name = theName;
            Value = theValue;
        }

        /// <summary>The argument's name.</summary>
        public string Name { get; }

        /// <summary>The argument's value.</summary>
        public object Value { get; }
    }

    /// <summary>One instance of a module of a device, with its arguments and parameters.</summary>
    public class ModuleInstance : DomObject
    {
        /// <summary>Creates a module instance.</summary>
        /// <param name="theModuleDef">The module's definition.</param>
        /// <param name="theArguments">The instance's arguments (may be none).</param>
        public ModuleInstance(ModuleDef theModuleDef, params ModuleArgument[] theArguments)
        {
            ModuleDef = theModuleDef ?? throw new ArgumentNullException(nameof(theModuleDef));
            ModuleArguments = new List<ModuleArgument>(theArguments ?? new ModuleArgument[0]);
            ParameterInstanceRefs = new List<ParameterInstanceRef>();
        }

        /// <summary>Creates a module instance whose definition has the given name.</summary>
        /// <param name="theModuleDefName">The definition's name, e.g. "ModuleECG".</param>
        /// <param name="theArguments">The instance's arguments (may be none).</param>
        public ModuleInstance(string theModuleDefName, params ModuleArgument[] theArguments)
            : this(new ModuleDef(theModuleDefName), theArguments)
        {
        }

        /// <summary>The module's definition.</summary>
        public ModuleDef ModuleDef { get; }

        /// <summary>The instance's arguments.</summary>
        public IList<ModuleArgument> ModuleArguments { get; }

        /// <summary>The instance's parameters (filled by the host).</summary>
        public IList<ParameterInstanceRef> ParameterInstanceRefs { get; }
    }

    #endregion
}
