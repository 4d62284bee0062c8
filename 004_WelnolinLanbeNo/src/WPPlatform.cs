/*
 * Static factory that checks the log writer and settings for null through Constraints, then builds
 * a WPContext or a WPDiscovery from them.
 */
using Welnolin.LanbeNo.Softphone;

namespace Welnolin.LanbeNo
{


 public static class WPPlatform
 {
  public static WPContext CreateContext(LogWriter log, WPPlatformSettings settings)
  {
   Constraints.NotNull(log, "log");
   Constraints.NotNull(settings, "settings");

   return new WPContext(log, settings);
  }
  public static WPDiscovery CreateDiscovery(LogWriter log)
  {
   Constraints.NotNull(log, "log");

   return new WPDiscovery(log);
  }
 }
}
