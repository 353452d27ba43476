/*
 * Sets assembly metadata, keeps the assembly's types hidden from COM, opens its internal members
 * to three named assemblies, and declares the UpdateTask callback signature.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MSXML2;

[assembly: TypeLibVersion(1, 0)]
[assembly: ComVisible(false)]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCopyright("Copyright © 2018")]
[assembly: AssemblyProduct("galreriaLibraryConverter2")]
[assembly: AssemblyCompany("Zenlelio IT")]
[assembly: InternalsVisibleTo("galreriaTest")]
[assembly: InternalsVisibleTo("galreriaTest_DataCenter")]
[assembly: InternalsVisibleTo("galreriaApplication")]
[assembly: Guid("5a9ebc10-e1d9-4b53-854f-8b1675f7d818")]
[assembly: AssemblyFileVersion("7.3.24200.3")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyTitle("galreriaLibraryConverter2")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyVersion("7.3.24200.3")]
namespace Zenlelio.DortaRa.InvoluteNX.Converter.Evaluation;

/// <summary>
/// Signature for a task update callback: it takes the object's tasks node, the old task node and a
/// tolerance node, and its quality updater defaults to null, so callers may pass three arguments.
/// </summary>
internal delegate void UpdateTask(IXMLDOMNode AObjectTasksNode, IXMLDOMNode AOldTask, IXMLDOMNode AToleranceNode,
    QualityUpdater AQualityUpdater = null);
