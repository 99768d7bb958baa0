using System.Runtime.CompilerServices;

// The program's planar engine (Cc3dPlanarSdkEngine) uses the internal compiler types.
[assembly: InternalsVisibleTo("TELVIBEX")]
[assembly: InternalsVisibleTo("TELVIBEX.Tests")]
