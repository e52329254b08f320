namespace Bottle.Windows.App;

/// <summary>
/// User-facing names of the communication channels the API reports.
/// </summary>
internal static class WindowsMessageType
{
    public static string Label(string? channel) => channel switch
    {
        "sms" => "Text message",
        "email" => "Email",
        "voice" => "Call",
        "internal" => "Internal note",
        "internal_chat" => "Internal chat",
        _ => "Message",
    };
}
