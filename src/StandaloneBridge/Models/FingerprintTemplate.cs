/*
 * A user's fingerprint template for one finger index, as GetFingerprintAsync returns it.
 */
namespace StandaloneBridge.Models;

public sealed class FingerprintTemplate
{
    public int enrollNumber { get; set; }
    public int fingerIndex { get; set; }
    public string templateData { get; set; } = "";
    public int templateLength { get; set; }
}
