using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ClockUpdater.Tests")]
