using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyTitle("Hesab Hadisə İzləyici")]
[assembly: AssemblyDescription("Windows hesab və qrup idarəetmə hadisələri")]
[assembly: AssemblyCompany("ObleRio")]
[assembly: AssemblyProduct("Hesab Hadisə İzləyici")]
[assembly: AssemblyCopyright("ObleRio.com")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
