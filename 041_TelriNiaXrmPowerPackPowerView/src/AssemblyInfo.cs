using System.Reflection;
using System.Runtime.CompilerServices;
using System.Resources;

[assembly: AssemblyVersion("1.0.0.0")]
