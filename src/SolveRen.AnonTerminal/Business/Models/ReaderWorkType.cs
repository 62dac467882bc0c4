/*
 * Reader direction labels, stored as Turkish strings with non-ASCII characters.
 */
namespace Business.Models;

public class ReaderWorkType
{
    public const string Exit = "Çıkış";
    public const string Entry = "Giriş";
    public const string EntryExit = "Giriş/Çıkış";
}
