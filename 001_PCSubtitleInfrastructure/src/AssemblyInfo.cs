using System.Runtime.CompilerServices;

// The tests point the store, the logger and the licence service at a temporary data folder, and
// read backend events through the internal parser.
[assembly: InternalsVisibleTo("PCSubtitle.Tests")]
