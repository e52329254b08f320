/*
 * Takes the notification ID out of activation arguments of the form "notificationId=<id>" and
 * throws InvalidDataException for any other shape.
 */
namespace Bottle.Windows.Core.Api;

public static class LockedNotificationActivation
{
    public static string Decode(string arguments)
    {
        const string prefix = "notificationId=";
        if (string.IsNullOrEmpty(arguments) || arguments.Length > prefix.Length + 128 || !arguments.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Invalid notification activation.");
        }

        var notificationId = arguments[prefix.Length..];
        // The ID must be 16 to 128 ASCII letters, digits, '-' or '_'; "notificationId=abc" fails
        // because it has only 3 characters.
        if (notificationId.Length is < 16 or > 128 || notificationId.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_'))
        {
            throw new InvalidDataException("Invalid notification activation.");
        }

        return notificationId;
    }
}
