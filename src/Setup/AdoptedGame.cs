/*
 * Pairs a game folder path with a flag for using it in place.
 */
namespace VelleTia.Setup;

internal sealed record AdoptedGame(string Path, bool InPlace);
