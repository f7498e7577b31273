/*
 * Holds a mouse position, an element id and event details.
 */
namespace Elsavex.UserAgent.JSBoundObjects;

public class MouseData
{
    public int x { get; set; }
    public int y { get; set; }
    public string? id { get; set; }
    public string? eventInfo { get; set; }
}
