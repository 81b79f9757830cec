/*
 * Maps the Global element of the VirtualBox-settings XML namespace for XmlSerializer. The machine
 * and media registries bind to their own types, while ExtraData, NetserviceRegistry and
 * USBDeviceFilters are read as plain strings.
 */
using System.Xml.Serialization;

namespace BrilaLix.renviNo.Installer
{
    [System.Xml.Serialization.XmlRootAttribute("Global", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Global
    {

        /// <summary>
        /// Each element is bound with the same namespace as the root, so a child element in another
        /// namespace will not bind to these properties.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("ExtraData", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public string ExtraData { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("MachineRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public MachineRegistry MachineRegistry { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("MediaRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public MediaRegistry MediaRegistry { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("NetserviceRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public string NetserviceRegistry { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("USBDeviceFilters", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public string USBDeviceFilters { get; set; }
    }
}
