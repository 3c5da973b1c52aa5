// Stand-in for the panel runtime's platform types (Core.Api.Platform).
namespace Core.Api.Platform
{
    public enum TargetPlatform
    {
        GenericArchitecture,
        Pc,
        WinCe,
        Windows,
        X2
    }

    public enum TargetPlatformVersion
    {
        Default
    }
}
