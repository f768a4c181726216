/*
 * Immutable name-and-id pair whose ToString returns only the name for display.
 */
namespace SpaceMap.Pages;

public sealed class Crumb(string name, int id)
{
    public string Name { get; } = name;
    public int Id { get; } = id;
    public override string ToString() => Name;
}
