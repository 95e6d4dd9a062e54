// Stand-in for the game's platform layer (user ids): plain, lets the plug-in run; not the game.
namespace Splatform
{
    // A player's id on their platform, such as "Steam_123".
    public struct PlatformUserID
    {
        private readonly string m_id;

        public PlatformUserID(string id)
        {
            m_id = id ?? "";
        }

        public static PlatformUserID None => new PlatformUserID("");

        public bool IsValid => !string.IsNullOrEmpty(m_id);

        public override string ToString()
        {
            return m_id ?? "";
        }
    }

    public interface IPlatformUser
    {
        PlatformUserID PlatformUserID { get; }
    }

    public interface IDistributionPlatform
    {
        IPlatformUser LocalUser { get; }
    }

    // The platform this process runs on, and its signed-in user.
    public static class PlatformManager
    {
        private static readonly Platform s_platform = new Platform();

        public static IDistributionPlatform DistributionPlatform => s_platform;

        private class User : IPlatformUser
        {
            public PlatformUserID Id = new PlatformUserID("Steam_1000");

            public PlatformUserID PlatformUserID => Id;
        }

        private class Platform : IDistributionPlatform
        {
            public readonly User User = new User();

            public IPlatformUser LocalUser => User;
        }
    }
}
