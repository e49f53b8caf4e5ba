using System.Runtime.CompilerServices;

// The tests point the store, the logger and the licence service at a temporary data folder.
[assembly: InternalsVisibleTo("PCSubtitle.Tests")]
