/*
 * Saves an object into an XML element and restores it from one, both against a device.
 */
using System.Xml;

namespace Dalie64.DcaApp
{
    internal interface IPersistent
    {
        XmlElement ToXml(DeviceWrapper theDevice, XmlDocument theDocument);
        void InitWithXml(DeviceWrapper theDevice, XmlElement theElement);
    }
}
