/*
 * Makes an existing file or directory usable by the current Windows user. Each overload removes
 * FullControl Deny rules for that user's SID from the item's ACL, writes the ACL back, and then
 * clears the ReadOnly attribute. Both overloads return the instance they received, so calls can be
 * chained, and a missing item comes back untouched.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Foundation.Annotations;

namespace Foundation.FileSystemSecurity
{
    internal static class FileSystemSecurityExtensions
    {
        public static DirectoryInfo EnsureCurrentUserFullAccessRights(this DirectoryInfo directoryInfo)
        {
            Check.NotNull(directoryInfo, nameof(directoryInfo));

            // Exists reflects the object's cached state. A missing directory is returned with no
            // ACL or attribute change.
            if (!directoryInfo.Exists)
            {
                return directoryInfo;
            }

            // Only InvalidOperationException is swallowed here. Other failures, such as refused
            // access, reach the caller.
            try
            {
                var currentUserSid = WindowsIdentity.GetCurrent().User;
                // With no user SID the ACL is left alone, but ReadOnly is still cleared below.
                if (currentUserSid != null)
                {
                    var directorySecurity = directoryInfo.GetAccessControl();
                    directorySecurity.RemoveAccessRule(new FileSystemAccessRule(
                        currentUserSid,
                        FileSystemRights.FullControl,
                        AccessControlType.Deny));
                    // RemoveAccessRule only edits the in-memory security object, and this call
                    // applies it to the directory.
                    directoryInfo.SetAccessControl(directorySecurity);
                }

                directoryInfo.Attributes &= ~FileAttributes.ReadOnly;
            }
            catch (System.InvalidOperationException)
            { }

            return directoryInfo;
        }

        public static FileInfo EnsureCurrentUserFullAccessRights(this FileInfo fileInfo)
        {
            Check.NotNull(fileInfo, nameof(fileInfo));

            if (!fileInfo.Exists)
            {
                return fileInfo;
            }

            try
            {
                var currentUserSid = WindowsIdentity.GetCurrent().User;
                if (currentUserSid != null)
                {
                    var fileSecurity = fileInfo.GetAccessControl();
                    fileSecurity.RemoveAccessRule(new FileSystemAccessRule(
                        currentUserSid,
                        FileSystemRights.FullControl,
                        AccessControlType.Deny));
                    fileInfo.SetAccessControl(fileSecurity);
                }

                fileInfo.Attributes &= ~FileAttributes.ReadOnly;
            }
            catch (System.InvalidOperationException)
            { }

            return fileInfo;
        }
    }
}
