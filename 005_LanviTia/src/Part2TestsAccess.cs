using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("LanviTia.Core.Part2.Tests")]
