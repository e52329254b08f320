// A repeat of LockedCredentialKind (BottleApiTransport.cs), kept out of the build.
namespace Bottle.Windows.Core.Api;

public enum LockedCredentialKind { Anonymous, ContactInvitation, AccessToken }
