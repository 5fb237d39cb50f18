// Stand-in for S1API.Messaging: a reply the player can pick in answer to an NPC's text.
namespace S1API.Messaging
{
    /// <summary>A reply offered under an NPC's text. The mod offers none, so it carries nothing here.</summary>
    public sealed class Response
    {
    }
}
