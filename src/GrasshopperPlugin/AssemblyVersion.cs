[assembly: System.Reflection.AssemblyVersion(RhinoBuildConstants.VERSION_STRING)]
