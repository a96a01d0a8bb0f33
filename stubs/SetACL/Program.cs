// Stand-in for SetACL.exe 3.1.2.86, which GalleLia bundles and runs through cmd. It carries only the
// two actions that MainWindow's command line uses, on keys under HKEY_LOCAL_MACHINE:
//   -on "HKEY_LOCAL_MACHINE\<path>" -ot reg -actn setowner -ownr "n:<account>" -rec yes
//   -on "HKEY_LOCAL_MACHINE\<path>" -ot reg -actn ace -ace "n:<account>;p:full" -rec yes
// Anything else, or any failure, prints one line on stderr and exits 1, so that cmd's && chain stops.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace SetACL
{
    internal static class Program
    {
        private const string Hive = "HKEY_LOCAL_MACHINE\\";
        private const int SePrivilegeEnabled = 2;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges newState,
            int bufferLength, IntPtr previousState, IntPtr returnLength);

        private static int Main(string[] args)
        {
            try
            {
                if (args.Length % 2 != 0)
                    throw new ArgumentException("every option takes one value");
                Dictionary<string, string> options = new Dictionary<string, string>();
                for (int i = 0; i < args.Length; i += 2)
                    options[args[i]] = args[i + 1];

                string objectName = Option(options, "-on");
                if (!objectName.StartsWith(Hive, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("-on: only keys under " + Hive + " are supported");
                if (Option(options, "-ot") != "reg")
                    throw new ArgumentException("-ot: only reg is supported");
                string rec = Option(options, "-rec");
                if (rec != "yes" && rec != "no")
                    throw new ArgumentException("-rec: yes or no");
                string path = objectName.Substring(Hive.Length);
                bool recursive = rec == "yes";

                string action = Option(options, "-actn");
                if (action == "setowner")
                {
                    IdentityReference owner = Account(Option(options, "-ownr"));
                    EnableTakeOwnership();
                    Walk(path, recursive, RegistryRights.TakeOwnership, key =>
                    {
                        RegistrySecurity security = new RegistrySecurity();
                        security.SetOwner(owner);
                        key.SetAccessControl(security);
                    });
                }
                else if (action == "ace")
                {
                    string[] ace = Option(options, "-ace").Split(';');
                    if (ace.Length != 2 || ace[1] != "p:full")
                        throw new ArgumentException("-ace: only \"n:<account>;p:full\" is supported");
                    RegistryAccessRule rule = new RegistryAccessRule(Account(ace[0]), RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
                    Walk(path, recursive, RegistryRights.ReadPermissions | RegistryRights.ChangePermissions, key =>
                    {
                        RegistrySecurity security = key.GetAccessControl();
                        security.AddAccessRule(rule);
                        key.SetAccessControl(security);
                    });
                }
                else
                {
                    throw new ArgumentException("-actn: only setowner and ace are supported");
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SetACL: " + ex.Message);
                return 1;
            }
        }

        private static string Option(Dictionary<string, string> options, string name)
        {
            string value;
            if (!options.TryGetValue(name, out value))
                throw new ArgumentException("missing option " + name);
            return value;
        }

        /// <summary>
        /// "n:Administrators" names the account Administrators.
        /// </summary>
        private static IdentityReference Account(string trustee)
        {
            if (!trustee.StartsWith("n:") || trustee.Length == 2)
                throw new ArgumentException("trustee: only n:<account> is supported");
            return new NTAccount(trustee.Substring(2));
        }

        /// <summary>
        /// Applies change to the key, opened with rights, and with recursive to every key below it.
        /// Subkeys are listed after the change, as the change may be what lets them be read.
        /// </summary>
        private static void Walk(string path, bool recursive, RegistryRights rights, Action<RegistryKey> change)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree, rights))
            {
                if (key == null)
                    throw new ArgumentException("-on: no such key " + Hive + path);
                change(key);
            }
            if (!recursive)
                return;
            string[] names;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.EnumerateSubKeys))
                names = key.GetSubKeyNames();
            foreach (string name in names)
                Walk(path + "\\" + name, true, rights, change);
        }

        /// <summary>
        /// Lets this process take ownership of keys whose DACL grants it no WRITE_OWNER.
        /// </summary>
        private static void EnableTakeOwnership()
        {
            TokenPrivileges privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = SePrivilegeEnabled };
            if (!LookupPrivilegeValue(null, "SeTakeOwnershipPrivilege", out privileges.Luid))
                throw new Win32Exception();
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent(TokenAccessLevels.AdjustPrivileges | TokenAccessLevels.Query))
            {
                // The call succeeds even when the token lacks the privilege; the last error then says so.
                if (!AdjustTokenPrivileges(identity.Token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                    || Marshal.GetLastWin32Error() != 0)
                    throw new Win32Exception();
            }
        }
    }
}
