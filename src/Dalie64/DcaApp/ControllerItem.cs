/*
 * Provides the shared base for controller items such as ECGs. Each item holds an index, a name and
 * a description, and Name and Description go through the item's ETSParameters set whenever the
 * matching parameter exists. Changes inside that parameter set are first passed to
 * OnParameterChanged and then turned into WPF property notifications. Persistence writes the index
 * and description as attributes on an element named after the concrete type, and InitWithXml only
 * reads an element with that name. Dispose is guarded by Disposing, so the parameters are cleared
 * once before the base disposal.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Linq;

using Dalie64.Diagnostics;
using Dalie64.Localization;

using MT = Knx.Ets.Sdk.Product;


namespace Dalie64.DcaApp
{
  public abstract class ControllerItem : ViewModelBase, IPersistent, IDisposable
  {
    #region inner types

    public enum CommissioningFlag: Int32
    {
      [Description("-")]
      NotPresent = 0,
      [Description("-")]
      NotAssigned = 1,
      [Description("Plan(E)")]
      PlanUnassign = 2,
      [Description("Plan")]
      PlanAssign = 3,
      [Description("OK")]
      Assigned = 4,
      [Description("Backup")]
      Backup = 5,
      [Description("Plan(X)")]
      PlanExchange = 6,
      [Description("Plan(C)")]
      ChangeAssign = 7,
      [Description("Plan")]
      ControllerAssign = 8
    }

    #endregion

    #region Public members

    /// <summary>
    /// ReadXmlAttributes clips descriptions read from XML to this many characters before the
    /// Description setter applies any ETS length limit.
    /// </summary>
    public const int MAX_DESC_LENGTH = 20;

    #region XML Attribute names constants

    /// <summary>
    /// XML attribute name for the light channel index.
    /// </summary>
    public static string XML_ATTR_INDEX = "index";

    #endregion

    /// <summary>
    /// default resource image path
    /// </summary>
    public static string IMAGE_RESOURCE_PATH = "../Images";

    /// <summary>
    /// Becomes true on the first Dispose call, so later calls skip clearing and base disposal.
    /// </summary>
    internal bool Disposing { get; set; }

    #endregion

    #region Private members

    int mIndex;
    string mName;
    string mDescription;

    readonly ETSParameters mEtsParameters;
    readonly Trace mTrace = new Trace("DcaApp", "ControllerItem", true);

    #endregion


    /// <summary>
    /// The subscription routes every parameter change of this item into
    /// EtsParameters_OnPropertyChanged; index is zero-based, and Number adds one to it.
    /// </summary>
    protected ControllerItem(DeviceWrapper theParent, int index)
        : base()
    {
      Disposing = false;
      mIndex = index;
      Parent = theParent;
      mEtsParameters = new ETSParameters();
      mEtsParameters.OnPropertyChanged += EtsParameters_OnPropertyChanged;
    }

    public event ETSParameters.EtsParameterChangedDelegator OnParameterChanged;

    #region Properties

    /// <summary>
    /// Returns the channel index
    /// </summary>
    public int Index
    {
      get { return mIndex; }
    }

    /// <summary>
    /// Returns number which relates to users interpretation.
    /// </summary>
    public virtual int Number
    {
      get { return Index + 1; }
    }

    /// <summary>
    /// Gets/set description of this item.
    /// </summary>
    public virtual string Description
    {
      get
      {
        // A present ETS parameter shadows mDescription completely; its value is read with "as
        // String", so a non-string value yields null rather than the local field.
        var propDesc = mEtsParameters[ETSParameters.NORM_PARAM_DESCRIPTION];

        return (propDesc != null) ? propDesc.Value as String 
                                  : (!string.IsNullOrEmpty(mDescription) ? mDescription : string.Empty);
      }
      set
      {
        // DevECG instances and null values leave the description untouched and raise no
        // notification.
        if ((this is DevECG) == false)
        {
          if (value != null)
          {
            // truncate value to allowed number of characters when ETS parameter is available
            var paramDesc = mEtsParameters[ETSParameters.NORM_PARAM_DESCRIPTION];
            var paramType = paramDesc?.ParameterRef.Parameter.ParameterType as MT.ParameterTypeText;
            if (paramType != null)
            {
              // Text size is rounded up from bits to whole bytes, e.g. SizeInBit 160 gives 20 and
              // 161 gives 21, and the value is cut to that length.
              var lenDesc = (int)((paramType.SizeInBit + 7) / 8);
              value = Utils.TruncateToSize(value, lenDesc);

              // set ETS parameter
              if ((paramDesc != null) && (value.Equals(paramDesc.Value as string, StringComparison.CurrentCulture) == false))
                paramDesc.Value = value;
            }

            // note new description
            if (value.Equals(mDescription, StringComparison.CurrentCulture) == false)
            {
              mDescription = value;
              // notify GUI update
              NotifyPropertyChanged("Description");
              NotifyPropertyChanged("DisplayName");
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets/Set the device name.
    /// </summary>
    public virtual string Name
    {
      get
      {
        // If last name is null or empty set it with default name
        if (string.IsNullOrEmpty(mName))
        {
          // index for ECG + NamedGroup iterates 0..n
          int number = (this is DevECG || this is DevInput) ? Index : Number;
          // Builds the default once and caches it in mName: localized text keyed by the
          // upper-cased type name (falling back to the type name), then a two-digit number, e.g. a
          // DevECG with Index 3 gets the text followed by "03".
          mName = String.Format("{0}{1:d2}", XmlLangDictionary.Get(GetType().Name.ToUpper(), GetType().Name), number);
        }
        return mName;
      }
      set
      {
        var paramName = mEtsParameters[ETSParameters.NORM_PARAM_NAME];

        // With an ETS name parameter the value goes only to the parameter and mName stays
        // unchanged; without one, names with the DCA or group prefix are dropped silently, and a
        // null value throws at StartsWith.
        if (paramName != null)
          paramName.Value = value;
        else if (value.StartsWith(ETSParameters.ETS_DCA_PREFIX) || value.StartsWith(ETSParameters.ETS_GROUP_PREFIX))
          // default name chosen by DCA or Group item
          return;
        else
          mName = value;

        NotifyPropertyChanged("Name");
        NotifyPropertyChanged("DisplayName");
      }
    }

    /// <summary>
    /// Display name without number and ETS group name prefix. Only Name and description
    /// </summary>
    public virtual string DisplayName
    {
      // E.g. Name "X01" and Description "Hall" give "X01 (Hall)"; an empty description gives just
      // "X01".
      get { return Name + (!string.IsNullOrEmpty(Description) ? (" (" + Description + ")") : ""); }
    }

    public DeviceWrapper Parent
    {
      get; private set;
    }

    /// <summary>
    /// Return the internal ETS parameters for this group.
    /// </summary>
    public ETSParameters ETSParameter
    {
      get { return mEtsParameters; }
    }

    #endregion


    internal void ReadXmlAttributes(DeviceWrapper theDevice, XmlElement theElement)
    {
      // required and validated index
      var attribute = theElement.Attributes[XML_ATTR_INDEX];
      // The index attribute is dereferenced without a null check, so the element must carry it; a
      // non-numeric value keeps the current index.
      if ((!string.IsNullOrEmpty(attribute.Value)) && Int32.TryParse(attribute.Value, out int index))
        mIndex = index;

      attribute = theElement.Attributes[ETSParameters.NORM_PARAM_DESCRIPTION];
      if ((attribute != null) && !string.IsNullOrEmpty(attribute.Value))
      {
        // Description can only be 20 chars long
        if (attribute.Value.Length > MAX_DESC_LENGTH)
          Description = attribute.Value.Substring(0, MAX_DESC_LENGTH);
        else
          Description = attribute.Value;
      }
      else
      {
        // Without a description attribute, the description falls back to the ETS parameter value
        // or to an empty string.
        var paramDesc = mEtsParameters[ETSParameters.NORM_PARAM_DESCRIPTION];
        Description = (paramDesc != null) ? (paramDesc.Value as String) : string.Empty;
      }
    }

    public virtual XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
    {
      // A null document yields a null element, which callers must handle.
      if (doc == null)
        return null;

      var element = doc.CreateElement(GetType().Name);

      var attrib = doc.CreateAttribute(XML_ATTR_INDEX);
      attrib.Value = Index.ToString();
      element.Attributes.Append(attrib);

      if (!string.IsNullOrEmpty(Description))
      {
        attrib = doc.CreateAttribute(ETSParameters.NORM_PARAM_DESCRIPTION);
        attrib.Value = Description;
        element.Attributes.Append(attrib);
      }

      return element;
    }

    public virtual void InitWithXml(DeviceWrapper theDevice, XmlElement element) 
    {
      // Elements for another type are ignored, so an item reads only what its own ToXml wrote.
      if (element == null || element.Name != GetType().Name)
        // validate item type name
        return;

      ReadXmlAttributes(theDevice, element);
    }

    public override void Dispose()
    {
      if (!Disposing)
      {
        Disposing = true;
        ClearEtsParameters();
        base.Dispose();
      }
    }

    protected virtual void ClearEtsParameters()
    {
      ETSParameter?.Clear();
    }

    protected virtual bool EtsParameters_OnPropertyChanged(object sender, ValueChangedEventArgs e)
    {
      var param = e.Parameter;
      var paramName = Utils.ExtractParamName(param);
      var identification = Index;

      mTrace.WriteLine($"EtsParameters_OnPropertyChanged: Parameter-name {paramName}/{param.UniqueId} of index {identification} changed to {param.Value}");

      // fire parameter changed event before any WPF property notification
      if (OnParameterChanged?.Invoke(this, e) == false)
        return false;

      // Only the WPF properties that ETSParameters maps to this parameter name are refreshed.
      foreach (var propName in ETSParameters.GetEffectedProperties(paramName))
      {
        NotifyPropertyChanged(propName);
      }
      return true;
    }
  }
}
