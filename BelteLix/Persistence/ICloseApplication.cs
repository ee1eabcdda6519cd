/*
 * Single-method contract through which shared code asks the platform to close the application.
 */
namespace BelteLix.Persistence
{
    public interface ICloseApplication
    {
        void closeApplication();
    }
}
