// A repeat of LockedDisclosureKind (BottleApiTransport.cs), kept out of the build.
namespace Bottle.Windows.Core.Api;

public enum LockedDisclosureKind { Communication, Recording, Transcript }
