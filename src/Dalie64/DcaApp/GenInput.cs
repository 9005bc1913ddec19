/*
 * Controls one generic input whose sensor type and description follow ETS parameters. Those
 * parameters are read when one is added, when properties are initialised and when a
 * parameter-change event arrives. The sensor type and the instance list are saved to XML and read
 * back: the type as a "git" attribute and each instance under an "Instances" element. The instance
 * count stays at one, and the instance list is kept padded or trimmed to that count. Every
 * sensor-type change through the property also raises a change for ImagePath, which is derived
 * from it.
 */
using System.Xml;
using Knx.Ets.Sdk.Project;
using System;
using System.ComponentModel;

namespace Dalie64.DcaApp
{
    public class GenInput : EtsInputController
    {
        public static readonly ushort MAX_GI_COUNT = 8;
        /// <summary>
        /// Twice MAX_GI_COUNT, so 16.
        /// </summary>
        public static readonly ushort MAX_GI_NAMES = (ushort)(2 * MAX_GI_COUNT);

        #region Enum Type GenericSensorType
        [TypeConverter(typeof(Converters.EnumDescriptionTypeConverter))]
        public enum GenericSensorType
        {
            [Description("Temperature")]
            Temperature = 1,
            [Description("Humidity")]
            Humidity,
            [Description("CO2")]
            CO2,
            [Description("VOC")]
            VOC,
            [Description("Scaling")]
            Scaling,
            [Description("Generic 1 byte unsigned")]
            Generic1ByteUnsigned,
            [Description("Generic 2 byte float")]
            Generic2ByteFloat,
            [Description("Sound")]
            Sound
        }
        #endregion

        /// <summary>
        /// The public setter ignores writes to this value, so it stays at 1. InitWithXml also sets
        /// it back to 1 when the list ends up empty.
        /// </summary>
        private int mNumberOfInstances = 1;
        private GenericSensorType mSensorType = GenericSensorType.Temperature;

        #region Constructor

        private GenInput() : this(null, 0)
        {
        }
        public GenInput(DeviceWrapper theParent, int index) : base(theParent, index)
        {
            // Starts every input with one instance, so the list already matches the fixed count of
            // 1.
            mItems.Add(new EtsInstance(this, 0));
        }

        public GenInput(DeviceWrapper theParent, int theIndex, string theName) : this(theParent, theIndex)
        {
            Name = theName;
        }
        #endregion Constructor

        /// <summary>
        /// Built from the lower-cased text of SensorType, so it changes whenever the sensor type
        /// does.
        /// </summary>
        public string ImagePath => string.Format(IMAGE_RESOURCE_PATH + "/png/git-{0}.png", Utils.ToText(SensorType).ToLower());

        public override int NumberOfInstances
        {
            get => mNumberOfInstances;
            // Assigned values are discarded, so the instance count cannot be changed from outside.
            set
            {
            }
        }

        public override int Type => ETS_INPUT_GI;

        #region Get Set
        public GenericSensorType SensorType
        {
            get => mSensorType;
            set
            {
                // Notifies only on a real change, and raises ImagePath as well because that path
                // depends on the type.
                if (value != mSensorType)
                {
                    mSensorType = value;
                    NotifyPropertyChanged(nameof(SensorType));
                    NotifyPropertyChanged(nameof(ImagePath));
                }
            }
        }
        #endregion Get Set
        public override ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter, DeviceWrapper theDevice = null)
        {
            ParameterInstanceRef parameterInstanceRef = null;
            if ((object)theParameter != null)
            {
                parameterInstanceRef = ETSParameter.Add(theName, theParameter);
                // Properties are updated only for an active, named parameter for which Add
                // returned null or the same reference. A different returned reference is passed
                // back without touching Description or SensorType.
                if (theParameter.IsActive && !string.IsNullOrEmpty(theName) && ((object)parameterInstanceRef == null || (object)parameterInstanceRef == (object)theParameter))
                {
                    if (theName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION))
                    {
                        if ((object)theParameter.Value != null)
                        {
                            Description = theParameter.Value as string;
                        }
                    }
                    else if (theName.Equals(ETSParameters.NORM_PARAM_GI_TOIS) && (object)theParameter.Value != null)
                    {
                        // The stored number is cast straight to the enum. For example, a value of
                        // 2 selects Humidity.
                        SensorType = (GenericSensorType)Convert.ToUInt32(theParameter.Value);
                    }
                }
            }

            return parameterInstanceRef;
        }
        public override int EtsInstanceNumber(int theItemsNum)
        {
            // Maps any item number onto an instance slot by remainder. With the fixed count of 1,
            // item 5 gives 5 % 1 = 0. A count of zero or less also gives 0.
            return (NumberOfInstances > 0 ? theItemsNum % NumberOfInstances : 0);
        }
        public override void InitProperties()
        {
            // Description
            ParameterInstanceRef parameterInstanceRef = ETSParameter[ETSParameters.NORM_PARAM_DESCRIPTION];
            if ((object)parameterInstanceRef != null && parameterInstanceRef.IsActive && (object)parameterInstanceRef.Value != null)
            {
                Description = parameterInstanceRef.Value as string;
            }

            // Consumption
            parameterInstanceRef = ETSParameter[ETSParameters.NORM_PARAM_MD_CONSUMPTION];
            if ((object)parameterInstanceRef != null && parameterInstanceRef.IsActive && (object)parameterInstanceRef.Value != null)
            {
                Consumption = Convert.ToInt32(parameterInstanceRef.Value);
            }

            // Sensor Type
            parameterInstanceRef = ETSParameter[ETSParameters.NORM_PARAM_GI_TOIS];
            if ((object)parameterInstanceRef != null && parameterInstanceRef.IsActive && (object)parameterInstanceRef.Value != null)
            {
                SensorType = (GenericSensorType)Convert.ToInt32(parameterInstanceRef.Value);
            }

            // Pads the list with instance-0 entries until it holds mNumberOfInstances items.
            while (mItems.Count < mNumberOfInstances)
            {
                mItems.Add(new EtsInstance(this, 0));
            }
        }
        public override void Init()
        {
            base.Init();

            // Sets the field directly, bypassing the setter's equality check, so both
            // notifications are raised explicitly afterwards.
            mSensorType = GenericSensorType.Temperature;
            NotifyPropertyChanged(nameof(SensorType));
            NotifyPropertyChanged(nameof(ImagePath));
        }
        public override XmlElement ToXml(DeviceWrapper theDevice, XmlDocument doc)
        {
            XmlElement xmlElement = base.ToXml(theDevice, doc);

            XmlAttribute xmlAttribute = doc.CreateAttribute("git");
            // Written as the enum's number. For example, CO2 is saved as "3".
            xmlAttribute.Value = ((int)SensorType).ToString();
            xmlElement.Attributes.Append(xmlAttribute);

            XmlElement xmlElement2 = doc.CreateElement("Instances");
            // At most NumberOfInstances entries are written, and null entries are skipped.
            int num = Math.Min(mItems.Count, NumberOfInstances);
            for (int i = 0; i < num; i++)
            {
                IEtsInput etsInput = mItems[i];
                if (etsInput != null)
                {
                    xmlElement2.AppendChild(etsInput.ToXml(theDevice, doc));
                }
            }

            xmlElement.AppendChild(xmlElement2);
            return xmlElement;
        }
        public override void InitWithXml(DeviceWrapper theDevice, XmlElement theElement)
        {
            base.InitWithXml(theDevice, theElement);

            XmlAttribute xmlAttribute = theElement.Attributes["git"];
            if ((object)xmlAttribute != null && !string.IsNullOrEmpty(xmlAttribute.Value))
            {
                // This accepts the numeric text that ToXml writes. If parsing fails, TryParse
                // leaves the field at 0 and no notification is raised.
                if (Enum.TryParse<GenericSensorType>(xmlAttribute.Value, out mSensorType))
                {
                    NotifyPropertyChanged(nameof(SensorType));
                }
            }
            else
            {
                // A missing or empty attribute falls back to Temperature without raising a
                // notification.
                mSensorType = GenericSensorType.Temperature;
            }

            int num = 0;
            foreach (XmlElement item in theElement.ChildNodes)
            {
                if (item.Name.Equals("Instances", StringComparison.InvariantCultureIgnoreCase) && item.HasChildNodes)
                {
                    foreach (XmlElement item2 in item.SelectNodes("EtsInstance"))
                    {
                        // Existing items are reinitialised in document order. New ones are
                        // appended only while the list is below NumberOfInstances. Any further
                        // elements are ignored, but the counter still advances.
                        if (mItems.Count > num)
                        {
                            mItems[num].InitWithXml(theDevice, item2);
                        }
                        else if (mItems.Count < NumberOfInstances)
                        {
                            mItems.Add(new EtsInstance(theDevice, item2, this));
                        }

                        num++;
                    }
                }
            }
            // Drops entries from the end so the list never exceeds the fixed instance count.
            while (mItems.Count > NumberOfInstances)
            {
                mItems.RemoveAt(mItems.Count - 1);
            }

            // Guarantees at least one instance after loading, resetting the count to 1.
            if (mItems.Count == 0)
            {
                mNumberOfInstances = 1;
                mItems.Add(new EtsInstance(this, 0));
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// The instance count is fixed, so a coded count has no effect.
        /// </summary>
        public override void SetCodedInstanceCount(byte theCode)
        {
            // Nothing to do here.
        }
        protected override bool EtsParameters_OnPropertyChanged(object sender, ValueChangedEventArgs e)
        {
            ParameterInstanceRef param = e.Parameter;
            // Dispatches on the extracted parameter name. Only Description and SensorType react,
            // and the method returns true for every parameter.
            string paramName = Utils.ExtractParamName(param);
            if (paramName.Equals(ETSParameters.NORM_PARAM_DESCRIPTION))
            {
                Description = param.Value.ToString();
            }
            else if (paramName.Equals(ETSParameters.NORM_PARAM_GI_TOIS))
            {
                // Assigning through the setter raises SensorType and ImagePath notifications only
                // if the type actually changed.
                SensorType = (GenericSensorType)Convert.ToInt32(param.Value);
            }
            return true;
        }
    }
}
