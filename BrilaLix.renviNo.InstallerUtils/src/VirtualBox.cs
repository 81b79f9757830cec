/*
 * Maps a VM's bstk settings document onto classes that XmlSerializer reads and writes. VirtualBox
 * holds one Machine, which holds a MediaRegistry with its tree of HardDisk entries and a
 * StorageControllers list of controllers, each with its AttachedDevice entries. Only a few
 * attributes (uuid, location, port) and the elements that lead to them are typed. In classes that
 * declare Any or AnyAttr, the remaining content is captured as raw XmlElement and XmlAttribute
 * arrays and written back. Elements are matched in the VirtualBox settings namespace, while the
 * mapped attributes carry no namespace.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace BrilaLix.renviNo.InstallerUtils
{
    /// <summary>
    /// The bstk file of a VM. Each class keeps the elements and attributes that it does not name
    /// (Any, AnyAttr), so rewriting a file loses none of the VM's settings.
    /// </summary>
    [XmlRoot(ElementName = "VirtualBox", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class VirtualBox
    {
        [XmlElement(ElementName = "Machine", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public Machine Machine { get; set; }
        /// <summary>
        /// Receives every child element of the root that Machine does not map. XmlSerializer writes
        /// members in declaration order, so on output these elements come after Machine.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr { get; set; }
    }

    [XmlRoot(ElementName = "Machine", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Machine
    {
        /// <summary>
        /// Kept as a string, so a braced value such as {cccccccc-0000-4000-8000-000000000001} is
        /// written back exactly as it was read.
        /// </summary>
        [XmlAttribute(AttributeName = "uuid")]
        public string Uuid { get; set; }
        [XmlElement(ElementName = "MediaRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public MediaRegistry MediaRegistry { get; set; }
        [XmlElement(ElementName = "StorageControllers", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public StorageControllers StorageControllers { get; set; }
        /// <summary>
        /// When the document is written, these come after MediaRegistry and StorageControllers,
        /// because XmlSerializer emits members in declaration order. Reordering the declarations
        /// changes the element order of rewritten files.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr { get; set; }
    }

    [XmlRoot(ElementName = "MediaRegistry", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class MediaRegistry
    {
        [XmlElement(ElementName = "HardDisks", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public HardDisks HardDisks { get; set; }
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
    }

    [XmlRoot(ElementName = "HardDisks", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class HardDisks
    {
        /// <summary>
        /// Starts as an empty list, and XmlSerializer adds to the list it gets through the getter.
        /// A document with no HardDisk children therefore leaves an iterable empty list rather than
        /// null, and an empty list writes no elements.
        /// </summary>
        private List<HardDisk> hardDisk = new List<HardDisk>();

        [XmlElement(ElementName = "HardDisk", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<HardDisk> HardDisk
        {
            get { return hardDisk; }
            set { hardDisk = value; }
        }
    }

    /// <summary>
    /// A disk image; HardDisk1 holds the differencing images made from it.
    /// </summary>
    [XmlRoot(ElementName = "HardDisk", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class HardDisk
    {
        /// <summary>
        /// Same pattern as the registry's top-level list. Because a HardDisk contains HardDisks, a
        /// chain of differencing images can nest to any depth, each level read and written by this
        /// class.
        /// </summary>
        private List<HardDisk> hardDisk1 = new List<HardDisk>();

        [XmlAttribute(AttributeName = "uuid")]
        public string Uuid { get; set; }
        [XmlAttribute(AttributeName = "location")]
        public string Location { get; set; }
        /// <summary>
        /// Nested children use the same element name as the registry's list, so a child disk is
        /// mapped by the same rules as its parent.
        /// </summary>
        [XmlElement(ElementName = "HardDisk", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<HardDisk> HardDisk1
        {
            get { return hardDisk1; }
            set { hardDisk1 = value; }
        }
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr { get; set; }
    }

    [XmlRoot(ElementName = "StorageControllers", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class StorageControllers
    {
        /// <summary>
        /// Empty rather than null when the document has no controllers, as with HardDisks.
        /// </summary>
        private List<StorageController> storageController = new List<StorageController>();

        [XmlElement(ElementName = "StorageController", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<StorageController> StorageController
        {
            get { return storageController; }
            set { storageController = value; }
        }
    }

    [XmlRoot(ElementName = "StorageController", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class StorageController
    {
        /// <summary>
        /// Empty rather than null for a controller with no attached devices.
        /// </summary>
        private List<AttachedDevice> attachedDevice = new List<AttachedDevice>();

        [XmlElement(ElementName = "AttachedDevice", Namespace = "http://www.innotek.de/VirtualBox-settings")]
        public List<AttachedDevice> AttachedDevice
        {
            get { return attachedDevice; }
            set { attachedDevice = value; }
        }
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr { get; set; }
    }

    [XmlRoot(ElementName = "AttachedDevice", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class AttachedDevice
    {
        /// <summary>
        /// Held as text, so the value is written back without being parsed as a number.
        /// </summary>
        [XmlAttribute(AttributeName = "port")]
        public string Port { get; set; }
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr { get; set; }
    }

    /// <summary>
    /// Both attributes are kept as strings and written without a namespace.
    /// </summary>
    [XmlRoot(ElementName = "Order", Namespace = "http://www.innotek.de/VirtualBox-settings")]
    public class Order
    {
        [XmlAttribute(AttributeName = "position")]
        public string Position { get; set; }
        [XmlAttribute(AttributeName = "device")]
        public string Device { get; set; }
    }
}
