using System.Runtime.CompilerServices;

// The options pages of the program (assembly TELVIBEX) name Parameter.Value (kept internal so the
// typed Parameter<T>.Value is the only public Value); the tests reach the internal members directly.
[assembly: InternalsVisibleTo("TELVIBEX")]
[assembly: InternalsVisibleTo("TELVIBEX.Tests")]
