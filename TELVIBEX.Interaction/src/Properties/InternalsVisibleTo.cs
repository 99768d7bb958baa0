using System.Runtime.CompilerServices;

// The program (010) and the tests use the interaction part's internal types (the selection's
// command state, command availability, document files).
[assembly: InternalsVisibleTo("TELVIBEX")]
[assembly: InternalsVisibleTo("TELVIBEX.Tests")]
