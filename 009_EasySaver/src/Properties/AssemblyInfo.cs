[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EasySaver.Tests")]
