using System.Runtime.CompilerServices;

// The program (010) implements the internal engine contract over the internal envelopes and
// serves them on its SDK endpoint; the tests drive both ends.
[assembly: InternalsVisibleTo("TELVIBEX")]
[assembly: InternalsVisibleTo("TELVIBEX.Tests")]
