/*
 * Contract for writing one informational message to a log.
 */
namespace BelteLix.Persistence
    
{
     public interface IJasperLogger
    {
        void LogInfo(string message);
    }
}
