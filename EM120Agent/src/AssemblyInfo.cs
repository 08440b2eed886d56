using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("EM120Agent")]
[assembly: AssemblyDescription("32-bit Module Driver for Entruity 12X modems available from  IVR Technologies")] 
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyProduct("Entruity 12X Radio")] 
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]


[assembly: CLSCompliant(false)]
