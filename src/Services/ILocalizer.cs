namespace DralaTra.Services;

/// <summary>
/// Source of translated texts for classes that only need to look up keys.
/// </summary>
public interface ILocalizer
{
    string Translate(string key);
}
