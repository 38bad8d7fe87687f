using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("LanviTia.Core.Rules.Tests")]
