using System.Runtime.CompilerServices;

// The tests reach the interaction part's internal rules (command availability, document files).
[assembly: InternalsVisibleTo("TELVIBEX.Tests")]
