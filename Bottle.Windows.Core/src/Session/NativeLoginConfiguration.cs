/*
 * Inputs for one native sign-in, checked by NativeLoginCoordinator.Validate.
 */
namespace Bottle.Windows.Core.Session;

public sealed record NativeLoginConfiguration(Uri ApiBaseUri, Uri ReturnUri, string ClientDeviceId, string AppVersion, string DeviceName);
