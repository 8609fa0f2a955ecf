/*
 * Decides whether the connected pipe client may run commands, and throws SecurityException when it
 * may not. On Windows it impersonates the client to get its SID. It then finds the local built-in
 * Administrators group through the WinNT directory provider and searches its members recursively,
 * matching users by SID. On other platforms the client's user name must equal the server process's
 * user or be root.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace TextSearch.Server.Pipe {
    public class PipeStreamSecurity
    {
        public void CheckPermissions(NamedPipeServerStream pipeServer)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                SecurityIdentifier userSid = null;
                // The identity is read while impersonating, so it is the client's, not the
                // server's.
                pipeServer.RunAsClient(() => {
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                        userSid = identity.User;
                    }
                });

                if (userSid == null) {
                    throw new SecurityException("Unable to verify user identity.");
                }

                using (DirectoryEntry dirEntry = new DirectoryEntry("WinNT://" + Environment.MachineName)) {
                    // The group name is resolved from its well-known SID so that a localized name
                    // still works. The domain prefix is then cut, e.g. "BUILTIN\Administrators"
                    // becomes "Administrators".
                    string adminGroupName = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value;
                    string truncatedAdminGroupName = adminGroupName.Substring(adminGroupName.LastIndexOf("\\", StringComparison.Ordinal) + 1);
                    
                    using (DirectoryEntry adminGroup = dirEntry.Children.Find(truncatedAdminGroupName, "group")) {
                        if (FindUserInGroup(adminGroup, userSid)) {
                            return;
                        }
                    }
                }
                    
                throw new SecurityException("Admin permissions is required to execute command.");
            }

            // Elsewhere only the server's own user or root may send commands.
            string clientUserName = pipeServer.GetImpersonationUserName();
            if (clientUserName != Environment.UserName && clientUserName != "root") {
                throw new SecurityException("Admin permissions is required to execute command.");
            }
        }

        /// <summary>
        /// Searches depth-first: nested groups are searched in turn, and other members are compared
        /// by SID. It returns true on the first match.
        /// </summary>
        private bool FindUserInGroup(DirectoryEntry group, SecurityIdentifier userSid) {
            foreach (object member in (IEnumerable)group.Invoke("members")) {
                using (DirectoryEntry memberEntry = new DirectoryEntry(member)) {
                    if (memberEntry.SchemaClassName == "Group") {
                        if (FindUserInGroup(memberEntry, userSid)) {
                            return true;
                        }
                    }
                    else if (userSid.Equals(GetSid(memberEntry))) {
                        return true;
                    }
                }
            }

            return false;
        }

        private static SecurityIdentifier GetSid(DirectoryEntry entry) {
            object value = entry.Properties["objectSid"].Value;
            // A member without a byte-array objectSid yields null, which never equals the user's
            // SID.
            return value is byte[] bytes ? new SecurityIdentifier(bytes, 0) : null;
        }
    }
}
