/*
 * Sets the saved profile file to owner-only read and write by calling the C library chmod, turning
 * a non-zero result into an IOException that SaveCredential reports.
 */
using System.Runtime.InteropServices;

namespace Torralia
{
    internal static class CredentialPermissions
    {
        // 0600: readable/writable only by the launching local user.
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        public static void Restrict(string path)
        {
            if (chmod(path, 0x100 | 0x080) != 0)
            {
                throw new System.IO.IOException("Cannot restrict profile file permissions.");
            }
        }
    }
}
