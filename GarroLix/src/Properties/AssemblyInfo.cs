using System.Runtime.CompilerServices;

// The tests reach the internal helpers (FileList, AzureHelpers.UnZipTempFiles) directly.
[assembly: InternalsVisibleTo("GarroLix.Tests")]
