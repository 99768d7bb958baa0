using System.Runtime.CompilerServices;

// The program (010), the editors (003/011), the protocols (012 uses ILaserProtocol), the planar
// hardware part (007 uses Text.ResolveGlyphFace), the exchangers (005) and the tests use Core's
// internal types.
[assembly: InternalsVisibleTo("TELVIBEX")]
[assembly: InternalsVisibleTo("TELVIBEX.Interaction")]
[assembly: InternalsVisibleTo("TELVIBEX.Laser.Protocol")]
[assembly: InternalsVisibleTo("SOLROVIA.PlanarMarking.Hardware")]
[assembly: InternalsVisibleTo("TELVIBEX.Exchange")]
[assembly: InternalsVisibleTo("TELVIBEX.Tests")]
