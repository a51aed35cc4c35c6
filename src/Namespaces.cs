// Namespaces named by `using` lines in the loading stages and the session directory. The classes
// those files use live in MiSideMultiplayer, where their other callers reach them unqualified, so
// nothing is declared in these. (MiSideMultiplayer.Runtime.Sync holds LocalPlayerSampler.)
namespace MiSideMultiplayer.Diagnostics { }
namespace MiSideMultiplayer.Runtime.Diagnostics { }
namespace MiSideMultiplayer.Networking { }
namespace MiSideMultiplayer.Runtime.Story { }
