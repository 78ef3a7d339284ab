// Stand-in for the host runtime's own plug-in interface: the members the host calls on a driver.
namespace PlugInDriver
{
    public interface IDriver
    {
        int InputRegisterOffset { set; }
        int HoldingRegisterOffset { set; }
        int InputStatusOffset { set; }
        int CoilStatusOffset { set; }
        int StringOffset { set; }

        Project.XMLProject Project { set; }

        void Start();
        void Stop();
        int GetLastError();
    }
}
