/*
 * Declares adding a named parameter instance reference, with an optional device, and two
 * initialisation calls.
 */
using Knx.Ets.Sdk.Project;

namespace Dalie64.DcaApp
{
    internal interface IEtsItem
    {
        ParameterInstanceRef AddParameter(string theName, ParameterInstanceRef theParameter, DeviceWrapper theDevice = null);
        void Init();
        void InitProperties();
    }
}
