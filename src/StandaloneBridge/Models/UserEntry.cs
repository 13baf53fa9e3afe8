/*
 * One device user, read by GetUsersAsync and written by SetUserAsync; a null or blank card means
 * none.
 */
namespace StandaloneBridge.Models;

public sealed class UserEntry
{
    public int enrollNumber { get; set; }
    public string name { get; set; } = "";
    public string password { get; set; } = "";
    public int privilege { get; set; }
    public bool enabled { get; set; } = true;
    public string? cardNumber { get; set; }
}
