/*
 * Sets assembly-wide metadata (title, version, COM visibility and others) and defines an internal
 * attribute that accepts one string and discards it, so the custom assembly-level attribute
 * compiles but holds no data.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Handlers;

[assembly: AssemblyInfo("TelriNia Plugins v2013.01")]
[assembly: AssemblyTitle("TelriNia 4.5-Compatible Microsoft Dynamics CRM Plugins")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyCompany("TelriNia, Inc.")]
[assembly: AssemblyProduct("Power Packs for Microsoft Dynamics CRM and CrmSharp")]
[assembly: ComVisible(false)]
[assembly: Guid("0f5208b3-5954-44c2-b90e-76050a761325")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyVersion("1.0.0")]
[assembly: AssemblyFileVersion("1.0.0")]

namespace Handlers
{
	internal class AssemblyInfoAttribute : Attribute
	{
		/// <summary>
		/// The argument is not stored or exposed, so no property on an instance returns the text.
		/// </summary>
		public AssemblyInfoAttribute(string str) { }
	}
}
