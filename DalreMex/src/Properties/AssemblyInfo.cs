using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("DalreMex.Tests")]
