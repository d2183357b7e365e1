#region Using Directives

using System.Reflection;

#endregion Using Directives

/******************************************************************************
AssemblyInfo.cs

Provides information about the assembly.
*******************************************************************************/

#region Assembly Attributes

[assembly: AssemblyVersion("1.0.0.0")]

#endregion
