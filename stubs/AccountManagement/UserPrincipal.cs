// A stand-in for the framework's System.DirectoryServices.AccountManagement, which Mono lacks, so
// SettingsPopup.UserDisplayName runs: only UserPrincipal.Current.DisplayName, the user's full name
// from the passwd entry.
using System.IO;

namespace System.DirectoryServices.AccountManagement {
    public class UserPrincipal {
        public static UserPrincipal Current => new UserPrincipal();
        /// <summary>The GECOS field of the user's /etc/passwd line up to the first comma, else null.</summary>
        public string DisplayName { get; }

        UserPrincipal() {
            try {
                foreach (string satir in File.ReadAllLines("/etc/passwd")) {
                    var alan = satir.Split(':');
                    if (alan.Length < 5 || alan[0] != Environment.UserName) continue;
                    string ad = alan[4].Split(',')[0].Trim();
                    DisplayName = ad.Length > 0 ? ad : null; break;
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
