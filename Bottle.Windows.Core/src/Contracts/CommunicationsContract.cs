/*
 * Holds the communications contract version and required session capability.
 */
namespace Bottle.Windows.Core.Contracts;

public static class CommunicationsContract
{
    public const string Version = "communications.v1";
    public const string RequiredCapability = "communications.v1";
}
