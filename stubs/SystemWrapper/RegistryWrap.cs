// Stand-in for SystemWrapper, which no registry here serves: only the registry members that
// RegistryConfiguration calls, handing on to the framework's Microsoft.Win32.Registry (Mono keeps
// its hives as folders of XML files).
using Reg = global::Microsoft.Win32;

namespace SystemInterface.Microsoft.Win32
{
    public interface IRegistryKey
    {
        IRegistryKey OpenBaseKey(Reg.RegistryHive hKey, Reg.RegistryView view);
        IRegistryKey OpenSubKey(string name, bool writable);
        object GetValue(string name, object defaultValue);
    }
}

namespace SystemWrapper.Microsoft.Win32
{
    using SystemInterface.Microsoft.Win32;

    public class RegistryKeyWrap : IRegistryKey
    {
        private readonly Reg.RegistryKey _key;

        public RegistryKeyWrap(Reg.RegistryKey key)
        {
            _key = key;
        }

        public IRegistryKey OpenBaseKey(Reg.RegistryHive hKey, Reg.RegistryView view)
        {
            return new RegistryKeyWrap(Reg.RegistryKey.OpenBaseKey(hKey, view));
        }

        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            var subKey = _key.OpenSubKey(name, writable);
            return subKey == null ? null : new RegistryKeyWrap(subKey);
        }

        public object GetValue(string name, object defaultValue)
        {
            return _key.GetValue(name, defaultValue);
        }
    }

    public class RegistryWrap
    {
        public IRegistryKey LocalMachine
        {
            get { return new RegistryKeyWrap(Reg.Registry.LocalMachine); }
        }
    }
}
