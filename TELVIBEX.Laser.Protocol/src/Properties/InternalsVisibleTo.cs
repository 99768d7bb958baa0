using System.Runtime.CompilerServices;

// The program (010), the editors (003/011) and the tests use the protocol's internal transports,
// executors and codecs.
[assembly: InternalsVisibleTo("TELVIBEX")]
[assembly: InternalsVisibleTo("TELVIBEX.Interaction")]
[assembly: InternalsVisibleTo("TELVIBEX.Tests")]
