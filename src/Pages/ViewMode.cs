/*
 * Four map layouts; Blocks, as member 0, is the default.
 */
namespace SpaceMap.Pages;

internal enum ViewMode { Blocks, Rings, Layers, List }
