using System.Reflection;

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyDefaultAlias("DeviceFlash")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyTitle("DeviceFlash")]
[assembly: AssemblyProduct("DeviceFlash")]
[assembly: AssemblyFileVersion("1.0.0.0")]
