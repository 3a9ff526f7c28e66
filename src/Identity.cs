/*
 * Turns user-entered IDs into the canonical platform user ID string and reads the local user's ID,
 * which is empty when no platform user is present.
 */
using System.Linq;
using Splatform;

namespace Territory;

internal static class Identity {
  /// <summary>Platform:UID when already qualified, bare digits = Steam.</summary>
  internal static string Normalize(string raw) {
    raw = raw.Trim();
    if (raw.Length == 0) return "";
    // Bare digits such as 123 become Steam_123 before parsing.
    if (raw.All(char.IsDigit)) raw = "Steam_" + raw;
    if (raw.Length > 128 || !PlatformUserID.TryParse(raw, out PlatformUserID id))
      throw new System.FormatException($"Invalid platform user ID: {raw}");
    return id.ToString();
  }

  internal static string Local => PlatformManager.DistributionPlatform?.LocalUser == null ? ""
    : PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString();
}
