// STAND-IN for the ETS host SDK, not the real thing: the product-side definitions (the catalogue
// entry of a device, parameter definitions and module definitions) as far as the add-in reads them.
// Written from the add-in's call sites only.

namespace Knx.Ets.Sdk.Product
{
    /// <summary>
    /// The catalogue entry of a device, as far as the add-in reads it (the text shown when the
    /// device has no name of its own).
    /// </summary>
    public class ProductInfo
    {
        /// <summary>Creates a catalogue entry.</summary>
        /// <param name="theVisibleDescription">The description shown for the product.</param>
        public ProductInfo(string theVisibleDescription)
        {
            VisibleDescription = theVisibleDescription;
        }

        /// <summary>The description shown for the product.</summary>
        public string VisibleDescription { get; }
    }

    /// <summary>
    /// The type of a parameter. The add-in only ever casts it to <see cref="ParameterTypeText"/>;
    /// any other kind of parameter type is represented by this base class.
    /// </summary>
    public class ParameterType
    {
        /// <summary>Creates a parameter type.</summary>
        /// <param name="theName">The name of the type.</param>
        public ParameterType(string theName = null)
        {
            Name = theName;
        }

        /// <summary>The name of the type (may be null).</summary>
        public string Name { get; }
    }

    /// <summary>A text parameter type with a fixed size in bits (8 bits per character).</summary>
    public class ParameterTypeText : ParameterType
    {
        /// <summary>Creates a text parameter type.</summary>
        /// <param name="theSizeInBit">The size of the text in bits.</param>
        /// <param name="theName">The name of the type.</param>
        public ParameterTypeText(uint theSizeInBit, string theName = null)
            : base(theName)
        {
            SizeInBit = theSizeInBit;
        }

        /// <summary>The size of the text in bits.</summary>
        public uint SizeInBit { get; }
    }

    /// <summary>The definition of a parameter: its name and its type.</summary>
    public class Parameter
    {
        /// <summary>Creates a parameter definition.</summary>
        /// <param name="theName">The parameter's name.</param>
        /// <param name="theParameterType">The parameter's type (null gives a plain <see cref="Knx.Ets.Sdk.Product.ParameterType"/>).</param>
        public Parameter(string theName, ParameterType theParameterType = null)
        {
            Name = theName;
            ParameterType = theParameterType ?? new ParameterType();
        }

        /// <summary>The parameter's name.</summary>
        public string Name { get; }

        /// <summary>The parameter's type.</summary>
        public ParameterType ParameterType { get; }
    }

    /// <summary>
    /// The reference through which a device's parameter instance uses a parameter definition. The
    /// add-in recognises parameters by this reference's <see cref="Name"/>.
    /// </summary>
    public class ParameterRef
    {
        /// <summary>Creates a parameter reference.</summary>
        /// <param name="theName">The reference's name, e.g. "DCD-NumberofECGs".</param>
        /// <param name="theParameter">The referenced definition (null creates one with the same name).</param>
        public ParameterRef(string theName, Parameter theParameter = null)
        {
            Name = theName;
            Parameter = theParameter ?? new Parameter(theName);
        }

        /// <summary>The reference's name.</summary>
        public string Name { get; }

        /// <summary>The referenced parameter definition.</summary>
        public Parameter Parameter { get; }
    }

    /// <summary>The definition of a module (a block of parameters that a device may hold several times).</summary>
    public class ModuleDef
    {
        /// <summary>Creates a module definition.</summary>
        /// <param name="theName">The definition's name, e.g. "ModuleECG".</param>
        public ModuleDef(string theName)
        {
            Name = theName;
        }

        /// <summary>The definition's name.</summary>
        public string Name { get; }
    }
}
