/*
 * Defines the three visibility values with explicit ints 0 to 2, which SessionDirectory sends and
 * reads back by casting, plus an extension that maps each value to an uppercase label.
 */
namespace MiSideMultiplayer.Runtime.Lobby
{
    /// <summary>
    /// Host-controlled session visibility.
    /// </summary>
    public enum SessionVisibility
    {
        Public = 0,

        Private = 1,

        DirectConnect = 2,
    }

    /// <summary>
    /// Extension methods on <see cref="SessionVisibility"/>.
    /// </summary>
    public static class SessionVisibilityExtensions
    {
        public static string DisplayName(this SessionVisibility v)
        {
            switch (v)
            {
                case SessionVisibility.Public:       return "PUBLIC";
                case SessionVisibility.Private:      return "PRIVATE";
                case SessionVisibility.DirectConnect: return "DIRECT CONNECT";
                // Reached only by an int cast to the enum that is outside 0 to 2.
                default:                             return "UNKNOWN";
            }
        }
    }
}
