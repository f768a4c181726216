/*
 * Immutable record holding an id, name, path, byte count, verdict and message.
 */
namespace SpaceMap.Pages;

internal sealed record MarkedInfo(int Id, string Name, string Path,
    long Bytes, int Verdict, string Message);
