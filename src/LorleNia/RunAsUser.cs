using System.Security.Principal;

namespace LorleNia
{
    static class RunAsUser
    {
        /// <summary>
        /// if the current Windows identity is in the Administrators role
        /// </summary>
        public static bool GetUserPrivilege()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
