/*
 * Declares an input that is both an IEtsItem and IPersistent. It has index, display-name,
 * reference, origin and commissioning members, and methods to test compatibility with an input
 * instance type and to set its reference, origin and coded instance count.
 */
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    internal interface IEtsInput : IEtsItem, IPersistent
    {
        int Index { get; }
        string DisplayName { get; }
        byte EtsIndex { get; }
        int RefIndex { get; }
        byte Detail { get; }
        ControllerItem.CommissioningFlag CommissionFlag { get; set; }
        int OriginIndex { get; }
        byte CodedEtsInstanceCount { get; }
        bool IsCompatibleWith(DevInputInstance.InstanceEnumType theType);
        void AssignTo(int theReference);
        void SetOriginTo(int theReference);
        void SetCodedInstanceCount(byte theCode);
    }
}
