// Stand-in for Splatform, the game's platform layer: platform user ids in their "Platform_UserId"
// text form (e.g. Steam_76561198000000001) and the local user, which the host sets.
using System.Text.RegularExpressions;

namespace Splatform
{
    public readonly struct PlatformUserID
    {
        static readonly Regex Form = new(@"^([A-Za-z]+)_([A-Za-z0-9]+)$");

        public PlatformUserID(string platform, string userId)
        {
            Platform = platform;
            UserId = userId;
        }
        public string Platform { get; }
        public string UserId { get; }

        public static bool TryParse(string text, out PlatformUserID id)
        {
            Match match = Form.Match(text ?? "");
            id = match.Success ? new PlatformUserID(match.Groups[1].Value, match.Groups[2].Value) : default;
            return match.Success;
        }
        public override string ToString() => Platform + "_" + UserId;
    }

    public class PlatformUser
    {
        public PlatformUser(PlatformUserID id) => PlatformUserID = id;
        public PlatformUserID PlatformUserID { get; }
    }

    public class DistributionPlatform
    {
        public PlatformUser LocalUser { get; set; }
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; set; }
    }
}
