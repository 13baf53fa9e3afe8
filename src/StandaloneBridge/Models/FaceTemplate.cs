/*
 * A user's face template at one slot, as GetFaceAsync returns it.
 */
namespace StandaloneBridge.Models;

public sealed class FaceTemplate
{
    public int enrollNumber { get; set; }
    public int faceIndex { get; set; }
    public string templateData { get; set; } = "";
    public int templateLength { get; set; }
}
