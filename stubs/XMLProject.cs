// Stand-in for the host runtime's own project: loads the host's project file (XML) and answers the
// driver's look-ups. A missing element reads as "".
using System.Linq;
using System.Xml.Linq;

namespace Project
{
    public class XMLProject
    {
        readonly XElement root;

        public XMLProject(string path)
        {
            root = XElement.Load(path);
        }

        public string DriverKey { get; set; }
        public string DeviceKey { get; set; }

        XElement Driver
        {
            get { return root.Elements("Driver").FirstOrDefault(d => (string)d.Attribute("Key") == DriverKey); }
        }

        XElement Device
        {
            get { return Driver?.Elements("Device").FirstOrDefault(d => (string)d.Attribute("Key") == DeviceKey); }
        }

        public string GetDriver(string name)
        {
            return (string)Driver?.Element(name) ?? "";
        }

        public string GetDeviceKey(int i)
        {
            return (string)Driver.Elements("Device").ElementAt(i).Attribute("Key");
        }

        public string GetDevice(string name)
        {
            return (string)Device?.Element(name) ?? "";
        }
    }
}
