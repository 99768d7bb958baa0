using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("TELVIBEX.Tests")]
