using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Innofactor Plc")]
[assembly: AssemblyProduct("TelriNia.Xrm.PowerPack.PowerAutoNumber.Plugins.AutoNumber")]
[assembly: AssemblyCopyright("Copyright © Innofactor Plc 2012")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: ComVisible(false)]

[assembly: Guid("0e9abffe-6f53-466c-808a-2262a51e4359")]

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
