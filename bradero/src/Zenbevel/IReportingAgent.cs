/*
 * Contract for components that build and return a Report on each Generate call.
 */
namespace bradero.Zenbevel
{
    public interface IReportingAgent
    {
        Report Generate();
    }
}
