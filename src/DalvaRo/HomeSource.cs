/*
 * Immutable record pairing a source's display strings with a numeric Share.
 */
namespace DalvaRo.Desktop;

public sealed record HomeSource(string Name, string Glyph, string Count, string Size,
    string Tint, string Color, double Share);
