using System;

namespace Backup.Util
{
    /// <summary>
    /// A registry key as RegistryKeyEx exposes it; callers dispose it with using.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        String Name { get; }

        IRegistryKey OpenSubKey(String name);

        String[] GetSubKeyNames();

        String[] GetValueNames();

        Object GetValue(String name);

        Object GetValue(String name, Object defaultValue);
    }

    /// <summary>
    /// The registry views as the WOW64 access flags that RegistryKeyEx.OpenBaseKey ORs into its
    /// access mask.
    /// </summary>
    public enum RegistryView
    {
        Default = 0,
        Registry64 = 0x100,
        Registry32 = 0x200
    }
}
