using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("TELVIBEX.Tests")]
[assembly: InternalsVisibleTo("TELVIBEX.Laser.Protocol")]
