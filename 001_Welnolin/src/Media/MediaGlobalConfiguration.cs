/*
 * A plain static field, shared across the whole process and false until assigned.
 */
namespace Welnolin.Media
{
    public static class MediaGlobalConfiguration
    {
        public static bool DynamicJitterTiming;
    }
}
