namespace Sylavia;

public static class BuildChannel
{
    public static bool ShowsDebugTools
    {
        get
        {
#if SYLAVIA_DEBUG
            return true;
#else
            return false;
#endif
        }
    }
}
