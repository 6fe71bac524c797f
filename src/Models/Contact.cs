namespace RenvoNex.Models;

/// <summary>
/// One address book entry; the whole list is stored as JSON by AddressBookStore.
/// </summary>
public class Contact
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Alias { get; set; } = string.Empty;
    public string DeskId { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public bool IsFavorite { get; set; }
    public DateTime? LastConnected { get; set; }
}
