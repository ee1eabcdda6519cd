/*
 * Contract to query and request exemption from battery optimisation.
 */
namespace BelteLix.Persistence
{
    public interface IBatteryService
    {
        bool IsIgnoringBatteryOptimizations();
        bool RequestIgnoreBatteryOptimizations();
    }
}
